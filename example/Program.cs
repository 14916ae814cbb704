// Rhino's part: builds a document, loads the plug-in as Rhino does, runs each command named.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;

public static class Program
{
	static Point3d P(double x, double y, double z) => new Point3d(x, y, z);

	public static void Main(string[] commands)
	{
		string folder = AppDomain.CurrentDomain.BaseDirectory;
		// RhinoDoc.ActiveDoc is set before anything else. The stub's RunScript hands it to each
		// command, and layer children, object lookups by layer and materials are all looked up
		// through it.
		var doc = RhinoDoc.ActiveDoc = new RhinoDoc { Name = "Assembly.3dm", ModelUnitSystem = UnitSystem.Millimeters };
		var body = new Layer { Name = "Body", Color = Color.FromArgb(200, 40, 40) };
		// Table.Add returns the new item's index (Count - 1), so Body gets 0 and Details gets 1.
		// Details becomes Body's child only through ParentLayerId, which is why Body's Id is read
		// after Body is created.
		int bodyIndex = doc.Layers.Add(body), detailsIndex = doc.Layers.Add(new Layer { Name = "Details", ParentLayerId = body.Id });
		var steel = new Material { Name = "Steel", DiffuseColor = Color.Silver, SpecularColor = Color.White, Reflectivity = 0.5 };
		var texture = new Texture { FileName = Path.Combine(folder, "brushed-steel.png") };
		// The diagonal entries for u and v drop from 1 to 0.5 and the rest stays the identity, so
		// both texture coordinates are halved.
		texture.UvwTransform[0, 0] = texture.UvwTransform[1, 1] = 0.5;
		steel.SetBitmapTexture(texture);

		doc.Objects.Add(Brep.CreateFromBox(P(0, 0, 0), P(40, 20, 10)), new ObjectAttributes { Name = "Base", LayerIndex = bodyIndex });
		// The Rib's profile sits at z = 10, on top of the 10 mm Base, and rises 15 to z = 25.
		// ColorFromObject makes its own blue override the layer colour.
		doc.Objects.Add(Extrusion.Create(new[] { P(0, 0, 10), P(10, 0, 10), P(10, 2, 10), P(0, 2, 10) }, 15, true), new ObjectAttributes
			{ Name = "Rib", LayerIndex = detailsIndex, ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = Color.FromArgb(0, 128, 255) });
		// The four texture coordinates match the vertices in order, mapping the quad's corners to
		// (0,0), (1,0), (1,1) and (0,1).
		var plate = new Mesh { Vertices = { P(0, 0, 0), P(10, 0, 0), P(10, 10, 0), P(0, 10, 0) }, Faces = { new MeshFace(0, 1, 2, 3) },
			TextureCoordinates = { new Point2f(), new Point2f { X = 1 }, new Point2f { X = 1, Y = 1 }, new Point2f { Y = 1 } } };
		plate.Normals.AddRange(Enumerable.Repeat(new Vector3f { Z = 1 }, 4));
		// Materials.Add returns steel's index, which links the Plate to the material.
		doc.Objects.Add(plate, new ObjectAttributes { Name = "Plate", LayerIndex = bodyIndex, MaterialIndex = doc.Materials.Add(steel) });
		// The Hidden layer stays empty, so it adds an invisible layer with no objects.
		doc.Layers.Add(new Layer { Name = "Hidden", IsVisible = false });
		// The face (0, 1, 2, 2) repeats its last index, so it is a triangle: MeshFace.IsQuad is
		// false when C equals D.
		int washer = doc.InstanceDefinitions.Add("Washer", new[] { new Mesh { Vertices = { P(0, 0, 0), P(5, 0, 0), P(0, 5, 0) }, Faces = { new MeshFace(0, 1, 2, 2) } } }, new[] { new ObjectAttributes { Name = "Washer" } });
		// The Washer definition is placed once, shifted by (30, 10, 10), on the Details layer.
		doc.Objects.AddInstanceObject(washer, Transform.Translation(30, 10, 10), new ObjectAttributes { LayerIndex = detailsIndex });

		var up = new Vector3d(0, 0, 1);
		doc.Views.Add(doc.Views.ActiveView = new RhinoView { ActiveViewport = new RhinoViewport
			{ Name = "Perspective", CameraLocation = P(100, -100, 80), CameraDirection = new Vector3d(-1, 1, -0.8), CameraUp = up, FrustumAspect = 1.5 } });
		doc.Views.Add(new RhinoView { ActiveViewport = new RhinoViewport
			{ Name = "Top", IsParallelProjection = true, CameraDirection = new Vector3d(0, 0, -1), CameraUp = new Vector3d(0, 1, 0) } });
		doc.NamedViews.Add(new ViewInfo { Name = "Front detail", Viewport = new ViewportInfo
			{ CameraLocation = P(20, -60, 5), CameraDirection = new Vector3d(0, 1, 0), CameraUp = up } });

		// The plug-in is loaded only after the document is built. Each command-line argument is
		// then run by name, and one Success or Failure line is printed per command.
		PlugIn.LoadPlugIn(Path.Combine(folder, "KeyShot9Rhino5.dll"));
		foreach (string command in commands)
			Console.WriteLine(command + ": " + (RhinoApp.RunScript(command, true) ? "Success" : "Failure"));
	}
}
