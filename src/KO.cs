using System;

namespace SshClient {
// Base of the clonable engine records (SettingEntry, the Sshplex pending-operation entry).
internal abstract class KO : ICloneable {
  public abstract object Clone();
}
}
