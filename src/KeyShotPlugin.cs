/*
 * Holds the plugin singleton and the per-layer cache that KeyShotExport consults to decide what to
 * rewrite on each export. LayerData keeps two snapshots per layer, last export's and the one being
 * gathered now, with each object's state as an ObjectData. ObjectData.isUpdated compares old
 * against new, and LayerData.update promotes the new snapshot. KeyShotPlugin loads the native
 * connection library at construction, publishes itself through Instance, and on load deletes
 * leftover .rui files once per plugin version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using System.IO;

namespace KeyShotCommand
{
    /// <summary>
    /// Snapshot of what change detection compares for one object: its group name, runtime serial
    /// number, visibility and material.
    /// </summary>
    public class ObjectData
    {
        public bool visible;
        public string name;
        public uint serialNumber;
        public Rhino.DocObjects.Material material;
        
        public ObjectData()
        {
            name = "";
            serialNumber = 0;
            material = null;
            visible = true;
        }

        /// <summary>
        /// Copies into a fresh Material rather than keeping the source one, so the cache holds
        /// values as of this export. The material field is still null here, so the copy runs
        /// whenever the source has a material. Only diffuse, specular, name, bitmap texture and
        /// reflectivity are carried over, the same material fields isUpdated compares.
        /// </summary>
        public ObjectData(ObjectData newObjectData)  //copy constructor
        {
            name = newObjectData.name;
            serialNumber = newObjectData.serialNumber;
            visible = newObjectData.visible;
            if(material == null && newObjectData.material != null)
            {
                material = new Rhino.DocObjects.Material();
  				material.DiffuseColor = newObjectData.material.DiffuseColor;
  				material.SpecularColor = newObjectData.material.SpecularColor;
                material.Name = newObjectData.material.Name;
                if(newObjectData.material.GetBitmapTexture() != null)
                {
                    material.SetBitmapTexture(newObjectData.material.GetBitmapTexture());                
                }
  				material.Reflectivity = newObjectData.material.Reflectivity;
            }
        }

        /// <summary>
        /// Returns true if any compared field differs. Textures count as different when only one
        /// side has a bitmap texture or both have one with different file names. Both materials
        /// must be non-null, which holds for entries from KeyShotExport.outputObject, since
        /// getMaterial returns a material on every path.
        /// </summary>
        public bool isUpdated(ObjectData newObjectData)
        {
            bool retVal = false;

            if(name != newObjectData.name)
                retVal = true;
            if(serialNumber != newObjectData.serialNumber)
                retVal = true;
            if(material.DiffuseColor != newObjectData.material.DiffuseColor)
                retVal = true;
            if(material.SpecularColor != newObjectData.material.SpecularColor)
                retVal = true;
            if(material.Name != newObjectData.material.Name)
                retVal = true;
            if(visible != newObjectData.visible)
                retVal = true;
            if(newObjectData.material.GetBitmapTexture() != null)
            {
                if (material.GetBitmapTexture() != null)
                {
                    if (newObjectData.material.GetBitmapTexture().FileName != material.GetBitmapTexture().FileName)
                    {
                        retVal = true;
                    }
                }
                else
                {
                    retVal = true;
                }
            }
            else
            {
                if(material.GetBitmapTexture() != null)
                    retVal = true;            
            }
            if (material.Reflectivity != newObjectData.material.Reflectivity)
                retVal = true;

            return retVal;
        }
    }

    /// <summary>
    /// Per-layer cache with a current half (last export's state) and a new half filled during the
    /// running export; outputLayer compares name, parentId and visibility, and outputObject looks
    /// objects up by id in objectDatas.
    /// </summary>
    public class LayerData
    {
        public Dictionary<System.Guid, ObjectData> objectDatas;
        public Dictionary<System.Guid, ObjectData> newObjectDatas;

        public Guid parentId;
        public Guid newParentId;
        public bool visibility;
        public bool newVisibility;
        public string name;
        public string newName;

        /// <summary>
        /// A fresh entry starts visible with empty ids and names, though outputLayer already treats
        /// any layer without an entry as updated.
        /// </summary>
        public LayerData()
        {
            objectDatas = new Dictionary<Guid, ObjectData>();
            newObjectDatas = new Dictionary<Guid, ObjectData>();
            parentId = newParentId = Guid.Empty;

            visibility = newVisibility = true;
            name = newName = "";
        }

        //Copy active state to current state
        public void update()
        {
            // Rebuilds objectDatas from copies of newObjectDatas, then empties newObjectDatas, so
            // objects not recorded in this pass vanish from the cache.
            objectDatas.Clear();
            foreach (Guid gid in newObjectDatas.Keys)
                objectDatas[gid] = new ObjectData(newObjectDatas[gid]);  //copy constructor to cause copy.
            newObjectDatas.Clear();

            parentId = newParentId;
            visibility = newVisibility;
            name = newName;
        }
    }

    public class KeyShotPlugin : Rhino.PlugIns.PlugIn
    {
        /// <summary>
        /// Set in the constructor; KeyShotExport reaches LayerDatas and KeyshotVersion through it,
        /// so the plugin must be constructed before any export runs.
        /// </summary>
        public static KeyShotPlugin Instance
        {
            get; private set;
        }

        public KeyShotPlugin()
        {
            // Fixed at 9, so the below-8 extra group nesting in KeyShotExport is not taken.
            KeyshotVersion = 9;
            // Initialize Rhino connection DLL
            DllLoaded = KeyShot.UnsafeNativeMethods.setup();
            if (!DllLoaded)
            {
                RhinoApp.Write("Unable to load the KeyShot connection library. Please check your plugin installation.");
                RhinoApp.WriteLine();
            }

            Instance = this;

            LayerDatas = new Dictionary<Guid, LayerData>();
        }

        /// <summary>
        /// Keyed by layer id; entries are created by KeyShotExport.outputLayer.
        /// </summary>
        public Dictionary<Guid, LayerData> LayerDatas;  // Layer data cache

        private bool DllLoaded { get; }

        public int KeyshotVersion { get; }

        /// <summary>
        /// Deletes the .rui file named after the assembly in dir. dir must end with a path
        /// separator because the path is built by plain concatenation, and any delete failure is
        /// swallowed.
        /// </summary>
        private void removeRuiFromDir(string dir)
        {
            string path = dir + Assembly.GetName().Name + ".rui";
            if (System.IO.File.Exists(path))
            {
                try
                {
                    System.IO.File.Delete(path);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns at once when the stored PlugInVersion matches Version, ignoring case. Otherwise
        /// it removes the .rui file from both folders below and stores Version, so the cleanup runs
        /// once per installed version. The second folder name includes the assembly's GuidAttribute
        /// value.
        /// </summary>
        protected override Rhino.PlugIns.LoadReturnCode OnLoad(ref string errorMessage)
        {
            string version = Settings.GetString("PlugInVersion", null);
            if (!string.IsNullOrEmpty(version) && string.Compare(Version, version, StringComparison.OrdinalIgnoreCase) == 0)
                return Rhino.PlugIns.LoadReturnCode.Success;
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            removeRuiFromDir(appData + "\\McNeel\\Rhinoceros\\6.0\\UI\\Plug-ins\\");
            GuidAttribute guidAttribute = (GuidAttribute)Assembly.GetCustomAttributes(typeof(GuidAttribute), true)[0];
            string value = guidAttribute.Value;
            removeRuiFromDir(appData + "\\McNeel\\Rhinoceros\\5.0\\Plug-ins\\" +
                string.Format("{0} ({1})\\settings\\", Assembly.GetName().Name, value));
            Settings.SetString("PlugInVersion", Version);
            return Rhino.PlugIns.LoadReturnCode.Success;
        }

        /// <summary>
        /// Asks Rhino to load the plugin at startup rather than on first use.
        /// </summary>
        public override Rhino.PlugIns.PlugInLoadTime LoadTime
        {
            get
            {
                return Rhino.PlugIns.PlugInLoadTime.AtStartup;
            }
        }

    }
}
