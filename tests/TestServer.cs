using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RaldaRix.Tests {
// The sshd that tests/run.sh starts, and a TCP echo server for the forwarding tests.
static class TestServer {
  public static string Host => Environment.GetEnvironmentVariable("RALDARIX_SSH_HOST") ?? "127.0.0.1";
  public static int Port => int.Parse(Environment.GetEnvironmentVariable("RALDARIX_SSH_PORT") ?? "22");
  public static string User => Environment.GetEnvironmentVariable("RALDARIX_SSH_USER") ?? "raldatest";
  public static string Password => Environment.GetEnvironmentVariable("RALDARIX_SSH_PASSWORD") ?? "";
  public static string KeyPath => Environment.GetEnvironmentVariable("RALDARIX_SSH_KEY") ?? "";
  public static string Ed25519KeyPath => Environment.GetEnvironmentVariable("RALDARIX_SSH_ED25519_KEY") ?? "";
}

// A TCP server on 127.0.0.1 at a free port, serving each connection on a thread of its own
// until disposed.
abstract class LoopbackServer : IDisposable {
  private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

  protected LoopbackServer() {
    listener.Start();
    new Thread(Accept) { IsBackground = true }.Start();
  }

  public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

  private void Accept() {
    try {
      while (true) {
        Socket client = listener.AcceptSocket();
        new Thread(() => Serve(client)) { IsBackground = true }.Start();
      }
    } catch (SocketException) {
    } catch (ObjectDisposedException) {
    } catch (InvalidOperationException) {
      // Disposed before this thread started to accept.
    }
  }

  protected abstract void Serve(Socket client);

  public void Dispose() {
    listener.Stop();
  }
}

// Echoes every byte back on each connection.
sealed class EchoServer : LoopbackServer {
  protected override void Serve(Socket client) {
    byte[] buffer = new byte[8192];
    try {
      int count;
      while ((count = client.Receive(buffer)) > 0) client.Send(buffer, 0, count, SocketFlags.None);
    } catch (SocketException) {
    } finally {
      client.Close();
    }
  }
}
}
