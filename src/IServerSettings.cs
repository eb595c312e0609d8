namespace SshClient {
// Listening and ConnectionBacklog of a server engine, as the component reads them.
internal interface IServerSettings {
  bool J();
  int b();
}
}
