// Stand-in for Rhino's API (RhinoCommon), a CAD program's: the members that the plug-in and the example call.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace Rhino
{
	public enum UnitSystem { Millimeters, Meters }

	public static class RhinoMath
	{
		static double Meters(UnitSystem units) => units == UnitSystem.Millimeters ? 0.001 : 1;
		public static double UnitScale(UnitSystem from, UnitSystem to) => Meters(from) / Meters(to);
	}

	public static class RhinoApp
	{
		/// <summary>
		/// ExeVersion is fixed at 5 here, whereas Rhino reports the major version that is actually
		/// running.
		/// </summary>
		public static int ExeVersion => 5;
		public static void Write(string message) => Console.Write(message);
		public static void WriteLine() => Console.WriteLine();

		/// <summary>
		/// RunScript here only looks up one registered command by its exact English name. Rhino
		/// instead parses a full script or macro, including options.
		/// </summary>
		public static bool RunScript(string script, bool echo)
		{
			string name = script.Trim();
			if (!PlugIn.Commands.TryGetValue(name, out Command command))
				Console.WriteLine("Unknown command: " + name);
			else
				try { return command.Run(RhinoDoc.ActiveDoc) == Result.Success; }
				catch (Exception e) { Console.WriteLine("Command " + name + " failed: " + e); }
			return false;
		}
	}

	public class RhinoDoc
	{
		public static RhinoDoc ActiveDoc;
		public string Name;
		public UnitSystem ModelUnitSystem;
		public ViewTable Views = new ViewTable();
		public NamedViewTable NamedViews = new NamedViewTable();
		public Table<DocObjects.Layer> Layers = new Table<DocObjects.Layer>();
		public Table<DocObjects.Material> Materials = new Table<DocObjects.Material>();
		public InstanceDefinitionTable InstanceDefinitions = new InstanceDefinitionTable();
		public ObjectTable Objects = new ObjectTable();
		public BitmapTable Bitmaps = new BitmapTable();
	}
}

namespace Rhino.Commands
{
	public enum Result { Success, Failure }
	public enum RunMode { Interactive }

	public abstract class Command
	{
		public abstract string EnglishName { get; }
		protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
		internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
	}
}

namespace Rhino.PlugIns
{
	public enum LoadReturnCode { Success }
	public enum PlugInLoadTime { AtStartup, WhenNeeded }

	// Rhino's persistent settings: a file a key under the application-data folder.
	public class PersistentSettings
	{
		internal string folder;
		public string GetString(string key, string defaultValue) => File.Exists(folder + key) ? File.ReadAllText(folder + key) : defaultValue;
		public void SetString(string key, string value) => File.WriteAllText(Directory.CreateDirectory(folder).FullName + key, value);
	}

	public abstract class PlugIn
	{
		internal static Dictionary<string, Command> Commands = new Dictionary<string, Command>();
		public Assembly Assembly => GetType().Assembly;
		public string Version => Assembly.GetName().Version.ToString();
		public PersistentSettings Settings => new PersistentSettings { folder = Path.Combine(Environment.GetFolderPath(
			Environment.SpecialFolder.ApplicationData), "McNeel", "Rhinoceros", "5.0", "Plug-ins", Assembly.GetName().Name) + "/" };
		public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
		protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

		// As Rhino loads a plug-in: its PlugIn, OnLoad, each command.
		public static void LoadPlugIn(string path)
		{
			Type[] types = Assembly.LoadFrom(path).GetTypes().Where(type => !type.IsAbstract).ToArray();
			string errorMessage = "";
			((PlugIn)Activator.CreateInstance(types.First(type => type.IsSubclassOf(typeof(PlugIn))))).OnLoad(ref errorMessage);
			foreach (Type type in types.Where(type => type.IsSubclassOf(typeof(Command))))
			{
				var command = (Command)Activator.CreateInstance(type);
				Commands[command.EnglishName] = command;
			}
		}
	}
}

namespace Rhino.UI
{
	// Asks on the console: a typed path replaces the proposal, an empty line takes it.
	public class SaveFileDialog
	{
		public string Filter, InitialDirectory, FileName, Title;

		public bool ShowDialog()
		{
			Console.WriteLine(Title + " [" + Path.Combine(InitialDirectory, FileName) + "]:");
			string typed = Console.ReadLine()?.Trim();
			FileName = Path.Combine(InitialDirectory, typed == "" ? FileName : typed ?? "");
			return typed != null;
		}
	}

