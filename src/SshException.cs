using System;

namespace SshClient {
// An error of the SSH engines, with its error code.
internal class SshException : Exception {
  private readonly int code;

  public SshException(int code, string message) : base(message) {
    this.code = code;
  }

  // The error code.
  public int d() {
    return code;
  }
}
}
