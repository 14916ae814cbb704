// Stand-in for Rhino's API (RhinoCommon): a document's objects, layers, materials, views and their tables.
// Rhino is a CAD program that no registry serves; this holds only what the plug-in and its host's part call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public enum ObjectType { Brep = 16, Mesh = 32, InstanceReference = 4096, Extrusion = 1073741824 }

    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1 }

    public class ObjectAttributes
    {
        public Guid ObjectId { get; set; }
        public string Name { get; set; }
        public int LayerIndex { get; set; }
        public int MaterialIndex { get; set; } = -1;
        public ObjectColorSource ColorSource { get; set; }
        public Color ObjectColor { get; set; }
        public bool Visible { get; set; } = true;
    }

    public class Texture
    {
        public string FileName { get; set; }
        public bool Enabled { get; set; } = true;
        public Transform UvwTransform { get; set; } = Transform.Identity;
    }

    public class Material
    {
        public static Material DefaultMaterial { get; } = new Material();

        Texture bitmapTexture;

        public Guid Id { get; set; }
        public string Name { get; set; }
        public Color DiffuseColor { get; set; }
        public Color SpecularColor { get; set; }
        public double Reflectivity { get; set; }
        public double Shine { get; set; }
        public bool IsDefaultMaterial => this == DefaultMaterial;

        public Texture GetBitmapTexture() => bitmapTexture;

        public bool SetBitmapTexture(Texture texture)
        {
            bitmapTexture = texture;
            return true;
        }

        // This stand-in's materials hold a bitmap texture only.
        public Texture GetBumpTexture() => null;

        public Texture GetTransparencyTexture() => null;
    }

    public class Layer
    {
        internal RhinoDoc Document;

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public Color Color { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsVisible { get; set; } = true;
        public Guid ParentLayerId { get; set; }

        public Layer[] GetChildren()
        {
            return Document.Layers.Where(layer => layer.ParentLayerId == Id).ToArray();
        }
    }

    public class ViewportInfo
    {
        public bool IsParallelProjection { get; set; }
        public Point3d CameraLocation { get; set; }
        public Vector3d CameraDirection { get; set; }
        public Vector3d CameraUp { get; set; }
        public double FrustumAspect { get; set; } = 1;
        public double Camera35mmLensLength { get; set; } = 50;
    }

    public class ViewInfo
    {
        public string Name { get; set; }
        public ViewportInfo Viewport { get; set; }
    }

    public class RhinoObject
    {
        static uint lastSerialNumber;
        Mesh[] meshes = new Mesh[0];

        internal RhinoObject(RhinoDoc document, ObjectType objectType, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = document;
            ObjectType = objectType;
            Geometry = geometry;
            Attributes = attributes;
            if (attributes.ObjectId == Guid.Empty)
                attributes.ObjectId = Guid.NewGuid();
            RuntimeSerialNumber = ++lastSerialNumber;
        }

        internal static RhinoObject Create(RhinoDoc document, GeometryBase geometry, ObjectAttributes attributes)
        {
            if (geometry is Brep)
                return new BrepObject(document, geometry, attributes);
            if (geometry is Extrusion)
                return new ExtrusionObject(document, geometry, attributes);
            return new MeshObject(document, geometry, attributes);
        }

        public RhinoDoc Document { get; }
        public ObjectType ObjectType { get; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
        public Guid Id => Attributes.ObjectId;
        public string Name => Attributes.Name;
        public bool Visible => Attributes.Visible;
        public uint RuntimeSerialNumber { get; }

        public Material GetMaterial(bool frontMaterial)
        {
            return Attributes.MaterialIndex < 0 ? Material.DefaultMaterial : Document.Materials[Attributes.MaterialIndex];
        }

        public Mesh[] GetMeshes(MeshType meshType) => meshes;

        // Meshes each face of the object's brep form as its control net.
        public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters)
        {
            Brep brep = Brep.TryConvertBrep(Geometry);
            if (brep != null)
                meshes = brep.Faces.Select(face => Mesh.FromControlNet(face.ToNurbsSurface())).ToArray();
            return meshes.Length;
        }
    }

    public class BrepObject : RhinoObject
    {
        internal BrepObject(RhinoDoc document, GeometryBase geometry, ObjectAttributes attributes)
            : base(document, ObjectType.Brep, geometry, attributes) { }

        public Brep BrepGeometry => (Brep)Geometry;
    }

    public class ExtrusionObject : RhinoObject
    {
        internal ExtrusionObject(RhinoDoc document, GeometryBase geometry, ObjectAttributes attributes)
            : base(document, ObjectType.Extrusion, geometry, attributes) { }

        public Extrusion ExtrusionGeometry => (Extrusion)Geometry;
    }

    public class MeshObject : RhinoObject
    {
        internal MeshObject(RhinoDoc document, GeometryBase geometry, ObjectAttributes attributes)
            : base(document, ObjectType.Mesh, geometry, attributes) { }

        public Mesh MeshGeometry => (Mesh)Geometry;
    }

    public class InstanceDefinition
    {
        readonly RhinoObject[] objects;

        internal InstanceDefinition(RhinoObject[] objects)
        {
            this.objects = objects;
        }

        public int ObjectCount => objects.Length;

        public RhinoObject Object(int index) => objects[index];
    }

    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(RhinoDoc document, InstanceDefinition definition, Transform xform, ObjectAttributes attributes)
            : base(document, ObjectType.InstanceReference, null, attributes)
        {
            InstanceDefinition = definition;
            InstanceXform = xform;
        }

        public InstanceDefinition InstanceDefinition { get; }
        public Transform InstanceXform { get; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class RhinoDocCommonTable<T> : IEnumerable<T>
    {
        protected readonly List<T> items = new List<T>();
        protected readonly RhinoDoc document;

        internal RhinoDocCommonTable(RhinoDoc document)
        {
            this.document = document;
        }

        public T this[int index] => items[index];
        public int Count => items.Count;

        public virtual int Add(T item)
        {
            items.Add(item);
            return items.Count - 1;
        }

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ViewTable : RhinoDocCommonTable<RhinoView>
    {
        internal ViewTable(RhinoDoc document) : base(document) { }

        public RhinoView ActiveView { get; set; }
    }

    public class NamedViewTable : RhinoDocCommonTable<ViewInfo>
    {
        internal NamedViewTable(RhinoDoc document) : base(document) { }
    }

    public class LayerTable : RhinoDocCommonTable<Layer>
    {
        internal LayerTable(RhinoDoc document) : base(document) { }

        public override int Add(Layer layer)
        {
            layer.Document = document;
            return base.Add(layer);
        }
    }

    public class MaterialTable : RhinoDocCommonTable<Material>
    {
        internal MaterialTable(RhinoDoc document) : base(document) { }

        public override int Add(Material material)
        {
            material.Id = Guid.NewGuid();
            return base.Add(material);
        }
    }

    public class InstanceDefinitionTable : RhinoDocCommonTable<InstanceDefinition>
    {
        internal InstanceDefinitionTable(RhinoDoc document) : base(document) { }

        public int Add(string name, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            return Add(new InstanceDefinition(geometry.Zip(attributes,
                (g, a) => RhinoObject.Create(document, g, a)).ToArray()));
        }
    }

    public class ObjectTable : RhinoDocCommonTable<RhinoObject>
    {
        internal ObjectTable(RhinoDoc document) : base(document) { }

        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            Add(RhinoObject.Create(document, geometry, attributes));
            return attributes.ObjectId;
        }

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
        {
            Add(new InstanceObject(document, document.InstanceDefinitions[instanceDefinitionIndex], instanceXform, attributes));
            return attributes.ObjectId;
        }

        public RhinoObject[] FindByLayer(Layer layer)
        {
            return items.Where(o => document.Layers[o.Attributes.LayerIndex] == layer).ToArray();
        }
    }

    public class BitmapTable
    {
        // Answers the path of a bitmap file that exists, else null.
        public void Find(string name, bool createFile, out string fileName)
        {
            fileName = File.Exists(name) ? Path.GetFullPath(name) : null;
        }
    }
}

namespace Rhino.Display
{
    public class RhinoViewport : DocObjects.ViewportInfo
    {
        public string Name { get; set; }
        public bool IsPerspectiveProjection => !IsParallelProjection;
    }

    public class RhinoView
    {
        public RhinoViewport ActiveViewport { get; set; }
    }
}
