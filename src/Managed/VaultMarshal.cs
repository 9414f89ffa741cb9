using System;
using System.Reflection;
using System.Runtime.InteropServices;
using vshadow2;

namespace WelnoVik
{
	/// <summary>
	/// Gives the module instance handle of this assembly to unmanaged code.
	/// </summary>
	public class VaultMarshal
	{
		private static unsafe HINSTANCE__*	mhInstance = null;

		/// <summary>
		/// Worked out once and cached. It takes the handle of the first module that GetModules
		/// returns for this assembly.
		/// </summary>
		public static unsafe HINSTANCE__* GetHINSTANCE()
		{
			Module[] modules = null;
			Module module = null;

			if (mhInstance == null)
			{
				modules = Assembly.GetExecutingAssembly().GetModules(false);
				module = modules[0];
				IntPtr hInstance = Marshal.GetHINSTANCE(module);
				mhInstance = (HINSTANCE__*)hInstance.ToPointer();
			}

			return mhInstance;
		}

		public VaultMarshal()
		{
		}
	}
}
