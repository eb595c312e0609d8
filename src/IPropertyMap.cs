using System.Collections;

namespace SshClient
{
  /// <summary>A socket layer that reports its negotiated TLS properties.</summary>
  internal interface IPropertyMap
  {
    Hashtable r();
  }
}
