namespace SshClient {
// What Sshclient and Sshreversetunnel implement: the connection and channel events of the engine.
internal interface ISshControl : ConnectionEventSink {
}
}
