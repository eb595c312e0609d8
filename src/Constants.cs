namespace SshClient
{
  internal static class Constants
  {
    /// <summary>A trusted-certificate value that accepts any certificate: "*".</summary>
    public static readonly byte[] i = new byte[] { 42 };
  }
}
