namespace SshClient {
// The SFTP client session (TransferSession) as a type of its own; nothing is called through it.
internal interface ISftpSession {
}
}
