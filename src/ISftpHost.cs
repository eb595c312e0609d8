namespace SshClient {
// The server session an SFTP server channel (SftpSession2) reports to: here only the packet log
// its client-side code calls; the request handlers come with the server side.
internal interface ISftpHost {
  void RB(SftpPacket packet, bool outgoing);
}
}
