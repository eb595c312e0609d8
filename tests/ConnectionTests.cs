using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SshClient;
using Xunit;

namespace RaldaRix.Tests {
// The connection layer all components share (SshSession2, HttpProxyConnection, TcpClientSocket),
// driven through the Sshclient component's engine as SshclientTests drives it.
public class ConnectionTests {
  [Fact]
  public void RefusedHostKeyFailsTheLogonWith1030() {
    IAuthSettings obj = SshclientTests.Engine(new SshclientTests.Sink { AcceptHostKey = false });
    obj.x(TestServer.User);
    obj.y(TestServer.Password);
    EngineException error = Assert.ThrowsAny<EngineException>(() => obj.n(TestServer.Host, TestServer.Port));
    Assert.Equal(1030, error.i());
  }
}
}
