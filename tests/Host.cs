using System;
using System.IO;
using Rhino;
using Rhino.PlugIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KeyShot9Rhino5.Tests
{
    // Rhino's part, as the example does it: the example's document, the plug-in loaded from the output folder.
    static class Host
    {
        public static readonly string PlugInPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KeyShot9Rhino5.dll");

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "keyshot-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static RhinoDoc Start()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());
            RhinoDoc doc = KeyShotExample.Program.BuildDocument();
            PlugIn.LoadPlugIn(PlugInPath);
            return doc;
        }

        // Runs a command as typed at Rhino's command line, with what is typed at its prompts; returns its success and output.
        public static bool Run(string command, string typed, out string output)
        {
            TextWriter consoleOut = Console.Out;
            TextReader consoleIn = Console.In;
            var writer = new StringWriter();
            Console.SetOut(writer);
            Console.SetIn(new StringReader(typed));
            try
            {
                return RhinoApp.RunScript(command, false);
            }
            finally
            {
                Console.SetOut(consoleOut);
                Console.SetIn(consoleIn);
                output = writer.ToString();
            }
        }
    }
}
