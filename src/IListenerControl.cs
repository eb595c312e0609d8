namespace SshClient {
// The listener of a server engine as the component calls it through this type: StartListening,
// StopListening, and DefaultSingleLineMode and DefaultTimeout of accepted connections.
internal interface IListenerControl {
  void b();
  void g();
  bool c();
  void H(bool singleLineMode);
  int H();
}
}
