namespace SshClient {
// The Sshell component's engine: ShellChannel2 under the names Sshell calls. Each operation runs
// to its end before the call returns.
internal sealed class SshEngine2 : ShellChannel2 {
  public SshEngine2(object component, object syncObj) : base(component, syncObj) {
  }

  // Settings
  public new string d() { return eqh; }
  public void L(string command) { g(command); }
  public string q() { return errorMessage; }
  public new CertificateData H() { return GetHostKey(); }

  // Stdin: sent at once on the open channel, else kept as the next command's standard input.
  public void q(byte[] stdin) {
    if (base.E != null && !base.E.Lq()) E(stdin);
    else eqi = stdin == null ? "" : ArrayHelper.Wp(stdin, GetCharset());
  }

  // Control
  public void pj(string command) { Run(ExecuteCommandAsync(command)); }
  public new void g(string command) { Run(SendCommandAsync(command)); }
  public void up(byte[] text) { E(text); }
  public void E(byte[] data) { Run(Rz(data)); }
  public void U(string text) { E(ArrayHelper.ToBytes(text, GetCharset())); }
  public void XQ() { Run(ReenterAsync()); }
  public override void Xz() { base.Xz(); uR(0); }
}
}
