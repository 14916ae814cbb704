/*
 * Registers a command that asks for a .bip path and writes the active document into that file
 * through the native library. The steps run in a fixed order: cached layer data is cleared, the
 * meter scale is set, openFile opens the target, KeyShotExport.outputDocument writes the document
 * and closeFile ends it.
 */
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;

namespace KeyShot
{
	public class KeyShotExportCommand : Command
	{
		public KeyShotExportCommand()
		{
		}

		/// <summary>
		/// Picks the dialog method by reflection, using ShowDialog before Rhino 6 and
		/// ShowSaveDialog from 6 on, so one build runs against either API.
		/// </summary>
		public static bool ShowSaveDialogHelper(Rhino.UI.SaveFileDialog dlg)
		{
			System.Type t = dlg.GetType();
			MethodInfo m;

			if (RhinoApp.ExeVersion < 6)
			{
				m = t.GetMethod("ShowDialog");
			}
			else
			{
				m = t.GetMethod("ShowSaveDialog");
			}

			return (bool)m.Invoke(dlg, BindingFlags.Public | BindingFlags.InvokeMethod, null, null, null);
		}

		public override string EnglishName
		{
			get { return "KeyShot9Export"; }
		}

		protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, RunMode mode)
		{
			string file = "Untitled.3dm";
			if (!String.IsNullOrEmpty(RhinoDoc.ActiveDoc.Name))
				file = RhinoDoc.ActiveDoc.Name;
			// Removes the extension together with its dot, so Part.3dm becomes Part and the
			// default file name becomes Part.bip.
			if (file.EndsWith("3dm"))
			{
				file = file.Remove(file.Length - 4);
			}

			KeyShotCommand.KeyShotPlugin.Instance.LayerDatas.Clear();

			Rhino.UI.SaveFileDialog d = new Rhino.UI.SaveFileDialog
			{
				Filter = "KeyShot (.bip)|*.bip||",
				InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal),
				FileName = String.Concat(file, ".bip"),
				Title = "Export to .bip"
			};
			string result = "";
			if (ShowSaveDialogHelper(d))
			{
				result = d.FileName;

				// Add .bip to the file name if it's not already there.
				if (!result.EndsWith(".bip"))
				{
					result += ".bip";
				}

				// Set the meter scale based on our models unit scale.
				double unitScale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);
				UnsafeNativeMethods.setMeterScale((float)unitScale);

				// Begin file export.
				UnsafeNativeMethods.openFile(Encoding.UTF8.GetBytes(result + "\0"));

				KeyShotExport.outputDocument(RhinoDoc.ActiveDoc);

				UnsafeNativeMethods.closeFile();
				return Rhino.Commands.Result.Success;
			}
			else
			{
				return Rhino.Commands.Result.Failure;
			}
		}
	}
}
