/*
 * Registers a Rhino command named KeyShot9Help that opens the plugin's help web page through the
 * system's default handler and always reports success.
 */
using System.Diagnostics;

namespace KeyShot
{
    public class KeyShotHelpCommand : Rhino.Commands.Command
    {
        public KeyShotHelpCommand() { }
        public override string EnglishName
        {
            get { return "KeyShot9Help"; }
        }

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            Process.Start("https://docs.example/wiki/display/KP/Rhinoceros");
            return Rhino.Commands.Result.Success;
        }

    }
}
