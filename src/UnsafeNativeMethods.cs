/*
 * Loads the native plugin dylib that sits next to this assembly and binds its exported C functions
 * to static delegate fields, which the commands and the exporter then call directly. Each delegate
 * type is marked Cdecl and mirrors the signature of one export. Text crosses the boundary as byte
 * arrays, which the callers shown fill with UTF-8 ending in a zero byte. setup must run and return
 * true before any field is used. Until then, every field is null. Several exports come as
 * begin/end pairs, such as beginGroup/endGroup, beginTriangleObject/endTriangleObject,
 * beginNURBSObject/endNURBSObject and beginCamera/endCamera.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Reflection;
using System.IO;

namespace KeyShot
{
	internal static class UnsafeNativeMethods
	{
		/// <summary>
		/// A byte[] parameter is marshaled as a pointer to its first element with no length
		/// attached, so the native side finds the end of a name only if the caller appends the
		/// terminating zero byte.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void beginNURBSObjectFunc(byte[] set);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void endNURBSObjectFunc();
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void setNURBSParamsFunc(double uMin, double uMax, double vMin, double vMax, int uOrder, int vOrder);
		/// <summary>
		/// Each knot array travels with its own count, because the native side receives only a
		/// pointer and cannot learn the length by itself.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void addSurfaceKnotsFunc(double[] uKnots, int uNumKnots, double[] vKnots, int vNumKnots);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void addSurfaceControlPointFunc(double x, double y, double z, double w);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void addTrimCountFunc(int trimCount);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void addTrimInsideFunc(int inside);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void addTrimOrderFunc(int order);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void addTrimKnotsFunc(double[] knots, int numKnots);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void addTrimDomainFunc(double min, double max);
		/// <summary>
		/// Trim control points carry two coordinates and a weight, whereas surface control points
		/// carry three coordinates and a weight.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void addTrimControlPointFunc(double x, double y, double w);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void setMaterialNameFunc(byte[] name);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void setDiffuseFunc(float red, float green, float blue);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void setSpecularFunc(float red, float green, float blue);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void setRoughnessFunc(float roughness);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void setDiffuseTextureFunc(byte[] texture);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void setBumpTextureFunc(byte[] texture);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void setOpacityTextureFunc(byte[] texture);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void setDiffuseTextureScaleFunc(float scaleU, float scaleV);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void setBumpTextureScaleFunc(float scaleU, float scaleV);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void setOpacityTextureScaleFunc(float scaleU, float scaleV);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void setMeterScaleFunc(float meterScale);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void beginCameraFunc(byte[] name);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void setLocationFunc(double x, double y, double z);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void setDirectionFunc(double x, double y, double z);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void setUpFunc(double x, double y, double z);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void setFovFunc(double fov);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void setProjectionFunc(bool ortho);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void endCameraFunc();
		/// <summary>
		/// With no MarshalAs attribute, bool parameters and return values are marshaled as a
		/// four-byte Win32 BOOL, so the matching native functions must use a 32-bit integer for
		/// them.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate bool setActiveCamFunc(byte[] activeCamName);
		/// <summary>
		/// The Render command passes just a zero byte as the name with update false, and the Update
		/// command passes the document name with update true. Both pass the plugin's KeyshotVersion
		/// as minVersion and one more as maxVersion, so a version v allows the range v to v+1.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate bool connectFunc(byte[] modelName, int minVersion, int maxVersion, bool update);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate bool hadModelFunc();
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void disconnectFunc();
		/// <summary>
		/// The caller passes a StringBuilder whose capacity is at least len. The marshaler hands it
		/// to the native code as a writable buffer to fill, and len tells that code how many
		/// characters fit.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void getLastErrorFunc(StringBuilder str, int len);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void openFileFunc(byte[] fileName);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void closeFileFunc();
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void beginGroupFunc(byte[] set);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void endGroupFunc();
		/// <summary>
		/// No length travels with this array, so its size is fixed by agreement with the native
		/// side.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void transformFunc(float[] transform);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void setFlagsFunc(int flags);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void beginTriangleObjectFunc(byte[] set);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void endTriangleObjectFunc();
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void addVerticesFunc(float[] vertices, int numVertices);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void addIndicesFunc(int[] vertices, int numVertices);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void addNormalsFunc(float[] normals, int numNormals);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void addUvsFunc(float[] uvs, int numUvs);

		/// <summary>
		/// The handle returned by LoadLibrary, which stays zero until setup loads the library.
		/// Nothing in this class frees it, which keeps valid the function pointers behind the
		/// delegates.
		/// </summary>
		static IntPtr pDll = IntPtr.Zero;
		/// <summary>
		/// The platform loader, assigned in setup. resolveFunctionPointer dereferences it, so it
		/// must not run before setup has set this field.
		/// </summary>
		static DllLoadUtils utils;

		/// <summary>
		/// Each of these fields stays null until setup resolves its export, and invoking a null
		/// delegate throws NullReferenceException.
		/// </summary>
		public static setActiveCamFunc setActiveCam;
		public static connectFunc connect;
		public static hadModelFunc hadModel;
		public static disconnectFunc disconnect;
		public static getLastErrorFunc getLastError;
		public static openFileFunc openFile;
		public static closeFileFunc closeFile;
		public static beginGroupFunc beginGroup;
		public static endGroupFunc endGroup;
		public static transformFunc transform;
		public static setFlagsFunc setFlags;
		public static beginTriangleObjectFunc beginTriangleObject;
		public static endTriangleObjectFunc endTriangleObject;
		public static addVerticesFunc addVertices;
		public static addIndicesFunc addIndices;
		public static addNormalsFunc addNormals;
		public static addUvsFunc addUvs;
		public static beginNURBSObjectFunc beginNURBSObject;
		public static endNURBSObjectFunc endNURBSObject;
		public static setNURBSParamsFunc setNURBSParams;
		public static addSurfaceKnotsFunc addSurfaceKnots;
		public static addSurfaceControlPointFunc addSurfaceControlPoint;
		public static addTrimCountFunc addTrimCount;
		public static addTrimInsideFunc addTrimInside;
		public static addTrimOrderFunc addTrimOrder;
		public static addTrimKnotsFunc addTrimKnots;
		public static addTrimDomainFunc addTrimDomain;
		public static addTrimControlPointFunc addTrimControlPoint;
		public static setMaterialNameFunc setMaterialName;
		public static setDiffuseFunc setDiffuse;
		public static setSpecularFunc setSpecular;
		public static setRoughnessFunc setRoughness;
		public static setDiffuseTextureFunc setDiffuseTexture;
		public static setBumpTextureFunc setBumpTexture;
		public static setOpacityTextureFunc setOpacityTexture;
		public static setDiffuseTextureScaleFunc setDiffuseTextureScale;
		public static setBumpTextureScaleFunc setBumpTextureScale;
		public static setOpacityTextureScaleFunc setOpacityTextureScale;
		public static setMeterScaleFunc setMeterScale;
		public static beginCameraFunc beginCamera;
		public static setLocationFunc setLocation;
		public static setDirectionFunc setDirection;
		public static setUpFunc setUp;
		public static setFovFunc setFov;
		public static setProjectionFunc setProjection;
		public static endCameraFunc endCamera;

        public static string getCurrentDirectory()
        {
           var cb = Assembly.GetExecutingAssembly().CodeBase;
           var builder = new UriBuilder(cb);
           var decoded = Uri.UnescapeDataString(builder.Path);
           return Path.GetDirectoryName(decoded);
        }

		/// <summary>
		/// Looks up one export by name and, if its address is nonzero, wraps it in a delegate of
		/// type T and stores it through func. A zero address returns false and leaves func as it
		/// was. With DllLoadUtilsMac, a name that is not found raises an exception from
		/// GetProcAddress before this check is reached.
		/// </summary>
		private static bool resolveFunctionPointer<T>(string name, ref T func)
		{
			IntPtr funcP = utils.GetProcAddress(pDll, name);
			if (funcP == IntPtr.Zero)
			{
				return false;
			}
			else
			{
				// The detour through Object is needed because C# does not allow a direct cast from
				// Delegate to an unconstrained type parameter. GetDelegateForFunctionPointer
				// itself requires T to be a delegate type.
				func = (T)(Object)Marshal.GetDelegateForFunctionPointer(funcP, typeof(T));
			}

			return true;
		}


		/// <summary>
		/// Loads the dylib from the assembly's folder with the Mac loader and then resolves each
		/// export into its field. It returns false if the load yields a zero handle or any lookup
		/// fails.
		/// </summary>
		public static bool setup()
		{
			string appDirectory = getCurrentDirectory();
			string dllName = "libkeyshot_rhino_plugin.dylib";
			// The path is built by joining with a forward slash, for example /Apps/My Plugins plus
			// the dylib name.
			string dllPath = appDirectory + "/" + dllName;

            utils = new DllLoadUtilsMac();

			pDll = utils.LoadLibrary(dllPath);
			if (pDll == IntPtr.Zero)
				return false;

			{
				// The && chain stops at the first failed lookup, so the fields after it are left
				// as they were, and a false result does not tell which name failed.
				bool combinedTests = true;

				combinedTests = combinedTests && resolveFunctionPointer("setActiveCam", ref setActiveCam);
				combinedTests = combinedTests && resolveFunctionPointer("connect", ref connect);
				combinedTests = combinedTests && resolveFunctionPointer("hadModel", ref hadModel);
				combinedTests = combinedTests && resolveFunctionPointer("disconnect", ref disconnect);
				// This export is named getError, while its field is named getLastError; the string
				// must match the native export name, not the field name.
				combinedTests = combinedTests && resolveFunctionPointer("getError", ref getLastError);

				combinedTests = combinedTests && resolveFunctionPointer("openFile", ref openFile);
				combinedTests = combinedTests && resolveFunctionPointer("closeFile", ref closeFile);

				combinedTests = combinedTests && resolveFunctionPointer("beginGroup", ref beginGroup);
				combinedTests = combinedTests && resolveFunctionPointer("endGroup", ref endGroup);
				combinedTests = combinedTests && resolveFunctionPointer("transform", ref transform);
				combinedTests = combinedTests && resolveFunctionPointer("setFlags", ref setFlags);

				combinedTests = combinedTests && resolveFunctionPointer("beginTriangleObject", ref beginTriangleObject);
				combinedTests = combinedTests && resolveFunctionPointer("endTriangleObject", ref endTriangleObject);
				combinedTests = combinedTests && resolveFunctionPointer("addVertices", ref addVertices);
				combinedTests = combinedTests && resolveFunctionPointer("addIndices", ref addIndices);
				combinedTests = combinedTests && resolveFunctionPointer("addNormals", ref addNormals);
				combinedTests = combinedTests && resolveFunctionPointer("addUvs", ref addUvs);

				combinedTests = combinedTests && resolveFunctionPointer("beginNURBSObject", ref beginNURBSObject);
				combinedTests = combinedTests && resolveFunctionPointer("endNURBSObject", ref endNURBSObject);
				combinedTests = combinedTests && resolveFunctionPointer("setNURBSParams", ref setNURBSParams);
				combinedTests = combinedTests && resolveFunctionPointer("addSurfaceKnots", ref addSurfaceKnots);
				combinedTests = combinedTests && resolveFunctionPointer("addSurfaceControlPoint", ref addSurfaceControlPoint);
				combinedTests = combinedTests && resolveFunctionPointer("addTrimCount", ref addTrimCount);
				combinedTests = combinedTests && resolveFunctionPointer("addTrimInside", ref addTrimInside);
				combinedTests = combinedTests && resolveFunctionPointer("addTrimOrder", ref addTrimOrder);
				combinedTests = combinedTests && resolveFunctionPointer("addTrimKnots", ref addTrimKnots);
				combinedTests = combinedTests && resolveFunctionPointer("addTrimDomain", ref addTrimDomain);
				combinedTests = combinedTests && resolveFunctionPointer("addTrimControlPoint", ref addTrimControlPoint);

				combinedTests = combinedTests && resolveFunctionPointer("setMaterialName", ref setMaterialName);
				combinedTests = combinedTests && resolveFunctionPointer("setDiffuse", ref setDiffuse);
				combinedTests = combinedTests && resolveFunctionPointer("setSpecular", ref setSpecular);
				combinedTests = combinedTests && resolveFunctionPointer("setRoughness", ref setRoughness);
				combinedTests = combinedTests && resolveFunctionPointer("setDiffuseTexture", ref setDiffuseTexture);
				combinedTests = combinedTests && resolveFunctionPointer("setBumpTexture", ref setBumpTexture);
				combinedTests = combinedTests && resolveFunctionPointer("setOpacityTexture", ref setOpacityTexture);
				combinedTests = combinedTests && resolveFunctionPointer("setDiffuseTextureScale", ref setDiffuseTextureScale);
				combinedTests = combinedTests && resolveFunctionPointer("setBumpTextureScale", ref setBumpTextureScale);
				combinedTests = combinedTests && resolveFunctionPointer("setOpacityTextureScale", ref setOpacityTextureScale);

				// The commands call setMeterScale before openFile or connect, so the scale is in
				// place before the document is written.
				combinedTests = combinedTests && resolveFunctionPointer("setMeterScale", ref setMeterScale);

				combinedTests = combinedTests && resolveFunctionPointer("beginCamera", ref beginCamera);
				combinedTests = combinedTests && resolveFunctionPointer("setLocation", ref setLocation);
				combinedTests = combinedTests && resolveFunctionPointer("setDirection", ref setDirection);
				combinedTests = combinedTests && resolveFunctionPointer("setUp", ref setUp);
				combinedTests = combinedTests && resolveFunctionPointer("setFov", ref setFov);
				combinedTests = combinedTests && resolveFunctionPointer("setProjection", ref setProjection);
				combinedTests = combinedTests && resolveFunctionPointer("endCamera", ref endCamera);


				return combinedTests;
			}
		}
	}

}
