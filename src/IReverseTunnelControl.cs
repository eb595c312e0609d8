namespace SshClient {
// What Sshreversetunnel implements: the connection and channel events of its engine SshEngine3,
// with the open request of a forwarded channel in its decoded form, and the reconnect attempts.
internal interface IReverseTunnelControl : ConnectionEventSink {
  void FireSSHChannelOpenRequest(string channelId, string service, string connectedAddress, int connectedPort, string originAddress, int originPort, bool[] accept);

  void FireReconnectAttempt(string host, int port, int retryCount, int retriesRemaining, int maxRetryCount, int retryInterval, int retryType, int remoteListeningPort, bool[] cancel);
}
}
