namespace SshClient {
// The engine's timeout in seconds, as the components read it.
internal interface ITimeoutSettings {
  int L();
  int GetTimeout();
}
}
