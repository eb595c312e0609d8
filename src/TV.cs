namespace SshClient {
// The StripANSI filter of the Sshplex shell channel: W(data) gives the data without its ANSI escape
// sequences (ESC [ ... final byte, ESC ] ... BEL or ESC \, and the two-byte ESC x forms). A sequence
// split between two reads is followed into the next one.
internal sealed class TV {
  // 0 text, 1 after ESC, 2 in a control sequence (CSI), 3 in an operating system command (OSC),
  // 4 after ESC inside an OSC.
  private int state = 0;

  public byte[] W(byte[] data) {
    ByteWriter output = new ByteWriter();
    for (int i = 0; i < data.Length; i++) {
      byte b = data[i];
      switch (state) {
      case 0:
        if (b == 27) state = 1; else output.d(b);
        break;
      case 1:
        state = b == '[' ? 2 : b == ']' ? 3 : 0;
        break;
      case 2:
        if (b >= 0x40 && b <= 0x7E) state = 0;
        break;
      case 3:
        if (b == 7) state = 0; else if (b == 27) state = 4;
        break;
      case 4:
        state = b == '\\' ? 0 : 3;
        break;
      }
    }
    return output.c();
  }
}
}
