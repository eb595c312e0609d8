using System;
using System.Text;

namespace SshClient {
// Collects text for a log line or dump.
internal class HexWriter {
  private StringBuilder text = new StringBuilder();

  // Appends the text.
  public void De(string value) {
    this.text.Append(value);
  }

  // The text collected so far.
  public string J() {
    return this.text.ToString();
  }
}
}
