/*
 * Hides platform-specific loading of a native library behind one interface, so callers can open a
 * library, look up exported functions by name and release it. The Windows class forwards each call
 * to kernel32. The Mac class goes through libdl and turns any dlerror report into an exception.
 */
using System;
using System.Runtime.InteropServices;

namespace KeyShot
{
	interface DllLoadUtils
	{
		IntPtr LoadLibrary(string fileName);
		void FreeLibrary(IntPtr handle);
		IntPtr GetProcAddress(IntPtr dllHandle, string name);
	}


	public class DllLoadUtilsWindows : DllLoadUtils
	{
		[DllImport("kernel32")]
		static extern IntPtr LoadLibrary(string fileName);

		[DllImport("kernel32.dll")]
		static extern int FreeLibrary(IntPtr handle);

		[DllImport("kernel32.dll")]
		static extern IntPtr GetProcAddress(IntPtr handle, String procedureName);

		void DllLoadUtils.FreeLibrary(IntPtr handle)
		{
			FreeLibrary(handle);
		}

		IntPtr DllLoadUtils.GetProcAddress(IntPtr dllHandle, string name)
		{
			return GetProcAddress(dllHandle, name);
		}

		IntPtr DllLoadUtils.LoadLibrary(string fileName)
		{
			return LoadLibrary(fileName);
		}
	}


	class DllLoadUtilsMac : DllLoadUtils
	{
		[DllImport("libdl.dylib")]
		private static extern IntPtr dlopen(String fileName, int flags);

		[DllImport("libdl.dylib")]
		private static extern IntPtr dlsym(IntPtr handle, String symbol);

		[DllImport("libdl.dylib")]
		private static extern int dlclose(IntPtr handle);

		[DllImport("libdl.dylib")]
		private static extern IntPtr dlerror();

		private const int RTLD_NOW = 2; // for dlopen's flags 

		public IntPtr LoadLibrary(string fileName)
		{
			// Calling dlerror first clears any stale error, so the check after dlopen sees only a
			// failure from this call; a failed open throws instead of returning zero.
			dlerror();
			IntPtr lib = dlopen(fileName, RTLD_NOW);
			IntPtr errPtr = dlerror();
			if (errPtr != IntPtr.Zero)
			{
				throw new Exception("dlsym: " + Marshal.PtrToStringAnsi(errPtr));
			}
			return lib;
		}

		public void FreeLibrary(IntPtr handle)
		{
			dlclose(handle);
		}

		public IntPtr GetProcAddress(IntPtr dllHandle, string name)
		{
			// This uses the same clear-then-check pattern, so a symbol that is not found throws
			// here rather than coming back as IntPtr.Zero.
			dlerror();
			IntPtr res = dlsym(dllHandle, name);
			IntPtr errPtr = dlerror();
			if (errPtr != IntPtr.Zero)
			{
				throw new Exception("dlsym: " + Marshal.PtrToStringAnsi(errPtr));
			}
			return res;
		}
	}
}