	public static class Dialogs
	{
		public static void ShowMessageBox(string message, string title) => Console.WriteLine(title + ": " + message);
	}
}

namespace Rhino.DocObjects
{
	public enum ObjectType { Brep, Mesh, InstanceReference, Extrusion }
	public enum ObjectColorSource { ColorFromLayer, ColorFromObject }

	public class ObjectAttributes
	{
		public Guid ObjectId = Guid.NewGuid();
		public string Name;
		public int LayerIndex, MaterialIndex = -1;
		public ObjectColorSource ColorSource;
		public Color ObjectColor;
		public bool Visible = true;
	}

	public class Texture
	{
		public string FileName;
		public bool Enabled = true;
		public Transform UvwTransform = Transform.Identity;
	}

	public class Material
	{
		Texture bitmapTexture;
		public Guid Id = Guid.NewGuid();
		public string Name;
		public Color DiffuseColor, SpecularColor;
		public double Reflectivity, Shine;
		public bool IsDefaultMaterial;
		public Texture GetBitmapTexture() => bitmapTexture;
		public bool SetBitmapTexture(Texture texture) => (bitmapTexture = texture) != null;
		/// <summary>
		/// GetBumpTexture and GetTransparencyTexture always return null here, whereas Rhino returns
		/// the texture if the material has one.
		/// </summary>
		public Texture GetBumpTexture() => null;
		public Texture GetTransparencyTexture() => null;
	}

	public class Layer
	{
		public Guid Id = Guid.NewGuid();
		public string Name;
		public Color Color;
		public bool IsDeleted, IsVisible = true;
		public Guid ParentLayerId;
		/// <summary>
		/// Children are searched in RhinoDoc.ActiveDoc, not in the document the layer belongs to.
		/// </summary>
		public Layer[] GetChildren() => RhinoDoc.ActiveDoc.Layers.Where(layer => layer.ParentLayerId == Id).ToArray();
	}

	public class ViewportInfo
	{
		public bool IsParallelProjection;
		public Point3d CameraLocation;
		public Vector3d CameraDirection, CameraUp;
		public double FrustumAspect = 1, Camera35mmLensLength = 50;
	}

	public class ViewInfo
	{
		public string Name;
		public ViewportInfo Viewport;
	}

	public class RhinoObject
	{
		static uint lastSerialNumber;
		Mesh[] meshes = new Mesh[0];
		internal GeometryBase Geometry;
		public ObjectAttributes Attributes;
		public Guid Id => Attributes.ObjectId;
		public string Name => Attributes.Name;
		public bool Visible => Attributes.Visible;
		public uint RuntimeSerialNumber = ++lastSerialNumber;
		public ObjectType ObjectType => Geometry is Brep ? ObjectType.Brep : Geometry is Extrusion ? ObjectType.Extrusion
			: Geometry is Mesh ? ObjectType.Mesh : ObjectType.InstanceReference;

		public Material GetMaterial(bool frontMaterial) =>
			Attributes.MaterialIndex < 0 ? new Material { IsDefaultMaterial = true } : RhinoDoc.ActiveDoc.Materials[Attributes.MaterialIndex];

		/// <summary>
		/// The meshType argument is ignored. This returns whatever the last CreateMeshes call
		/// stored, which is an empty array before any call.
		/// </summary>
		public Mesh[] GetMeshes(MeshType meshType) => meshes;

		/// <summary>
		/// Each Brep face becomes one quad built from its control net, and the meshing parameters
		/// are ignored. Rhino tessellates surfaces according to those parameters. Geometry that
		/// cannot be converted to a Brep keeps its earlier meshes.
		/// </summary>
		public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters) =>
			(meshes = Brep.TryConvertBrep(Geometry)?.Faces.Select(Mesh.FromControlNet).ToArray() ?? meshes).Length;
	}

	public class BrepObject : RhinoObject { public Brep BrepGeometry => (Brep)Geometry; }
	public class ExtrusionObject : RhinoObject { public Extrusion ExtrusionGeometry => (Extrusion)Geometry; }
	public class MeshObject : RhinoObject { public Mesh MeshGeometry => (Mesh)Geometry; }

	public class InstanceDefinition : List<RhinoObject>
	{
		internal InstanceDefinition(IEnumerable<RhinoObject> objects) : base(objects) { }
		public int ObjectCount => Count;
		public RhinoObject Object(int index) => this[index];
	}

	public class InstanceObject : RhinoObject
	{
		public InstanceDefinition InstanceDefinition;
		public Transform InstanceXform;
	}
}

