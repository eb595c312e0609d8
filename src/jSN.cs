namespace SshClient {
// The same request under the names the sync Sshplex engine (ExecutionContext.XO) calls. It stays a
// type of its own only because there m() is the value text, while on AuthRequest m() is the bool.
internal sealed class jSN : AuthRequest {
  public jSN(string configurationString) : base(configurationString) {
  }

  public bool E(string settingName) { return IsName(settingName); }
  public bool c() { return IsGet(); }
  public new string m() { return GetValue(); }
  public string J() { return GetValue(); }
  public bool b() { return GetBool(); }
  public int x() { return GetInt(); }
  public long k() { return GetLong(); }
}
}
