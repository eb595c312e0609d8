using System;
using System.Text;

namespace SshClient
{
  /// <summary>
  /// Proxy (firewall) settings of a connection: type 0 none, 1 HTTP tunnel (CONNECT), 2 SOCKS4,
  /// 3 SOCKS5, 4 HTTP tunnel with NTLM; host, port, user, password, and an explicit
  /// Proxy-Authorization value.
  /// </summary>
  internal sealed class FirewallHandle
  {
    private bool autoDetect = false;
    private int type = 0;
    private string host = "";
    private int port = 0;
    private string user = "";
    private string password = "";
    private string authorization = "";

    /// <summary>AutoDetect.</summary>
    public bool x()
    {
      return autoDetect;
    }

    public void J(bool value)
    {
      autoDetect = value;
    }

    /// <summary>FirewallType.</summary>
    public int E()
    {
      return type;
    }

    public void S(int value)
    {
      type = value;
    }

    /// <summary>Host.</summary>
    public string d()
    {
      return host;
    }

    public void g(string value)
    {
      host = value ?? "";
    }

    /// <summary>Port.</summary>
    public int V()
    {
      return port;
    }

    public void U(int value)
    {
      port = value;
    }

    /// <summary>User.</summary>
    public string U()
    {
      return user;
    }

    public void i(string value)
    {
      user = value ?? "";
    }

    /// <summary>Password.</summary>
    public string k()
    {
      return password;
    }

    public void c(string value)
    {
      password = value ?? "";
    }

    /// <summary>
    /// The Basic Proxy-Authorization value: the one set, else base64 of "user:password" when a
    /// user is set, else empty.
    /// </summary>
    public string L()
    {
      if (authorization.Length > 0)
      {
        return authorization;
      }
      if (user.Length == 0)
      {
        return "";
      }
      return Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
    }

    public void y(string value)
    {
      authorization = value ?? "";
    }

    /// <summary>Whether a proxy host is set.</summary>
    public bool LN()
    {
      return host.Length > 0;
    }

    /// <summary>The User-Agent sent to an HTTP proxy; none is set.</summary>
    public string F()
    {
      return "";
    }

    /// <summary>The proxy as "host:port".</summary>
    public string m()
    {
      return host + ":" + port.ToString();
    }

    /// <summary>Whether the proxy still holds work of its own; never.</summary>
    public bool q()
    {
      return false;
    }
  }
}
