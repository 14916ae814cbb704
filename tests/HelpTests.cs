using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace KeyShot9Rhino5.Tests
{
    public class HelpTests
    {
        [Fact]
        public void HelpOpensTheHelpPage()
        {
            Host.Start();
            // A browser's stand-in: a program at the page's address, in a folder first on PATH, that records that it ran.
            string folder = Host.NewFolder(), opened = Path.Combine(folder, "opened");
            string browser = Path.Combine(folder, "https:/docs.example/wiki/display/KP/Rhinoceros");
            Directory.CreateDirectory(Path.GetDirectoryName(browser));
            File.WriteAllText(browser, "#!/bin/sh\ntouch '" + opened + "'\n");
            Process.Start("chmod", "+x '" + browser + "'").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
            try
            {
                Assert.True(Host.Run("KeyShot9Help", "", out _));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
            for (int wait = 0; wait < 100 && !File.Exists(opened); wait++)
                Thread.Sleep(100);
            Assert.True(File.Exists(opened));
        }
    }
}
