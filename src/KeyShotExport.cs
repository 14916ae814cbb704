/*
 * Walks the active Rhino document and streams it through UnsafeNativeMethods as nested begin/end
 * calls. Cameras from viewports and named views go first. Then comes a root group named after the
 * file, one group per visible layer, and inside each layer one group per object holding meshes
 * and/or trimmed NURBS surfaces plus a material. outputDocument drives the pass, outputLayer
 * recurses over child layers, and outputObject recurses into instance definitions. Change
 * detection uses the per-layer LayerData cache on KeyShotPlugin.Instance: objects are recorded
 * into newObjectDatas during the pass, compared with objectDatas from the previous pass, and
 * LayerData.update rotates the two after each layer. Every begin call is closed by its matching
 * end call, and the nesting of these pairs carries the hierarchy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Rhino.DocObjects;
using System.Drawing;

namespace KeyShot
{
    /// <summary>
    /// All members are static, and the only state kept here between calls is cameraNames, which
    /// outputViews and outputNamedViews fill and outputDocument clears at its end.
    /// </summary>
    class KeyShotExport
    {
        // ******** RHINO TO KEYSHOT TRANSLATOR *************

        private static List<string> cameraNames = new List<string>();
        /// <summary>
        /// Picks a material in three steps. First it tries an object-level material that is not the
        /// default and has a non-empty id. Otherwise, when the object's color comes from its
        /// attributes, it builds a material from that color; failing both, it builds one from the
        /// layer color. It never returns null, which ObjectData.isUpdated relies on. Built names
        /// encode the color: object color (200,10,10) gives Color:200:10:10, and layer Walls with
        /// that color gives Walls:200:10:10, so a color change also changes the name.
        /// </summary>
        private static Rhino.DocObjects.Material getMaterial(Rhino.DocObjects.RhinoObject obj, Rhino.DocObjects.Layer layer)
        {
            //try and get a material first
            Rhino.DocObjects.Material material = null;

            bool gotMaterial = false;

            //check if the object had a material assigned at the _object_ level
            //and return it if so
            Rhino.DocObjects.Material mat = obj.GetMaterial(true);
            if (mat != null && !mat.IsDefaultMaterial && mat.Id != Guid.Empty)
            {   // it is important to make sure that the object material is not the default material
                // because the deafult material returns a weird diffuse color (232,232,232) and
                // not the rendered color

                material = mat;
                gotMaterial = true;
            }

            //failing that, if the object's color is defined by its
            //object attributes...
            if (!gotMaterial)
            {
                if (obj.Attributes.ColorSource == Rhino.DocObjects.ObjectColorSource.ColorFromObject)
                {
                    // Built materials get white specular, Reflectivity 1 and Shine 255, so
                    // outputMaterial sends a specular of (1,1,1).
                    material = new Rhino.DocObjects.Material();
                    material.DiffuseColor = obj.Attributes.ObjectColor;
                    material.SpecularColor = Color.White;
                    material.Reflectivity = 1;
                    material.Shine = 255;

                    material.Name = String.Format("Color:{0}:{1}:{2}", material.DiffuseColor.R,
                        material.DiffuseColor.G, material.DiffuseColor.B);
                    gotMaterial = true;
                }
            }

            //fallback to using the layer color
            if (!gotMaterial)
            {
                material = new Rhino.DocObjects.Material();
                material.DiffuseColor = layer.Color;
                material.SpecularColor = Color.White;
                material.Reflectivity = 1;
                material.Shine = 255;

                material.Name = string.Format("{0}:{1}:{2}:{3}", layer.Name, material.DiffuseColor.R,
                    material.DiffuseColor.G, material.DiffuseColor.B);
            }
            return material;
        }

        /// <summary>
        /// Sends one material to the native object currently open, so callers invoke it between a
        /// begin…Object call and its matching end call. Colors are scaled from 0–255 bytes to 0–1
        /// floats, and specular is also multiplied by Reflectivity: Reflectivity 0.5 with specular
        /// red 200 gives 100/255 ≈ 0.39. Each texture is sent only when it exists, is enabled and
        /// names a file.
        /// </summary>
        private static void outputMaterial(Rhino.DocObjects.Material material)
        {
            string name = "(unnamed)";
            if (!String.IsNullOrEmpty(material.Name))
                name = material.Name;

            // Strings cross to native code as UTF-8 bytes with an explicit trailing NUL, the
            // pattern every name argument in this file follows.
            UnsafeNativeMethods.setMaterialName(Encoding.UTF8.GetBytes(name + "\0"));

            UnsafeNativeMethods.setDiffuse(material.DiffuseColor.R / 255.0f,
                material.DiffuseColor.G / 255.0f,
                material.DiffuseColor.B / 255.0f);

            UnsafeNativeMethods.setSpecular(
                ((float)(material.Reflectivity * material.SpecularColor.R)) / 255.0f,
                ((float)(material.Reflectivity * material.SpecularColor.G)) / 255.0f,
                ((float)(material.Reflectivity * material.SpecularColor.B)) / 255.0f);

            // Export texture
            Rhino.DocObjects.Texture diffuseTexture = material.GetBitmapTexture();
            String fileName;
            if (diffuseTexture != null && diffuseTexture.Enabled && diffuseTexture.FileName.Length > 0)
            {
                // Looks the texture up in the document's bitmap table and returns a file name
                // through fileName; when that is empty no texture path is sent, but the scale
                // below still is.
                Rhino.RhinoDoc.ActiveDoc.Bitmaps.Find(diffuseTexture.FileName,true, out fileName);
                if (fileName != null && fileName.Length > 0)
                {
                    UnsafeNativeMethods.setDiffuseTexture(Encoding.UTF8.GetBytes(fileName + "\0"));
                }
                // Scale is the reciprocal of the UVW transform's diagonal: UvwTransform[0,0] of 2
                // gives 0.5, and 0.25 gives 4.
                UnsafeNativeMethods.setDiffuseTextureScale(1.0f/(float)diffuseTexture.UvwTransform[0,0],1.0f/(float)diffuseTexture.UvwTransform[1,1]);
            }

            // Bump and transparency textures follow the same lookup-then-scale steps as the bitmap
            // texture above, each through its own pair of setters.
            Rhino.DocObjects.Texture bumpTexture = material.GetBumpTexture();
            if (bumpTexture != null && bumpTexture.Enabled && bumpTexture.FileName.Length > 0)
            {
                Rhino.RhinoDoc.ActiveDoc.Bitmaps.Find(bumpTexture.FileName, true, out fileName);
                if (fileName != null && fileName.Length > 0)
                {
                    UnsafeNativeMethods.setBumpTexture(Encoding.UTF8.GetBytes(fileName + "\0"));
                }
                UnsafeNativeMethods.setBumpTextureScale(1.0f / (float)bumpTexture.UvwTransform[0, 0], 1.0f / (float)bumpTexture.UvwTransform[1, 1]);
            }

            Rhino.DocObjects.Texture opacityTexture = material.GetTransparencyTexture();
            if (opacityTexture != null && opacityTexture.Enabled && opacityTexture.FileName.Length > 0)
            {
                Rhino.RhinoDoc.ActiveDoc.Bitmaps.Find(opacityTexture.FileName, true, out fileName);
                if (fileName != null && fileName.Length > 0)
                {
                    UnsafeNativeMethods.setOpacityTexture(Encoding.UTF8.GetBytes(fileName + "\0"));
                }
                UnsafeNativeMethods.setOpacityTextureScale(1.0f / (float)opacityTexture.UvwTransform[0, 0], 1.0f / (float)opacityTexture.UvwTransform[1, 1]);
            }
        }

        // Return global offset
        private static void outputMesh(Rhino.Geometry.Mesh mesh, ref int offset)
        {
            // Vertices
            float[] fPos = mesh.Vertices.ToFloatArray();
            // Appends one mesh to the open triangle object: flat x,y,z vertices (the length passed
            // is the float count, three per vertex), then triangle indices, normals and UVs.
            // Several meshes can share one triangle object, so indices are shifted by offset, the
            // running vertex total of the earlier meshes.
            UnsafeNativeMethods.addVertices(fPos, fPos.Length);

            // Faces
            List<int> indexList = new List<int>();
            foreach (var face in mesh.Faces)
            {
                // Quads are split along the A–C diagonal into triangles A,B,C and A,C,D; triangles
                // emit A,B,C only. With offset 100, quad 0,1,2,3 becomes 100,101,102,100,102,103.
                if (face.IsQuad)
                {
                    indexList.Add(face.A + offset);
                    indexList.Add(face.B + offset);
                    indexList.Add(face.C + offset);
                    indexList.Add(face.A + offset);
                    indexList.Add(face.C + offset);
                    indexList.Add(face.D + offset);
                }
                else
                {
                    indexList.Add(face.A + offset);
                    indexList.Add(face.B + offset);
                    indexList.Add(face.C + offset);
                }
            }
            int[] fIndex = indexList.ToArray();
            UnsafeNativeMethods.addIndices(fIndex, fIndex.Length);
            // Advanced after this mesh's indices so the next mesh in the same triangle object
            // indexes past these vertices: two 100-vertex meshes use 0–99 and 100–199.
            offset += mesh.Vertices.Count;

            // Normals
            List<float> normalList = new List<float>();
            // Normals and UVs are sent as they are, without the offset, since they are not
            // indices; a mesh with none sends an empty array of length 0.
            foreach (Rhino.Geometry.Vector3f v3f in mesh.Normals)
            {
                normalList.Add(v3f.X);
                normalList.Add(v3f.Y);
                normalList.Add(v3f.Z);
            }                
            float[] fNormals = normalList.ToArray();
            UnsafeNativeMethods.addNormals(fNormals, fNormals.Length);

            // UVs
            List<float> uvList = new List<float>();

            foreach (Rhino.Geometry.Point2f p2f in mesh.TextureCoordinates)
            {
                uvList.Add(p2f.X);
                uvList.Add(p2f.Y);               
            }
            float[] fUvs = uvList.ToArray();
            UnsafeNativeMethods.addUvs(fUvs, fUvs.Length);
        }

        /// <summary>
        /// Sends one surface's domain, orders, padded knot vectors and weighted control points to
        /// the NURBS object opened by beginNURBSObject. MakeRational comes first so every control
        /// point carries a weight for addSurfaceControlPoint.
        /// </summary>
        private static void outputNURBS(Rhino.Geometry.NurbsSurface nurbsSurf)
        {
            nurbsSurf.MakeRational();

            Rhino.Geometry.Interval domainU = nurbsSurf.Domain(0);
            Rhino.Geometry.Interval domainV = nurbsSurf.Domain(1);
            double uMin = domainU[0];
            double uMax = domainU[1];
            double vMin = domainV[0];
            double vMax = domainV[1];
            int uOrder = nurbsSurf.OrderU;
            int vOrder = nurbsSurf.OrderV;
            UnsafeNativeMethods.setNURBSParams(uMin, uMax, vMin, vMax, uOrder, vOrder);

            // Knot Vectors
            nurbsSurf.KnotsU.SuperfluousKnot(true);
            // Rhino stores order + point count − 2 knots per direction, and repeating the first
            // and last knot yields order + point count. A cubic (order 4) with 4 points has knots
            // 0,0,0,1,1,1, which become 0,0,0,0,1,1,1,1.
            List<double> uKnots = new List<double>();
            uKnots.Add(nurbsSurf.KnotsU[0]);
            for (int i = 0; i < nurbsSurf.KnotsU.Count; ++i)
            {
                uKnots.Add(nurbsSurf.KnotsU[i]);
            }
            uKnots.Add(nurbsSurf.KnotsU[nurbsSurf.KnotsU.Count - 1]);
            double[] dUKnots = uKnots.ToArray();

            List<double> vKnots = new List<double>();
            vKnots.Add(nurbsSurf.KnotsV[0]);
            for (int i = 0; i < nurbsSurf.KnotsV.Count; ++i)
            {
                vKnots.Add(nurbsSurf.KnotsV[i]);
            }
            vKnots.Add(nurbsSurf.KnotsV[nurbsSurf.KnotsV.Count - 1]);
            double[] dVKnots = vKnots.ToArray();

            UnsafeNativeMethods.addSurfaceKnots(dUKnots, dUKnots.Length, dVKnots, dVKnots.Length);

            // Control Points and Weights
            for (int v = 0; v < nurbsSurf.Points.CountV; ++v)
            {
                for (int u = 0; u < nurbsSurf.Points.CountU; ++u)
                {
                    Rhino.Geometry.ControlPoint cpoint = nurbsSurf.Points.GetControlPoint(u, v);                    
                    UnsafeNativeMethods.addSurfaceControlPoint(cpoint.Location.X, cpoint.Location.Y, cpoint.Location.Z, cpoint.Weight);
                }
            }
        }

        // Convert Rhino Brep Object to KeyShot NURBS surface
        public static void outputBrep(Rhino.Geometry.Brep brep, Rhino.DocObjects.RhinoObject obj, Rhino.DocObjects.Layer layer)
        {
            // Nurbs
            string groupName = obj.Name;
            // Every face of the brep becomes its own NURBS object, all named after the object or,
            // when that name is empty, the layer.
            if (string.IsNullOrEmpty(groupName)) groupName = layer.Name;

            // Faces = Outer Surface + 0 or more holes
            foreach (Rhino.Geometry.BrepFace face in brep.Faces)
            {
                // A face that cannot be converted to NURBS is skipped before any object is opened,
                // so no empty NURBS object is written.
                Rhino.Geometry.NurbsSurface nurbsSurf = face.ToNurbsSurface();
                if (nurbsSurf == null)
                {
                    continue;
                }

                // Within one NURBS object the order is fixed: surface data, then each loop's
                // trims, then the material, then endNURBSObject.
                UnsafeNativeMethods.beginNURBSObject(Encoding.UTF8.GetBytes(groupName + "\0"));
                // Export NURBS           
                outputNURBS(nurbsSurf);

                foreach (Rhino.Geometry.BrepLoop loop in face.Loops)
                {
                    // Each loop sends its trim count and an inner flag (0 for inner holes, 1 for
                    // every other loop type) before that many trims.
                    UnsafeNativeMethods.addTrimCount(loop.Trims.Count);
                    int insideType = loop.LoopType == Rhino.Geometry.BrepLoopType.Inner ? 0 : 1;
                    UnsafeNativeMethods.addTrimInside(insideType);
                    foreach (Rhino.Geometry.BrepTrim trim in loop.Trims)
                    {
                        // Each trim is a 2D curve in the face's parameter space. It is sent as
                        // order, then knots padded at both ends as in outputNURBS, then domain,
                        // then control points using only X, Y and weight.
                        Rhino.Geometry.NurbsCurve trimCurve = trim.ToNurbsCurve();
                        UnsafeNativeMethods.addTrimOrder(trimCurve.Order);
                        // Knots
                        List<double> knotList = new List<double>();
                        knotList.Add(trimCurve.Knots[0]);
                        for (int i = 0; i < trimCurve.Knots.Count; ++i)
                        {
                            knotList.Add(trimCurve.Knots[i]);
                        }
                        knotList.Add(trimCurve.Knots[trimCurve.Knots.Count - 1]);
                        double[] knots = knotList.ToArray();
                        UnsafeNativeMethods.addTrimKnots(knots, knots.Length);

                        // Domain
                        UnsafeNativeMethods.addTrimDomain(trimCurve.Domain.Min, trimCurve.Domain.Max);                      

                        // Control points           
                        foreach (Rhino.Geometry.ControlPoint cp in trimCurve.Points)
                        {
                           UnsafeNativeMethods.addTrimControlPoint(cp.Location.X, cp.Location.Y, cp.Weight);
                        }
                    }
                }

                // getMaterial runs once per face, and every face of the brep receives the same
                // object or layer material.
                outputMaterial(KeyShotExport.getMaterial(obj, layer));

                UnsafeNativeMethods.endNURBSObject();
            }
        }

        // Convert Object to TriangleObject and/or NURBS
        public static void outputObjectMeshes(Rhino.DocObjects.RhinoObject obj, Rhino.DocObjects.Layer layer)
        {
            // Triangles
            string groupName = obj.Name;
            if (string.IsNullOrEmpty(groupName)) groupName = layer.Name;
                       
            // Uses the object's existing render meshes; when there are none, builds them with
            // default meshing parameters and reads them again. If that still yields nothing, no
            // triangle object is opened.
            Rhino.Geometry.Mesh[] meshes = obj.GetMeshes(Rhino.Geometry.MeshType.Render);
            if (0 == meshes.Length)
            {
                int meshCount = obj.CreateMeshes(Rhino.Geometry.MeshType.Render, Rhino.Geometry.MeshingParameters.Default, false);
                if (meshCount > 0)
                {
                    meshes = obj.GetMeshes(Rhino.Geometry.MeshType.Render);
                }
            }


            if (meshes.Length > 0)
            {
                // All meshes go into one triangle object with a shared offset, so their indices
                // address one concatenated vertex list; faceless meshes are skipped and do not
                // advance it.
                int offset = 0;
                UnsafeNativeMethods.beginTriangleObject(Encoding.UTF8.GetBytes(groupName + "\0"));
                foreach (Rhino.Geometry.Mesh mesh in meshes)
                {
                    if (0 == mesh.Faces.Count)
                    {
                        continue;
                    }
                    outputMesh(mesh, ref offset);                    
                }               

                // One material is written after all meshes and covers the whole triangle object.
                outputMaterial(KeyShotExport.getMaterial(obj, layer));

                UnsafeNativeMethods.endTriangleObject();
            }
        }

        /// <summary>
        /// Writes a brep object twice, as a render-mesh triangle object and as trimmed NURBS
        /// objects, both inside the group the caller has open.
        /// </summary>
        public static void outputBrepObject(Rhino.DocObjects.BrepObject brepObject, Rhino.DocObjects.Layer layer)
        {
            outputObjectMeshes(brepObject, layer);
            outputBrep(brepObject.BrepGeometry, brepObject, layer);
        }
        /// <summary>
        /// Works like outputBrepObject for extrusions: the mesh goes first, then NURBS faces from a
        /// brep form. ToBrep is tried first, and TryConvertBrep only when that returns null and the
        /// extrusion reports a brep form; with no brep, only the mesh is written.
        /// </summary>
        private static void outputExtrusion(Rhino.DocObjects.ExtrusionObject extObj, Rhino.DocObjects.Layer layer)
        {
            outputObjectMeshes(extObj, layer); // Output a tessellation mesh as well (this also sets the material)
            Rhino.Geometry.Extrusion extrusion = extObj.ExtrusionGeometry;
            Rhino.Geometry.Brep rhinoBrep = extrusion.ToBrep();
            if (rhinoBrep == null && extrusion.HasBrepForm)
            {
                rhinoBrep = Rhino.Geometry.Brep.TryConvertBrep(extrusion);
            }

            if (rhinoBrep != null)
            {
                outputBrep(rhinoBrep, extObj, layer);
            }
        }
        /// <summary>
        /// Writes one visible object inside its own group and records its state for change
        /// detection. LayerDatas must already hold an entry for layer, which outputLayer creates
        /// before calling here. updated starts from the layer's flag and turns true when the object
        /// is missing from the previous pass's cache or isUpdated reports a difference.
        /// </summary>
        public static void outputObject(Rhino.DocObjects.RhinoObject obj, Rhino.DocObjects.Layer layer, bool layerUpdated)
        {
            // Hidden objects are not recorded in newObjectDatas, so after LayerData.update they
            // drop out of the cache and count as new when shown again.
            if (!obj.Visible)
                return;

            string groupName = obj.Name;
            if (string.IsNullOrEmpty(groupName)) groupName = layer.Name;

            // Get Object Material now for updating computations and later for writing command.
            string mId = String.Format("({0})", obj.Attributes.ObjectId);
            // The group name joins the display name and the parenthesised object id in upper case,
            // so object Chair gives Chair( followed by its id and ); the id keeps same-named
            // objects apart.
            string originalMName = String.Format("{0}{1}", groupName, mId.ToUpper());

            Rhino.DocObjects.Material material = KeyShotExport.getMaterial(obj, layer);
            bool updated = layerUpdated;
            KeyShotCommand.LayerData ld = KeyShotCommand.KeyShotPlugin.Instance.LayerDatas[layer.Id];
            KeyShotCommand.ObjectData newobjData = new KeyShotCommand.ObjectData();

            newobjData.name = groupName;
            newobjData.serialNumber = obj.RuntimeSerialNumber;
            newobjData.material = material;
            // Recorded before the type switch, so every visible object enters the next pass's
            // cache, including types the switch ignores.
            ld.newObjectDatas[obj.Id] = newobjData;

            if (!ld.objectDatas.ContainsKey(obj.Id)) // object not previously exported
            {
                updated = true;
            }
            else
            {
                KeyShotCommand.ObjectData objData = ld.objectDatas[obj.Id];
                if (objData.isUpdated(newobjData))
                    updated = true;                // Force update because object is new or updated in Rhino, or because matl etc was updated.
            }
            

            // Object types other than these four cases produce no output, though they were
            // recorded above.
            switch (obj.ObjectType)
            {
                case Rhino.DocObjects.ObjectType.InstanceReference:
                    // Instance references always write their groups and definition objects, with
                    // no flags and no updated check. Definition objects are written recursively
                    // against the same layer and its cache, and the instance transform is sent
                    // after them while the group is still open.
                    Rhino.DocObjects.InstanceObject ir = obj as Rhino.DocObjects.InstanceObject;
                    if (ir != null)
                    {                       
                        // Begin group
                        UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(originalMName + "\0"));

                        // When KeyshotVersion is below 8, a second group under the plain group
                        // name is nested inside the id-named one and closed first; each case below
                        // repeats this.
                        if (KeyShotCommand.KeyShotPlugin.Instance.KeyshotVersion < 8)
                        {
                            UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(groupName + "\0"));
                        }

                        // Write instances
                        int count = ir.InstanceDefinition.ObjectCount;
                        for (int i = 0; i < count; i++)
                        {
                            outputObject(ir.InstanceDefinition.Object(i), layer, layerUpdated);
                        }

                        // Write transform
                        float[] xfm = ir.InstanceXform.ToFloatArray(false); // logically xform is stored in row major format                        
                        UnsafeNativeMethods.transform(xfm);

                        // End Group
                        if (KeyShotCommand.KeyShotPlugin.Instance.KeyshotVersion < 8)
                        {
                            UnsafeNativeMethods.endGroup();
                        }
                        UnsafeNativeMethods.endGroup();
                    }
                    break; // InstanceReference

                case Rhino.DocObjects.ObjectType.Brep:
                    Rhino.DocObjects.BrepObject be = obj as Rhino.DocObjects.BrepObject;
                    // Brep, extrusion and mesh groups take flags from GetObjectGroupFlags. When
                    // not updated, the group is still written with luxGROUP_VISIBLE only and no
                    // geometry inside.
                    if (be != null)
                    {
                        // Begin group
                        UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(originalMName + "\0"));

                        if (KeyShotCommand.KeyShotPlugin.Instance.KeyshotVersion < 8)
                        {
                            UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(groupName + "\0"));
                        }
                        
                        //flag for remove, else add to flag
                        UnsafeNativeMethods.setFlags((int)GetObjectGroupFlags(updated)); 

                        // Update or not depending on if object is new/got moved/updated in Rhino or matl in Keyshot. 
                        if(updated)
                        {
                            outputBrepObject(be, layer);  // Same as 'polysurface' in KeyShot                           
                        }

                        // End group
                        if (KeyShotCommand.KeyShotPlugin.Instance.KeyshotVersion < 8)
                        {
                            UnsafeNativeMethods.endGroup();
                        }
                        UnsafeNativeMethods.endGroup();

                    }
                    break; // Brep

                case Rhino.DocObjects.ObjectType.Extrusion:
                    Rhino.DocObjects.ExtrusionObject extObj = obj as Rhino.DocObjects.ExtrusionObject;
                    if (extObj != null)
                    {
                        // Begin group
                        UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(originalMName + "\0"));
                        if (KeyShotCommand.KeyShotPlugin.Instance.KeyshotVersion < 8)
                        {
                            UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(groupName + "\0"));
                        }
                        //flag for remove, else add to flag
                        UnsafeNativeMethods.setFlags((int)GetObjectGroupFlags(updated)); 

                        if (updated)
                        {
                            outputExtrusion(extObj, layer);
                        }

                        // End group
                        if (KeyShotCommand.KeyShotPlugin.Instance.KeyshotVersion < 8)
                        {
                            UnsafeNativeMethods.endGroup();
                        }
                        UnsafeNativeMethods.endGroup();
                    }
                    break; // Extrusion

                case Rhino.DocObjects.ObjectType.Mesh:
                    Rhino.DocObjects.MeshObject me = obj as Rhino.DocObjects.MeshObject;
                    if (me != null)
                    {
                        // Begin group
                        UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(originalMName + "\0"));
                        if (KeyShotCommand.KeyShotPlugin.Instance.KeyshotVersion < 8)
                        {
                            UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(groupName + "\0"));
                        }
                        //flag for remove, else add to flag
                        UnsafeNativeMethods.setFlags((int)GetObjectGroupFlags(updated));

                        if (updated)
                        {
                            // Mesh objects are written straight from MeshGeometry with a fresh
                            // offset of 0 and the material computed above, bypassing
                            // outputObjectMeshes.
                            UnsafeNativeMethods.beginTriangleObject(Encoding.UTF8.GetBytes(groupName + "\0"));

                            // Output Mesh
                            int offset = 0;
                            outputMesh(me.MeshGeometry, ref offset);

                            // Material
                            outputMaterial(material);

                            UnsafeNativeMethods.endTriangleObject();
                        }

                        // End group
                        if (KeyShotCommand.KeyShotPlugin.Instance.KeyshotVersion < 8)
                        {
                            UnsafeNativeMethods.endGroup();
                        }
                        UnsafeNativeMethods.endGroup();
                    }
                    break; // Mesh
            }
        }

        /// <summary>
        /// Returns luxGROUP_VISIBLE, adding luxGROUP_REMOVE_UNUSED_OBJECTS when updated; callers
        /// cast the result to int for setFlags.
        /// </summary>
        static GroupFlags GetObjectGroupFlags(bool updated)
        {
            GroupFlags flags = GroupFlags.luxGROUP_VISIBLE;

            if (updated)
                flags |= GroupFlags.luxGROUP_REMOVE_UNUSED_OBJECTS;

            return flags;
        }

        /// <summary>
        /// Writes a visible, non-deleted layer as a group containing its objects and then its child
        /// layers, recursing down the layer tree. updated starts from the parent's flag and turns
        /// true for a layer not yet cached or whose parent, name or hidden-to-visible state
        /// changed. Deleted and hidden layers return before touching the cache, so their entry
        /// keeps its last state.
        /// </summary>
        public static void outputLayer(Rhino.DocObjects.Layer layer, bool parentUpdated)
        {
            if (layer.IsDeleted)
                return;

            if (layer.IsVisible == false)
                return;

            bool updated = parentUpdated;


            // if not previously exported, save all properties and mark as updated.
            if (!KeyShotCommand.KeyShotPlugin.Instance.LayerDatas.ContainsKey(layer.Id))
            {
                KeyShotCommand.LayerData ld = new KeyShotCommand.LayerData();
                KeyShotCommand.KeyShotPlugin.Instance.LayerDatas[layer.Id] = ld;

                updated = true; // Force update, write and add this which is a "new layer".

                ld.newParentId = layer.ParentLayerId;
                ld.newVisibility = layer.IsVisible;
                ld.newName = layer.Name;
            }
            else
            {
                //previously exported. Check current status = flags
                KeyShotCommand.LayerData ld = KeyShotCommand.KeyShotPlugin.Instance.LayerDatas[layer.Id];

                if (ld.parentId != layer.ParentLayerId)
                    updated = true;           // Update in case hierarchy has changed

                // True only when the cached state was hidden and the layer is now visible; a
                // visible-to-hidden change never reaches here because hidden layers return early.
                if (!ld.visibility && ld.visibility != layer.IsVisible)
                    updated = true;           // Update in case visibility has been toggled (Does not matter visibility if absent).

                if (ld.name != layer.Name)
                    updated = true;

                // Save new state to update flags at the end.
                ld.newParentId = layer.ParentLayerId;
                ld.newVisibility = layer.IsVisible;
                ld.newName = layer.Name;
            }

            // Layer groups always carry luxGROUP_REMOVE_UNUSED_OBJECTS alongside luxGROUP_VISIBLE,
            // whether or not the layer changed.
            if (layer.IsVisible)
            {
                // Write group
                UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(layer.Name + "\0"));

                //flag for remove, else add to flag
                UnsafeNativeMethods.setFlags((int)GroupFlags.luxGROUP_VISIBLE | (int)GroupFlags.luxGROUP_REMOVE_UNUSED_OBJECTS);

                // Write Child Objects
                Rhino.DocObjects.RhinoObject[] objectsInLayer = Rhino.RhinoDoc.ActiveDoc.Objects.FindByLayer(layer);
                foreach (var o in objectsInLayer)
                {
                    outputObject(o, layer, updated);
                }

                // Write sublayers recursively
                Rhino.DocObjects.Layer[] childLayers = layer.GetChildren();
                if (childLayers != null)
                {
                    foreach (var child in childLayers)
                    {
                        // Children inherit updated, so a change on this layer forces a rewrite of
                        // its whole subtree.
                        outputLayer(child, updated);
                    }
                }

                // End group
                UnsafeNativeMethods.endGroup();
            }

            // Runs after every object of this layer, including instance definition contents, has
            // been recorded, turning this pass's state into the baseline for the next pass.
            // Calling it earlier would drop objects recorded afterwards.
            KeyShotCommand.KeyShotPlugin.Instance.LayerDatas[layer.Id].update(); // Save current state values.

        }

        /// <summary>
        /// Emits one camera per view's active viewport, skipping names already in cameraNames.
        /// Field of view in degrees is 2·atan(k·12/lens), with k the frustum aspect when it is at
        /// least 1 and 1 otherwise. Lens 50 with aspect 1.5 gives 2·atan(0.36) ≈ 39.6°, and aspect
        /// 0.8 gives 2·atan(0.24) ≈ 27.0°.
        /// </summary>
        public static void outputViews(Rhino.DocObjects.Tables.ViewTable views)
        {
            foreach (var v in views)
            {
                Rhino.Display.RhinoViewport vp = v.ActiveViewport;
                if (cameraNames.Contains(vp.Name))
                {
                    continue;
                }
                cameraNames.Add(vp.Name);
                Rhino.Geometry.Point3d location = vp.CameraLocation;
                Rhino.Geometry.Vector3d direction = vp.CameraDirection;
                Rhino.Geometry.Vector3d up = vp.CameraUp;
                double fov;
                double frustumAspect = vp.FrustumAspect;
                if (frustumAspect < 1)
                {
                    fov = Math.Atan(12.0 / vp.Camera35mmLensLength) / Math.PI * 360;
                }
                else
                {
                    fov = Math.Atan(frustumAspect * 12.0 / vp.Camera35mmLensLength) / Math.PI * 360;
                }

                UnsafeNativeMethods.beginCamera(Encoding.UTF8.GetBytes(vp.Name + "\0"));
                UnsafeNativeMethods.setLocation(location.X, location.Y, location.Z);
                UnsafeNativeMethods.setDirection(direction.X, direction.Y, direction.Z);
                UnsafeNativeMethods.setUp(up.X, up.Y, up.Z);
                UnsafeNativeMethods.setProjection(vp.IsParallelProjection);
                UnsafeNativeMethods.setFov(fov);
                UnsafeNativeMethods.endCamera();
            }
        }

        /// <summary>
        /// Uses the same camera output and field-of-view rule as outputViews, taken from each named
        /// view's stored viewport. Because cameraNames is shared and viewports run first, a named
        /// view with a viewport's name is skipped.
        /// </summary>
        public static void outputNamedViews(Rhino.DocObjects.Tables.NamedViewTable namedViews)
        {
            foreach (var v in namedViews)
            {
                Rhino.DocObjects.ViewportInfo vp = v.Viewport;
                if (cameraNames.Contains(v.Name))
                {
                    continue;
                }
                cameraNames.Add(v.Name);
                Rhino.Geometry.Point3d location = vp.CameraLocation;
                Rhino.Geometry.Vector3d direction = vp.CameraDirection;
                Rhino.Geometry.Vector3d up = vp.CameraUp;
                double fov;
                double frustumAspect = vp.FrustumAspect;
                if (frustumAspect < 1)
                {
                    fov = Math.Atan(12.0 / vp.Camera35mmLensLength) / Math.PI * 360;
                }
                else
                {
                    fov = Math.Atan(frustumAspect * 12.0 / vp.Camera35mmLensLength) / Math.PI * 360;
                }
                UnsafeNativeMethods.beginCamera(Encoding.UTF8.GetBytes(v.Name + "\0"));
                UnsafeNativeMethods.setLocation(location.X, location.Y, location.Z);
                UnsafeNativeMethods.setDirection(direction.X, direction.Y, direction.Z);
                UnsafeNativeMethods.setUp(up.X, up.Y, up.Z);
                UnsafeNativeMethods.setProjection(vp.IsParallelProjection);
                UnsafeNativeMethods.setFov(fov);
                UnsafeNativeMethods.endCamera();
            }
        }

        /// <summary>
        /// Top-level entry point: cameras first, then a root group named after the document with
        /// its top-level layers inside. Passing false to outputLayer leaves each layer's own cache
        /// to decide what is rewritten. cameraNames is cleared at the end so the next export writes
        /// every camera again.
        /// </summary>
        public static void outputDocument(Rhino.RhinoDoc doc)
        {
            string fileName = "Untitled.3dm";
            if (!String.IsNullOrEmpty(doc.Name))
                fileName = doc.Name;

            // Root group is file name without the file extension.           
            if (fileName.EndsWith("3dm"))
            {
                // Drops the last four characters, so Chair.3dm becomes Chair and an unnamed
                // document becomes Untitled.
                fileName = fileName.Remove(fileName.Length - 4);
            }

            outputViews(doc.Views);
            outputNamedViews(doc.NamedViews);

            // Write root group
            UnsafeNativeMethods.beginGroup(Encoding.UTF8.GetBytes(fileName + "\0"));

            //flag for remove, else add to flag
            UnsafeNativeMethods.setFlags((int) GroupFlags.luxGROUP_VISIBLE);

            // Get top level layers.
            List<Rhino.DocObjects.Layer> toplayers = new List<Rhino.DocObjects.Layer>();
            foreach (Rhino.DocObjects.Layer layer in doc.Layers)
            {
                // Only layers with an empty ParentLayerId start here; their children are reached
                // through outputLayer's recursion.
                if (layer.ParentLayerId == Guid.Empty) toplayers.Add(layer);
            }

            // Write Root Sublayers
            foreach (var layer in toplayers)
            {               
                outputLayer(layer, false/*updated*/);                             
            }

            // End group
            UnsafeNativeMethods.endGroup();
            cameraNames.Clear();
        }
    }
}
