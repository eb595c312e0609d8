using System;
using System.Runtime.InteropServices;

namespace SshClient
{
  /// <summary>
  /// Windows system calls. Only the version query used by the TLS checks is here; it is
  /// reached only on Windows (Defaults.P()).
  /// </summary>
  internal static class NativeCertApi
  {
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OsVersionInfoEx
    {
      public int dwOSVersionInfoSize;
      public int dwMajorVersion;
      public int dwMinorVersion;
      public int dwBuildNumber;
      public int dwPlatformId;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
      public string szCSDVersion;
      public ushort wServicePackMajor;
      public ushort wServicePackMinor;
      public ushort wSuiteMask;
      public byte wProductType;
      public byte wReserved;
    }

    [DllImport("ntdll.dll")]
    private static extern int RtlGetVersion(ref OsVersionInfoEx info);

    private static OsVersionInfoEx GetVersion()
    {
      if (!Defaults.P())
      {
        throw new SshException(702, "Functionality not available on " + ProtocolConstants.H() + ".");
      }
      OsVersionInfoEx info = new OsVersionInfoEx();
      info.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OsVersionInfoEx));
      RtlGetVersion(ref info);
      return info;
    }

    /// <summary>Whether Windows is a server edition.</summary>
    public static bool m()
    {
      return GetVersion().wProductType != 1;
    }

    /// <summary>The Windows version: major, minor, build.</summary>
    public static int[] y()
    {
      OsVersionInfoEx info = GetVersion();
      return new int[] { info.dwMajorVersion, info.dwMinorVersion, info.dwBuildNumber };
    }
  }
}
