/*
 * Declares a sealed exception type that adds nothing to EngineException.
 */
namespace SshClient
{
  #pragma warning disable 1591

  internal sealed class NamedRecord : EngineException
  {
    /// <summary>
    /// Passes the code and message unchanged to the base constructor.
    /// </summary>
    public NamedRecord(int code, string message)
      : base(code, message)
    {
    }
  }
}
