// Stand-in for Rhino's API (RhinoCommon): the application, documents, commands, plug-ins and dialogs.
// Rhino is a CAD program that no registry serves; this holds only what the plug-in and its host's part call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.PlugIns;

namespace Rhino
{
    public enum UnitSystem { None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Inches = 8, Feet = 9 }

    public static class RhinoMath
    {
        static double Meters(UnitSystem units)
        {
            switch (units)
            {
                case UnitSystem.Microns: return 1e-6;
                case UnitSystem.Millimeters: return 0.001;
                case UnitSystem.Centimeters: return 0.01;
                case UnitSystem.Kilometers: return 1000;
                case UnitSystem.Inches: return 0.0254;
                case UnitSystem.Feet: return 0.3048;
                default: return 1;
            }
        }

        public static double UnitScale(UnitSystem from, UnitSystem to)
        {
            return Meters(from) / Meters(to);
        }
    }

    public static class RhinoApp
    {
        public static int ExeVersion => 5;

        public static void Write(string message) => Console.Write(message);

        public static void WriteLine() => Console.WriteLine();

        public static bool RunScript(string script, bool echo)
        {
            string name = script.Trim();
            if (echo)
                Console.WriteLine("Command: " + name);
            if (!PlugIn.Commands.TryGetValue(name, out Command command))
            {
                Console.WriteLine("Unknown command: " + name);
                return false;
            }
            try
            {
                return command.Run(RhinoDoc.ActiveDoc) == Result.Success;
            }
            catch (Exception e)
            {
                Console.WriteLine("An exception occurred in the command " + name + ": " + e);
                return false;
            }
        }
    }

    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; set; }

        public RhinoDoc(string name, UnitSystem modelUnitSystem)
        {
            Name = name;
            ModelUnitSystem = modelUnitSystem;
            Views = new ViewTable(this);
            NamedViews = new NamedViewTable(this);
            Layers = new LayerTable(this);
            Materials = new MaterialTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
            Objects = new ObjectTable(this);
        }

        public string Name { get; set; }
        public UnitSystem ModelUnitSystem { get; set; }
        public ViewTable Views { get; }
        public NamedViewTable NamedViews { get; }
        public LayerTable Layers { get; }
        public MaterialTable Materials { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public ObjectTable Objects { get; }
        public BitmapTable Bitmaps { get; } = new BitmapTable();
    }
}

namespace Rhino.Commands
{
    public enum Result { Success = 0, Failure = 3 }

    public enum RunMode { Interactive = 0 }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { ErrorShowDialog = 0, Success = 1 }

    public enum PlugInLoadTime { Disabled = 0, AtStartup = 1, WhenNeeded = 2 }

    // Rhino's persistent settings: one file a plug-in under the user's application-data folder.
    public class PersistentSettings
    {
        readonly string path;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        internal PersistentSettings(string path)
        {
            this.path = path;
            if (File.Exists(path))
                foreach (string line in File.ReadAllLines(path))
                    values[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
        }

        public string GetString(string key, string defaultValue)
        {
            return values.TryGetValue(key, out string value) ? value : defaultValue;
        }

        public void SetString(string key, string value)
        {
            values[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, values.Select(pair => pair.Key + "=" + pair.Value));
        }
    }

    public abstract class PlugIn
    {
        internal static readonly Dictionary<string, Command> Commands = new Dictionary<string, Command>();
        PersistentSettings settings;

        public Assembly Assembly => GetType().Assembly;

        public string Version => Assembly.GetName().Version.ToString();

        public PersistentSettings Settings => settings ?? (settings = new PersistentSettings(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "McNeel", "Rhinoceros", "5.0",
            "Plug-ins", Assembly.GetName().Name + ".settings")));

        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        // Loads a plug-in as Rhino does: its PlugIn subclass, then OnLoad, then one instance of each command.
        public static PlugIn LoadPlugIn(string path)
        {
            Type[] types = Assembly.LoadFrom(path).GetTypes().Where(t => !t.IsAbstract).ToArray();
            var plugIn = (PlugIn)Activator.CreateInstance(types.First(t => t.IsSubclassOf(typeof(PlugIn))));
            string errorMessage = "";
            if (plugIn.OnLoad(ref errorMessage) != LoadReturnCode.Success)
            {
                Console.WriteLine("Unable to load " + path + ": " + errorMessage);
                return null;
            }
            foreach (Type type in types.Where(t => t.IsSubclassOf(typeof(Command))))
            {
                var command = (Command)Activator.CreateInstance(type);
                Commands[command.EnglishName] = command;
            }
            return plugIn;
        }
    }
}

namespace Rhino.UI
{
    // With no window system, the dialog asks on the console.
    public class SaveFileDialog
    {
        public string Filter { get; set; }
        public string InitialDirectory { get; set; }
        public string FileName { get; set; }
        public string Title { get; set; }

        public bool ShowDialog()
        {
            string proposal = Path.Combine(InitialDirectory ?? "", FileName ?? "");
            Console.WriteLine(Title + " [" + proposal + "]:");
            string typed = Console.ReadLine();
            if (typed == null)
                return false;
            FileName = typed.Trim().Length == 0 ? proposal : Path.Combine(InitialDirectory ?? "", typed.Trim());
            return true;
        }
    }

    public static class Dialogs
    {
        public static void ShowMessageBox(string message, string title)
        {
            Console.WriteLine(title + ": " + message);
        }
    }
}
