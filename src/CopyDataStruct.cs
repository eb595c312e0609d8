using System;
using System.Runtime.InteropServices;

namespace SshClient
{
	/// <summary>COPYDATASTRUCT of the WM_COPYDATA message (Windows only).</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct CopyDataStruct
	{
		public IntPtr dwData;

		public int cbData;

		public IntPtr lpData;
	}
}
