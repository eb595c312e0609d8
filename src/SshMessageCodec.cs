/*
 * Reads and writes typed fields of SSH messages. It works by name for SSH_MSG_CHANNEL_REQUEST
 * (type 98) or from an explicit "%" type list. The static table maps "requesttype:fieldname" to a
 * type list covering every field from the start of that request's data up to and including the
 * wanted field. ReadField reads the message header and then reads each listed type in order,
 * keeping only the last value. WriteField appends one typed value to a message, and
 * CreateByteMessage starts a new packet with a type byte.
 */
using System;
using System.Collections;
using System.Globalization;

namespace SshClient {
  internal sealed class SshMessageCodec
    : ProtocolConstants {

    /// <summary>
    /// Keys are lower-case. ReadField lowers its lookup key with the invariant culture, so field
    /// names match regardless of case.
    /// </summary>
    private static Hashtable fieldFormats;

    static SshMessageCodec() {
      SshMessageCodec.fieldFormats = new Hashtable();
      BufferPool.j(SshMessageCodec.fieldFormats, "pty-req:terminaltype", "%s");
      BufferPool.j(SshMessageCodec.fieldFormats, "pty-req:terminalwidthcharacters", "%s,i");
      // For example, "%s,i,i" reads the terminal type, then the width, then the height, and
      // returns the height as decimal text.
      BufferPool.j(SshMessageCodec.fieldFormats, "pty-req:terminalheightrows", "%s,i,i");
      BufferPool.j(SshMessageCodec.fieldFormats, "pty-req:terminalwidthpixels", "%s,i,i,i");
      BufferPool.j(SshMessageCodec.fieldFormats, "pty-req:terminalheightpixels", "%s,i,i,i,i");
      BufferPool.j(SshMessageCodec.fieldFormats, "pty-req:terminalmodes", "%s,i,i,i,i,s");
      BufferPool.j(SshMessageCodec.fieldFormats, "x11-req:singleconnection", "%f");
      BufferPool.j(SshMessageCodec.fieldFormats, "x11-req:x11authprotocol", "%f,s");
      BufferPool.j(SshMessageCodec.fieldFormats, "x11-req:x11authcookie", "%f,s,s");
      BufferPool.j(SshMessageCodec.fieldFormats, "x11-req:x11screennumber", "%f,s,s,i");
      BufferPool.j(SshMessageCodec.fieldFormats, "env:variablename", "%s");
      BufferPool.j(SshMessageCodec.fieldFormats, "env:variablevalue", "%s,s");
      BufferPool.j(SshMessageCodec.fieldFormats, "exec:command", "%s");
      BufferPool.j(SshMessageCodec.fieldFormats, "exit-status:status", "%i");
      BufferPool.j(SshMessageCodec.fieldFormats, "exit-signal:signalname", "%s");
      BufferPool.j(SshMessageCodec.fieldFormats, "exit-signal:coredumped", "%s,f");
      BufferPool.j(SshMessageCodec.fieldFormats, "exit-signal:errormessage", "%s,f,s");
      BufferPool.j(SshMessageCodec.fieldFormats, "exit-signal:language", "%s,f,s,s");
      BufferPool.j(SshMessageCodec.fieldFormats, "subsystem:subsystem", "%s");
      BufferPool.j(SshMessageCodec.fieldFormats, "xon-xoff:clientcando", "%f");
      BufferPool.j(SshMessageCodec.fieldFormats, "signal:signalname", "%s");
    }

    /// <summary>
    /// Returns the value as bytes: raw bytes for s and m types, and the decimal or "True"/"False"
    /// text for the others.
    /// </summary>
    public static byte[] ReadField(byte[] message, string field) {
      SftpPacket packet = new SftpPacket(message);
      string format = field;
      byte messageType = packet.E();
      // "sshCommand" returns the type byte before anything else is read.
      if (ArrayHelper.WQ(field, "sshCommand")) {
        return new byte[] { messageType };
      }
      // Header fields are read in wire order: channel id, request type, then want-reply. A request
      // for any of them returns as soon as it has been read.
      if (messageType == 98) {
        int channelId = packet.pS();
        if (ArrayHelper.WQ(field, "channelId")) {
          return ArrayHelper.jw(channelId.ToString() ?? "");
        }
        string requestType = packet.pr();
        if (ArrayHelper.WQ(field, "requestType")) {
          return ArrayHelper.jw(requestType);
        }
        bool wantsReply = packet.T();
        if (ArrayHelper.WQ(field, "wantsReply")) {
          return ArrayHelper.jw(wantsReply.ToString() ?? "");
        }
        // A field that starts with "%" is used as a type list as it stands. For other message
        // types, field is always treated as the type list.
        if (!field.StartsWith("%", StringComparison.Ordinal)) {
          // An unknown combination of request and field throws SshException 1500.
          string key = (requestType + ":" + field).ToLower(CultureInfo.InvariantCulture);
          if (!SshMessageCodec.fieldFormats.ContainsKey(key)) {
            throw new SshException(1500, "Cannot read parameter: field name unknown.");
          }
          format = (string) BufferPool.w(SshMessageCodec.fieldFormats, key);
        }
      }
      // With no types listed, ProtocolConstants.i is returned.
      format = ArrayHelper.WU(format, 1);
      string[] types = ArrayHelper.U(format, ",", true);
      byte[] value = ProtocolConstants.i;
      for (int i = 0; i < types.Length; i++) {
        string type = types[i];
        // Every listed type is read in turn, including earlier ones, so the packet position
        // reaches the wanted field. Any unknown type throws.
        if (ArrayHelper.WQ(type, "s") || ArrayHelper.WQ(type, "m")) {
          value = packet.pH();
        } else if (ArrayHelper.WQ(type, "i")) {
          value = ArrayHelper.jw(packet.pS().ToString() ?? "");
        } else if (ArrayHelper.WQ(type, "l")) {
          value = ArrayHelper.jw(packet.pp().ToString() ?? "");
        } else if (ArrayHelper.WQ(type, "b")) {
          value = ArrayHelper.jw(packet.E().ToString() ?? "");
        } else if (ArrayHelper.WQ(type, "f")) {
          value = ArrayHelper.jw((packet.T() ? true : false).ToString());
        } else {
          throw new SshException(1500, "Cannot read parameter: field type unknown.");
        }
      }
      return value;
    }

    public static string ReadFieldString(byte[] message, string field) {
      return ArrayHelper.jC(SshMessageCodec.ReadField(message, field));
    }

    /// <summary>
    /// A null message starts an empty packet. Otherwise the new field is written after the given
    /// bytes.
    /// </summary>
    public static byte[] WriteField(byte[] message, string type, string value) {
      SftpPacket packet = new SftpPacket();
      if (message != null) {
        packet.H(message);
      }
      int offset = 0;
      int radix = 10;
      // A "0x" prefix sets offset 2 and radix 16 for the m, l, i and b types. The s, sb and f
      // types use the value as given.
      if (value.StartsWith("0x", StringComparison.Ordinal)) {
        offset = 2;
        radix = 16;
      }
      if (ArrayHelper.WQ(type, "s")) {
        packet.rA(value);
      } else if (ArrayHelper.WQ(type, "sb")) {
        packet.rU(ArrayHelper.d(8, ArrayHelper.jw(value)));
      } else if (ArrayHelper.WQ(type, "m")) {
        packet.rU(new PublicKeyBlob(ArrayHelper.WU(value, offset), radix).b());
      } else if (ArrayHelper.WQ(type, "l")) {
        packet.rb(ArrayHelper.Wx(ArrayHelper.WU(value, offset), radix));
      } else if (ArrayHelper.WQ(type, "i")) {
        // The parsed long is cast to int, and for b to byte. In the default unchecked context,
        // higher bits are dropped.
        packet.rp((int) ArrayHelper.Wx(ArrayHelper.WU(value, offset), radix));
      } else if (ArrayHelper.WQ(type, "b")) {
        packet.rq((byte) ArrayHelper.Wx(ArrayHelper.WU(value, offset), radix));
      } else if (ArrayHelper.WQ(type, "f")) {
        // bool.Parse accepts "True" or "False" in any case and throws FormatException for other
        // text.
        packet.ro(bool.Parse(value));
      } else {
        throw new SshException(1500, "Cannot write parameter: field type unknown.");
      }
      return packet.F();
    }

    /// <summary>
    /// Uses the same d(8, …)/x(8, …) pairing as the "sb" type in WriteField.
    /// </summary>
    public static string DecodeString(byte[] data) {
      return ArrayHelper.jI(ArrayHelper.x(8, data));
    }

    public static byte[] EncodeString(string text) {
      return ArrayHelper.d(8, ArrayHelper.jb(text));
    }

    /// <summary>
    /// Two zero fields are written before the type byte. The packet is returned so callers can
    /// append its fields.
    /// </summary>
    public static SftpPacket CreateByteMessage(byte messageType) {
      SftpPacket packet = new SftpPacket();
      packet.rp(0);
      packet.rr(0);
      packet.rq(messageType);
      return packet;
    }
  }
}