namespace Rhino.DocObjects.Tables
{
	public class Table<T> : List<T>
	{
		public new int Add(T item)
		{
			base.Add(item);
			return Count - 1;
		}
	}

	public class ViewTable : Table<RhinoView> { public RhinoView ActiveView; }
	public class NamedViewTable : Table<ViewInfo> { }

	public class InstanceDefinitionTable : Table<InstanceDefinition>
	{
		/// <summary>
		/// The definition's name is dropped here, unlike Rhino, which stores it with the
		/// definition.
		/// </summary>
		public int Add(string name, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes) =>
			Add(new InstanceDefinition(geometry.Zip(attributes, ObjectTable.Create)));
	}

	public class ObjectTable : Table<RhinoObject>
	{
		internal static RhinoObject Create(GeometryBase geometry, ObjectAttributes attributes)
		{
			RhinoObject obj = geometry is Brep ? new BrepObject() : geometry is Extrusion ? new ExtrusionObject() : (RhinoObject)new MeshObject();
			obj.Geometry = geometry;
			obj.Attributes = attributes;
			return obj;
		}

		public Guid Add(GeometryBase geometry, ObjectAttributes attributes) => this[Add(Create(geometry, attributes))].Id;

		public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes) => this[Add(new InstanceObject
			{ InstanceDefinition = RhinoDoc.ActiveDoc.InstanceDefinitions[instanceDefinitionIndex], InstanceXform = instanceXform, Attributes = attributes })].Id;

		public RhinoObject[] FindByLayer(Layer layer) => this.Where(o => RhinoDoc.ActiveDoc.Layers[o.Attributes.LayerIndex] == layer).ToArray();
	}

	public class BitmapTable
	{
		/// <summary>
		/// This only checks whether the name exists as a file on disk, ignoring createFile. Rhino
		/// looks the name up in the document's bitmap table and can write an embedded bitmap out to
		/// a file.
		/// </summary>
		public void Find(string name, bool createFile, out string fileName) => fileName = File.Exists(name) ? Path.GetFullPath(name) : null;
	}
}

namespace Rhino.Display
{
	public class RhinoViewport : DocObjects.ViewportInfo
	{
		public string Name;
		public bool IsPerspectiveProjection => !IsParallelProjection;
	}

	public class RhinoView { public RhinoViewport ActiveViewport; }
}

