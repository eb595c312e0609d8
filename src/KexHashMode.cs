namespace SshClient {
// How NativeKexHash inserts the shared secret.
internal enum KexHashMode {
  Default
}
}
