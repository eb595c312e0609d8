using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace SshClient
{
  /// <summary>A growing byte buffer read back as text (proxy replies, received lines).</summary>
  internal sealed class LineBuffer
  {
    private byte[] data = new byte[256];
    private int length = 0;
    private Encoding encoding = Encoding.UTF8;

    public void H(byte[] bytes)
    {
      H(bytes, 0, bytes.Length);
    }

    public void H(byte[] bytes, int offset, int count)
    {
      if (length + count > data.Length)
      {
        byte[] grown = new byte[Math.Max(data.Length * 2, length + count)];
        Array.Copy(data, 0, grown, 0, length);
        data = grown;
      }
      Array.Copy(bytes, offset, data, length, count);
      length += count;
    }

    /// <summary>Length in bytes.</summary>
    public int J()
    {
      return length;
    }

    /// <summary>The byte at index.</summary>
    public byte T(int index)
    {
      return data[index];
    }

    public byte[] U(int offset, int count)
    {
      byte[] result = new byte[count];
      Array.Copy(data, offset, result, 0, count);
      return result;
    }

    /// <summary>The content as text.</summary>
    public string E()
    {
      return encoding.GetString(data, 0, length);
    }

    /// <summary>Empties the buffer.</summary>
    public void b()
    {
      length = 0;
    }

    public void b(Encoding value)
    {
      encoding = value;
    }
  }

  /// <summary>HTTP Digest authentication (RFC 2617, MD5) for a proxy.</summary>
  internal sealed class DigestAuth
  {
    private string realm = "";
    private string nonce = "";
    private string opaque = "";
    private string qop = "";
    private string user = "";
    private string password = "";
    private string header = "";
    private int count = 0;

    /// <summary>Reads the challenge of a Proxy-Authenticate: Digest header.</summary>
    public void S(string challenge)
    {
      string text = challenge.Trim();
      if (text.StartsWith("digest", StringComparison.OrdinalIgnoreCase))
      {
        text = text.Substring(6);
      }
      foreach (string part in SplitParams(text))
      {
        int equals = part.IndexOf('=');
        if (equals < 0) continue;
        string name = part.Substring(0, equals).Trim().ToLowerInvariant();
        string value = part.Substring(equals + 1).Trim().Trim('"');
        if (name == "realm") realm = value;
        else if (name == "nonce") nonce = value;
        else if (name == "opaque") opaque = value;
        else if (name == "qop") qop = value.Split(',')[0].Trim();
      }
    }

    public void S(string user, string password)
    {
      this.user = user ?? "";
      this.password = password ?? "";
    }

    /// <summary>Computes the Proxy-Authorization value for a request.</summary>
    public void b(string method, string uri, byte[] body)
    {
      string ha1 = Md5Hex(user + ":" + realm + ":" + password);
      string ha2 = Md5Hex(method + ":" + uri);
      string response;
      string extra = "";
      if (qop.Length > 0)
      {
        count++;
        string nc = count.ToString("x8");
        string cnonce = Guid.NewGuid().ToString("N").Substring(0, 16);
        response = Md5Hex(ha1 + ":" + nonce + ":" + nc + ":" + cnonce + ":" + qop + ":" + ha2);
        extra = ", qop=" + qop + ", nc=" + nc + ", cnonce=\"" + cnonce + "\"";
      }
      else
      {
        response = Md5Hex(ha1 + ":" + nonce + ":" + ha2);
      }
      header = "Digest username=\"" + user + "\", realm=\"" + realm + "\", nonce=\"" + nonce + "\", uri=\"" + uri + "\", response=\"" + response + "\"" + (opaque.Length > 0 ? ", opaque=\"" + opaque + "\"" : "") + extra;
    }

    /// <summary>The value computed last.</summary>
    public string b()
    {
      return header;
    }

    private static List<string> SplitParams(string text)
    {
      List<string> parts = new List<string>();
      StringBuilder current = new StringBuilder();
      bool quoted = false;
      foreach (char ch in text)
      {
        if (ch == '"') quoted = !quoted;
        if (ch == ',' && !quoted)
        {
          parts.Add(current.ToString());
          current.Length = 0;
        }
        else
        {
          current.Append(ch);
        }
      }
      parts.Add(current.ToString());
      return parts;
    }

    private static string Md5Hex(string text)
    {
      using (MD5 md5 = MD5.Create())
      {
        byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
        StringBuilder hex = new StringBuilder();
        foreach (byte value in hash) hex.Append(value.ToString("x2"));
        return hex.ToString();
      }
    }
  }

  /// <summary>
  /// NTLM / Negotiate tokens for a proxy. They come from the Windows security provider, which
  /// this build does not use, so making a token fails with a clear error.
  /// </summary>
  internal sealed class Handshaker
  {
    private bool ntlmV2 = true;

    public Handshaker(bool server, bool useSystemSspi, bool extendedProtection)
    {
    }

    /// <summary>UseNTLMV2.</summary>
    public void c(bool value)
    {
      ntlmV2 = value;
    }

    /// <summary>KerberosSPN.</summary>
    public void g(string spn)
    {
    }

    /// <summary>NoLMResponseNTLMv1.</summary>
    public void y(bool value)
    {
    }

    public byte[] b(string scheme, string user, string password, string domain, string workstation, byte[] challenge, object context)
    {
      throw new SshException(702, "NTLM and Negotiate proxy authentication are not available on this platform.");
    }

    /// <summary>CurrentNTLMUser.</summary>
    public string H()
    {
      return "";
    }

    /// <summary>NegotiateLog.</summary>
    public string b()
    {
      return "";
    }
  }

  /// <summary>Certificate checks of the TLS settings (SSLExcludedCACerts, CheckCRL, CheckOCSP...).</summary>
  internal sealed class CertCheckOptions
  {
    public string cnb = "";
    public int g = 0;
    public int t = 0;
    public bool o = true;
    public bool r = false;
  }

  /// <summary>
  /// Events raised on another thread while the connection belongs to a thread R: they wait
  /// here until R runs them (o()).
  /// </summary>
  internal sealed class EventQueue
  {
    private readonly HttpProxyConnection owner;
    private readonly Queue<Action> items = new Queue<Action>();

    public EventQueue(HttpProxyConnection owner)
    {
      this.owner = owner;
    }

    private void Add(Action action)
    {
      lock (items)
      {
        items.Enqueue(action);
      }
      BufferPool.d(owner.age);
    }

    public void H(string message)
    {
      Add(() => owner.DispatchMessage(message));
    }

    public void y(byte[] certificate, string subject, string issuer, string status, bool[] accept)
    {
      Add(() => owner.ValidateCertificate(certificate, subject, issuer, status, accept));
    }

    public void U(SshException error)
    {
      Add(() => owner.OnHandshakeComplete(error));
    }

    public void b(SshException error, object context)
    {
      Add(() => owner.SendReply(context as string, error));
    }

    public void b(string text, SshException error)
    {
      Add(() => owner.SendReply(text, error));
    }

    /// <summary>Whether every queued event has run.</summary>
    public bool r()
    {
      lock (items)
      {
        return items.Count == 0;
      }
    }

    /// <summary>Runs the queued events; called on R.</summary>
    public async Task o()
    {
      while (true)
      {
        Action next;
        lock (items)
        {
          if (items.Count == 0) return;
          next = items.Dequeue();
        }
        next();
        BufferPool.d(owner.age);
      }
    }
  }
}
