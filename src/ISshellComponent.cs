namespace SshClient {
// What Sshell implements: the events of its engine (SshEngine2, a ChannelBase).
internal interface ISshellComponent : ChannelEventSink {
}
}
