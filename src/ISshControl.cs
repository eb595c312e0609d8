namespace SshClient {
// What Sshclient implements: the connection and channel events of the engine.
internal interface ISshControl : ConnectionEventSink {
}
}
