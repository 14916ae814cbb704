// Rhino's part in running the plug-in: builds a document, loads KeyShot9Rhino5.dll from this folder
// as Rhino does, and runs each command named on the command line, in order.
using System;
using System.Drawing;
using System.IO;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace KeyShotExample
{
    public static class Program
    {
        public static RhinoDoc BuildDocument()
        {
            var doc = new RhinoDoc("Assembly.3dm", UnitSystem.Millimeters);
            RhinoDoc.ActiveDoc = doc;
            var body = new Layer { Name = "Body", Color = Color.FromArgb(200, 40, 40) };
            int bodyIndex = doc.Layers.Add(body);
            int detailsIndex = doc.Layers.Add(new Layer { Name = "Details", Color = Color.Gray, ParentLayerId = body.Id });
            int hiddenIndex = doc.Layers.Add(new Layer { Name = "Hidden", IsVisible = false });
            var steel = new Material { Name = "Steel", DiffuseColor = Color.Silver, SpecularColor = Color.White, Reflectivity = 0.5 };
            Transform halfScale = Transform.Identity;
            halfScale[0, 0] = halfScale[1, 1] = 0.5;
            steel.SetBitmapTexture(new Texture
            {
                FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "brushed-steel.png"), UvwTransform = halfScale
            });

            doc.Objects.Add(Brep.CreateFromBox(new Point3d(0, 0, 0), new Point3d(40, 20, 10)),
                new ObjectAttributes { Name = "Base", LayerIndex = bodyIndex });
            var profile = new[] { new Point3d(0, 0, 10), new Point3d(10, 0, 10), new Point3d(0, 10, 10) };
            doc.Objects.Add(Extrusion.Create(profile, 15, true), new ObjectAttributes
            {
                Name = "Rib", LayerIndex = detailsIndex, ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = Color.FromArgb(0, 128, 255)
            });
            var plate = new Mesh();
            plate.Vertices.Add(0, 0, 0); plate.Vertices.Add(10, 0, 0); plate.Vertices.Add(10, 10, 0); plate.Vertices.Add(0, 10, 0);
            plate.Faces.Add(new MeshFace(0, 1, 2, 3));
            for (int i = 0; i < 4; i++)
                plate.Normals.Add(new Vector3f(0, 0, 1));
            plate.TextureCoordinates.AddRange(new[] { new Point2f(0, 0), new Point2f(1, 0), new Point2f(1, 1), new Point2f(0, 1) });
            doc.Objects.Add(plate, new ObjectAttributes { Name = "Plate", LayerIndex = bodyIndex, MaterialIndex = doc.Materials.Add(steel) });
            doc.Objects.Add(Brep.CreateFromBox(new Point3d(0, 0, 0), new Point3d(1, 1, 1)), new ObjectAttributes { LayerIndex = hiddenIndex });

            var washer = new Mesh();
            washer.Vertices.Add(0, 0, 0); washer.Vertices.Add(5, 0, 0); washer.Vertices.Add(0, 5, 0);
            washer.Faces.Add(new MeshFace(0, 1, 2));
            int block = doc.InstanceDefinitions.Add("Washer", new[] { washer }, new[] { new ObjectAttributes { Name = "Washer" } });
            doc.Objects.AddInstanceObject(block, Transform.Translation(30, 10, 10), new ObjectAttributes { LayerIndex = detailsIndex });

            var perspective = new RhinoView { ActiveViewport = new RhinoViewport
            {
                Name = "Perspective", CameraLocation = new Point3d(100, -100, 80), CameraDirection = new Vector3d(-1, 1, -0.8),
                CameraUp = new Vector3d(0, 0, 1), FrustumAspect = 1.5
            } };
            doc.Views.Add(perspective);
            doc.Views.Add(new RhinoView { ActiveViewport = new RhinoViewport
            {
                Name = "Top", IsParallelProjection = true, CameraLocation = new Point3d(20, 10, 100),
                CameraDirection = new Vector3d(0, 0, -1), CameraUp = new Vector3d(0, 1, 0)
            } });
            doc.Views.ActiveView = perspective;
            doc.NamedViews.Add(new ViewInfo { Name = "Front detail", Viewport = new ViewportInfo
            {
                CameraLocation = new Point3d(20, -60, 5), CameraDirection = new Vector3d(0, 1, 0), CameraUp = new Vector3d(0, 0, 1)
            } });
            return doc;
        }

        public static void Main(string[] commands)
        {
            BuildDocument();
            PlugIn.LoadPlugIn(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KeyShot9Rhino5.dll"));
            foreach (string command in commands)
                Console.WriteLine(command + ": " + (RhinoApp.RunScript(command, true) ? "Success" : "Failure"));
        }
    }
}
