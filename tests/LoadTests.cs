using System;
using System.IO;
using System.Runtime.InteropServices;
using Rhino.PlugIns;
using Xunit;

namespace KeyShot9Rhino5.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadingResolvesTheLibraryAndRemovesOldToolbarsOncePerVersion()
        {
            string appData = Host.NewFolder();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
            string guid = ((GuidAttribute)System.Reflection.Assembly.LoadFrom(Host.PlugInPath)
                .GetCustomAttributes(typeof(GuidAttribute), true)[0]).Value;
            // The paths that OnLoad computes, as Windows paths under the application-data folder.
            string[] toolbars =
            {
                appData + "\\McNeel\\Rhinoceros\\6.0\\UI\\Plug-ins\\KeyShot9Rhino5.rui",
                appData + "\\McNeel\\Rhinoceros\\5.0\\Plug-ins\\KeyShot9Rhino5 (" + guid + ")\\settings\\KeyShot9Rhino5.rui"
            };
            foreach (string toolbar in toolbars)
                File.WriteAllText(toolbar, "");

            TextWriter consoleOut = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            PlugIn.LoadPlugIn(Host.PlugInPath);
            Console.SetOut(consoleOut);

            Assert.DoesNotContain("Unable to load", output.ToString());
            Assert.All(toolbars, toolbar => Assert.False(File.Exists(toolbar)));

            foreach (string toolbar in toolbars)
                File.WriteAllText(toolbar, "");
            PlugIn.LoadPlugIn(Host.PlugInPath);
            Assert.All(toolbars, toolbar => Assert.True(File.Exists(toolbar)));
        }
    }
}
