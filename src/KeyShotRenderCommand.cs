using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino;
using System.Text;

namespace KeyShot
{
	public class KeyShotRenderCommand : Command
	{
		public KeyShotRenderCommand()
		{
		}

		public override string EnglishName
		{
			get { return "KeyShot9Render"; }
		}

		protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
		{

			// Set the meter scale based on our models unit scale.
			double unitScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
			UnsafeNativeMethods.setMeterScale((float)unitScale);

			// Set the Active Camera
			string activeCam = "";
			// The active viewport wins if it is perspective. Otherwise the loop keeps the last
			// perspective view found, and if there is none an empty name is sent.
			if (doc.Views.ActiveView.ActiveViewport.IsPerspectiveProjection)
			{
				activeCam = doc.Views.ActiveView.ActiveViewport.Name;
			}
			else
			{
				// Otherwise use the last perspective camera found.
				foreach (Rhino.Display.RhinoView view in doc.Views)
				{
					if (view.ActiveViewport.IsPerspectiveProjection)
						activeCam = view.ActiveViewport.Name;
				}
			}
			UnsafeNativeMethods.setActiveCam(Encoding.UTF8.GetBytes(activeCam + "\0"));

			// Connect to KeyShot.
			int version = KeyShotCommand.KeyShotPlugin.Instance.KeyshotVersion;
			// An empty model name and update set to false set this apart from KeyShot9Update. On
			// failure it returns without showing a message.
			if (!UnsafeNativeMethods.connect(Encoding.UTF8.GetBytes("\0"), version, version+1, false))
			{
				return Rhino.Commands.Result.Failure;
			}

			// Clear layers if we didn't have a model loaded in KeyShot.
			if (!UnsafeNativeMethods.hadModel())
				KeyShotCommand.KeyShotPlugin.Instance.LayerDatas.Clear();

			// Build the export.
			KeyShotExport.outputDocument(RhinoDoc.ActiveDoc);

			UnsafeNativeMethods.disconnect();

			return Rhino.Commands.Result.Success;
		}
	}
}
