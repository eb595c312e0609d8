using System;
using System.Globalization;
using System.Text;

namespace SshClient {
// A text builder for log lines: chars, strings, printf-style formats and hex dumps.
internal class LogWriter {
  private StringBuilder text = new StringBuilder();

  // Appends one char.
  public void U(char value) {
    this.text.Append(value);
  }

  // Appends the text.
  public void S(string value) {
    this.text.Append(value);
  }

  // Appends format with each %s or %d replaced by the next argument (%% gives %).
  public void i(string format, object[] args) {
    int next = 0;
    for (int index = 0; index < format.Length; index++) {
      char c = format[index];
      if (c == '%' && index + 1 < format.Length) {
        char kind = format[index + 1];
        if (kind == '%') {
          this.text.Append('%');
          index++;
          continue;
        }
        if ((kind == 's' || kind == 'd') && next < args.Length) {
          this.text.Append(Convert.ToString(args[next++], CultureInfo.InvariantCulture));
          index++;
          continue;
        }
      }
      this.text.Append(c);
    }
  }

  // Appends a hex dump of length bytes from offset: 16 bytes a line, each as two upper-case hex
  // digits and a space, lines ended by CR LF.
  public void y(byte[] data, int offset, int length) {
    int end = Math.Min(data.Length, offset + length);
    for (int index = offset; index < end; ) {
      for (int column = 0; column < 16 && index < end; column++, index++) {
        this.text.Append(data[index].ToString("X2")).Append(' ');
      }
      this.text.Append("\r\n");
    }
  }

  // Appends a hex dump of all the bytes.
  public void pH(byte[] data) {
    y(data, 0, data.Length);
  }

  // Removes white space at both ends.
  public void k() {
    string value = this.text.ToString().Trim();
    this.text.Length = 0;
    this.text.Append(value);
  }

  // Turns the text to lower case.
  public void J() {
    string value = this.text.ToString().ToLowerInvariant();
    this.text.Length = 0;
    this.text.Append(value);
  }

  // True when the text equals the value.
  public bool V(string value) {
    return this.text.ToString().Equals(value);
  }

  // Clears the text.
  public void P() {
    this.text.Length = 0;
  }

  // The text.
  public string T() {
    return this.text.ToString();
  }
}
}
