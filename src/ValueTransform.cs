namespace SshClient {
// Turns a stored value into the one a collection wrapper hands out.
internal delegate object ValueTransform(object value);
}