namespace Rhino.Geometry
{
	public struct Point3d { public double X, Y, Z; public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; } }
	public struct Vector3d { public double X, Y, Z; public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; } }
	public struct Vector3f { public float X, Y, Z; }
	public struct Point2f { public float X, Y; }

	public struct ControlPoint
	{
		public Point3d Location;
		public double Weight;
		public ControlPoint(Point3d location) { Location = location; Weight = 1; }
	}

	public struct Interval
	{
		public double Min, Max;
		public Interval(double min, double max) { Min = min; Max = max; }
		public double this[int index] => index == 0 ? Min : Max;
	}

	public class Transform
	{
		readonly double[,] m = new double[4, 4];
		public double this[int row, int column] { get => m[row, column]; set => m[row, column] = value; }
		public static Transform Identity => Translation(0, 0, 0);

		public static Transform Translation(double dx, double dy, double dz) =>
			new Transform { [0, 0] = 1, [1, 1] = 1, [2, 2] = 1, [3, 3] = 1, [0, 3] = dx, [1, 3] = dy, [2, 3] = dz };

		public float[] ToFloatArray(bool rowDominant) =>
			Enumerable.Range(0, 16).Select(i => (float)(rowDominant ? m[i / 4, i % 4] : m[i % 4, i / 4])).ToArray();
	}

	public abstract class GeometryBase { }
	public enum MeshType { Render }
	public class MeshingParameters { public static readonly MeshingParameters Default = new MeshingParameters(); }

	public struct MeshFace
	{
		public int A, B, C, D;
		public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
		public bool IsQuad => C != D;
	}

	public class MeshVertexList : List<Point3d>
	{
		public float[] ToFloatArray() => this.SelectMany(p => new[] { (float)p.X, (float)p.Y, (float)p.Z }).ToArray();
	}

	public class Mesh : GeometryBase
	{
		public MeshVertexList Vertices = new MeshVertexList();
		public List<MeshFace> Faces = new List<MeshFace>();
		public List<Vector3f> Normals = new List<Vector3f>();
		public List<Point2f> TextureCoordinates = new List<Point2f>();

		// A face's control net, 2 by 2 points here, as a quad.
		internal static Mesh FromControlNet(NurbsSurface surface)
		{
			var mesh = new Mesh { Faces = { new MeshFace(0, 2, 3, 1) } };
			mesh.Vertices.AddRange(surface.Points.points.Cast<ControlPoint>().Select(point => point.Location));
			return mesh;
		}
	}

	public class NurbsSurfaceKnotList : List<double>
	{
		public double SuperfluousKnot(bool start) => start ? this[0] : this[Count - 1];
	}

	public class NurbsSurfacePointList
	{
		internal ControlPoint[,] points;
		public int CountU => points.GetLength(0);
		public int CountV => points.GetLength(1);
		public ControlPoint GetControlPoint(int u, int v) => points[u, v];
	}

	// Order 2 on [0, 1] both ways; Rhino's knots count order + control points - 2.
	public class NurbsSurface : GeometryBase
	{
		public int OrderU = 2, OrderV = 2;
		public NurbsSurfaceKnotList KnotsU = new NurbsSurfaceKnotList { 0, 1 }, KnotsV = new NurbsSurfaceKnotList { 0, 1 };
		public NurbsSurfacePointList Points;
		/// <summary>
		/// MakeRational only returns true here and changes no weights.
		/// </summary>
		public bool MakeRational() => true;
		public Interval Domain(int direction) => direction == 0 ? new Interval(KnotsU[0], KnotsU[1]) : new Interval(KnotsV[0], KnotsV[1]);
	}

	public class NurbsCurve : GeometryBase
	{
		public int Order = 2;
		public List<double> Knots = new List<double> { 0, 1 };
		public Interval Domain => new Interval(Knots[0], Knots[Knots.Count - 1]);
		public List<ControlPoint> Points;
	}

	public enum BrepLoopType { Outer, Inner }

	public class BrepTrim : NurbsCurve { public NurbsCurve ToNurbsCurve() => this; }

	public class BrepLoop
	{
		public BrepLoopType LoopType = BrepLoopType.Outer;
		public List<BrepTrim> Trims = new List<BrepTrim>();
	}

	// A bilinear face through four corners, trimmed along its edges on [0, 1] x [0, 1].
	public class BrepFace : NurbsSurface
	{
		public List<BrepLoop> Loops = new List<BrepLoop> { new BrepLoop() };
		public NurbsSurface ToNurbsSurface() => this;

		internal BrepFace(Point3d a, Point3d b, Point3d c, Point3d d)
		{
			Points = new NurbsSurfacePointList { points = new[,] { { new ControlPoint(a), new ControlPoint(d) }, { new ControlPoint(b), new ControlPoint(c) } } };
			Point3d[] corners = { new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(1, 1, 0), new Point3d(0, 1, 0) };
			for (int i = 0; i < 4; i++)
				Loops[0].Trims.Add(new BrepTrim { Points = new List<ControlPoint> { new ControlPoint(corners[i]), new ControlPoint(corners[(i + 1) % 4]) } });
		}
	}

	public class Brep : GeometryBase
	{
		public List<BrepFace> Faces = new List<BrepFace>();

		public static Brep CreateFromBox(Point3d min, Point3d max) => Extrusion.Create(new[]
			{ min, new Point3d(max.X, min.Y, min.Z), new Point3d(max.X, max.Y, min.Z), new Point3d(min.X, max.Y, min.Z) }, max.Z - min.Z, true).ToBrep();

		public static Brep TryConvertBrep(GeometryBase geometry) => geometry as Brep ?? (geometry as Extrusion)?.ToBrep();
	}

	// A profile of four corners at one Z, extruded along Z.
	public class Extrusion : GeometryBase
	{
		Point3d[] profile;
		double height;
		bool cap;

		public static Extrusion Create(Point3d[] profile, double height, bool cap) => new Extrusion { profile = profile, height = height, cap = cap };

		public bool HasBrepForm => true;

		public Brep ToBrep()
		{
			Point3d[] p = profile, top = profile.Select(corner => new Point3d(corner.X, corner.Y, corner.Z + height)).ToArray();
			var brep = new Brep();
			for (int i = 0; i < 4; i++)
				brep.Faces.Add(new BrepFace(p[i], p[(i + 1) % 4], top[(i + 1) % 4], top[i]));
			if (cap)
				brep.Faces.AddRange(new[] { new BrepFace(p[0], p[1], p[2], p[3]), new BrepFace(top[0], top[1], top[2], top[3]) });
			return brep;
		}
	}
}
