using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino;
using System;
using System.Collections.Generic;
using System.Text;

namespace KeyShot
{
	public class KeyShotUpdateCommand : Command
	{
		public KeyShotUpdateCommand()
		{
		}

		public override string EnglishName
		{
			get { return "KeyShot9Update"; }
		}

		protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
		{
			string file = "Untitled.3dm";
			if (!String.IsNullOrEmpty(RhinoDoc.ActiveDoc.Name))
				file = RhinoDoc.ActiveDoc.Name;
			// The stripped document name becomes the model name sent to KeyShot. It is "Untitled"
			// when the document is unsaved.
			if (file.EndsWith("3dm"))
			{
				file = file.Remove(file.Length - 4);
			}

			// Set the meter scale based on our models unit scale.
			double unitScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
			// A millimetre model gives 1000, the number of model units per metre.
			UnsafeNativeMethods.setMeterScale((float)unitScale);

			// Set the Active Camera
			string activeCam = "";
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

			// KeyshotVersion and KeyshotVersion + 1 are passed as the minimum and maximum
			// versions, with update set to true. hadModel is asked only after connecting, and
			// layer data is kept only when KeyShot already held a model.
			if (!UnsafeNativeMethods.connect(Encoding.UTF8.GetBytes(file + "\0"), version, version+1, true))
			{
				Rhino.UI.Dialogs.ShowMessageBox("A connection error occurred. Please check your KeyShot installation.", "KeyShot plugin");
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
