// Stand-in for Rhino's API (RhinoCommon): geometry, each piece holding what it was built from.
// Rhino is a CAD program that no registry serves; this holds only what the plug-in and its host's part call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public struct Vector3f
    {
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }
    }

    public struct Point2f
    {
        public Point2f(float x, float y) { X = x; Y = y; }
        public float X { get; }
        public float Y { get; }
    }

    public struct Interval
    {
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double T0 { get; }
        public double T1 { get; }
        public double this[int index] => index == 0 ? T0 : T1;
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
    }

    public class Transform
    {
        readonly double[,] m = new double[4, 4];

        public double this[int row, int column]
        {
            get => m[row, column];
            set => m[row, column] = value;
        }

        public static Transform Identity
        {
            get
            {
                var xform = new Transform();
                for (int i = 0; i < 4; i++)
                    xform[i, i] = 1;
                return xform;
            }
        }

        public static Transform Translation(double dx, double dy, double dz)
        {
            Transform xform = Identity;
            xform[0, 3] = dx;
            xform[1, 3] = dy;
            xform[2, 3] = dz;
            return xform;
        }

        public float[] ToFloatArray(bool rowDominant)
        {
            var values = new float[16];
            for (int row = 0; row < 4; row++)
                for (int column = 0; column < 4; column++)
                    values[rowDominant ? row * 4 + column : column * 4 + row] = (float)m[row, column];
            return values;
        }
    }

    public struct ControlPoint
    {
        public ControlPoint(double x, double y, double z, double weight) { Location = new Point3d(x, y, z); Weight = weight; }
        public Point3d Location { get; }
        public double Weight { get; }
    }

    public abstract class GeometryBase { }

    public enum MeshType { Render = 1 }

    public class MeshingParameters
    {
        public static MeshingParameters Default { get; } = new MeshingParameters();
    }

    public struct MeshFace
    {
        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public int A { get; }
        public int B { get; }
        public int C { get; }
        public int D { get; }
        public bool IsQuad => C != D;
    }

    public class MeshVertexList : List<Point3d>
    {
        public void Add(double x, double y, double z) => Add(new Point3d(x, y, z));

        public float[] ToFloatArray() => this.SelectMany(p => new[] { (float)p.X, (float)p.Y, (float)p.Z }).ToArray();
    }

    public class Mesh : GeometryBase
    {
        public MeshVertexList Vertices { get; } = new MeshVertexList();
        public List<MeshFace> Faces { get; } = new List<MeshFace>();
        public List<Vector3f> Normals { get; } = new List<Vector3f>();
        public List<Point2f> TextureCoordinates { get; } = new List<Point2f>();

        // A surface's control points as vertices, each cell of its control net as a quad.
        internal static Mesh FromControlNet(NurbsSurface surface)
        {
            var mesh = new Mesh();
            int countU = surface.Points.CountU, countV = surface.Points.CountV;
            for (int v = 0; v < countV; v++)
                for (int u = 0; u < countU; u++)
                    mesh.Vertices.Add(surface.Points.GetControlPoint(u, v).Location);
            for (int v = 0; v + 1 < countV; v++)
                for (int u = 0; u + 1 < countU; u++)
                    mesh.Faces.Add(new MeshFace(v * countU + u, v * countU + u + 1, (v + 1) * countU + u + 1, (v + 1) * countU + u));
            return mesh;
        }
    }

    // Knots in Rhino's convention: order + control points - 2 of them.
    public class NurbsSurfaceKnotList : List<double>
    {
        public double SuperfluousKnot(bool start) => start ? this[0] : this[Count - 1];
    }

    public class NurbsSurfacePointList
    {
        readonly ControlPoint[,] points;

        internal NurbsSurfacePointList(ControlPoint[,] points)
        {
            this.points = points;
        }

        public int CountU => points.GetLength(0);
        public int CountV => points.GetLength(1);

        public ControlPoint GetControlPoint(int u, int v) => points[u, v];
    }

    public class NurbsSurface : GeometryBase
    {
        internal NurbsSurface(int orderU, int orderV, IEnumerable<double> knotsU, IEnumerable<double> knotsV, ControlPoint[,] points)
        {
            OrderU = orderU;
            OrderV = orderV;
            KnotsU.AddRange(knotsU);
            KnotsV.AddRange(knotsV);
            Points = new NurbsSurfacePointList(points);
        }

        public int OrderU { get; }
        public int OrderV { get; }
        public NurbsSurfaceKnotList KnotsU { get; } = new NurbsSurfaceKnotList();
        public NurbsSurfaceKnotList KnotsV { get; } = new NurbsSurfaceKnotList();
        public NurbsSurfacePointList Points { get; }

        // The control points already carry their weights.
        public bool MakeRational() => true;

        public Interval Domain(int direction)
        {
            NurbsSurfaceKnotList knots = direction == 0 ? KnotsU : KnotsV;
            int order = direction == 0 ? OrderU : OrderV;
            return new Interval(knots[order - 2], knots[knots.Count - order + 1]);
        }
    }

    public class NurbsCurve : GeometryBase
    {
        public int Order { get; internal set; }
        public List<double> Knots { get; } = new List<double>();
        public Interval Domain => new Interval(Knots[Order - 2], Knots[Knots.Count - Order + 1]);
        public List<ControlPoint> Points { get; } = new List<ControlPoint>();
    }

    public enum BrepLoopType { Outer = 1, Inner = 2 }

    public class BrepTrim
    {
        readonly NurbsCurve curve;

        internal BrepTrim(NurbsCurve curve)
        {
            this.curve = curve;
        }

        public NurbsCurve ToNurbsCurve() => curve;
    }

    public class BrepLoop
    {
        public BrepLoopType LoopType { get; internal set; }
        public List<BrepTrim> Trims { get; } = new List<BrepTrim>();
    }

    public class BrepFace
    {
        readonly NurbsSurface surface;

        // A plane through origin along xAxis and yAxis, spanning the outline's bounds and trimmed by it:
        // its parameters are the outline's plane coordinates, each outline edge a linear trim.
        internal BrepFace(Point3d origin, Vector3d xAxis, Vector3d yAxis, Point2f[] outline)
        {
            double uMin = outline.Min(p => p.X), uMax = outline.Max(p => p.X);
            double vMin = outline.Min(p => p.Y), vMax = outline.Max(p => p.Y);
            var points = new ControlPoint[2, 2];
            foreach (int u in new[] { 0, 1 })
                foreach (int v in new[] { 0, 1 })
                {
                    double s = u == 0 ? uMin : uMax, t = v == 0 ? vMin : vMax;
                    points[u, v] = new ControlPoint(origin.X + s * xAxis.X + t * yAxis.X, origin.Y + s * xAxis.Y + t * yAxis.Y,
                        origin.Z + s * xAxis.Z + t * yAxis.Z, 1);
                }
            surface = new NurbsSurface(2, 2, new[] { uMin, uMax }, new[] { vMin, vMax }, points);

            var loop = new BrepLoop { LoopType = BrepLoopType.Outer };
            for (int i = 0; i < outline.Length; i++)
            {
                Point2f start = outline[i], end = outline[(i + 1) % outline.Length];
                var curve = new NurbsCurve { Order = 2 };
                curve.Knots.AddRange(new[] { 0.0, 1.0 });
                curve.Points.Add(new ControlPoint(start.X, start.Y, 0, 1));
                curve.Points.Add(new ControlPoint(end.X, end.Y, 0, 1));
                loop.Trims.Add(new BrepTrim(curve));
            }
            Loops.Add(loop);
        }

        public List<BrepLoop> Loops { get; } = new List<BrepLoop>();

        public NurbsSurface ToNurbsSurface() => surface;
    }

    public class Brep : GeometryBase
    {
        public List<BrepFace> Faces { get; } = new List<BrepFace>();

        public static Brep CreateFromBox(Point3d min, Point3d max)
        {
            var profile = new[] { min, new Point3d(max.X, min.Y, min.Z), new Point3d(max.X, max.Y, min.Z), new Point3d(min.X, max.Y, min.Z) };
            return Extrusion.Create(profile, max.Z - min.Z, true).ToBrep();
        }

        public static Brep TryConvertBrep(GeometryBase geometry)
        {
            return geometry as Brep ?? (geometry as Extrusion)?.ToBrep();
        }
    }

    // A closed polygon profile in a plane of constant Z, extruded along Z.
    public class Extrusion : GeometryBase
    {
        Point3d[] profile;
        double height;
        bool cap;

        public static Extrusion Create(Point3d[] profile, double height, bool cap)
        {
            return new Extrusion { profile = profile, height = height, cap = cap };
        }

        public bool HasBrepForm => true;

        public Brep ToBrep()
        {
            var brep = new Brep();
            var up = new Vector3d(0, 0, 1);
            for (int i = 0; i < profile.Length; i++)
            {
                Point3d start = profile[i], end = profile[(i + 1) % profile.Length];
                double dx = end.X - start.X, dy = end.Y - start.Y, length = Math.Sqrt(dx * dx + dy * dy);
                brep.Faces.Add(new BrepFace(start, new Vector3d(dx / length, dy / length, 0), up,
                    new[] { new Point2f(0, 0), new Point2f((float)length, 0), new Point2f((float)length, (float)height), new Point2f(0, (float)height) }));
            }
            if (cap)
            {
                Point2f[] outline = profile.Select(p => new Point2f((float)p.X, (float)p.Y)).ToArray();
                foreach (double z in new[] { profile[0].Z, profile[0].Z + height })
                    brep.Faces.Add(new BrepFace(new Point3d(0, 0, z), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0), outline));
            }
            return brep;
        }
    }
}
