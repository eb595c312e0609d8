using System;

namespace nsoftware.RaldaRix {
  // The event arguments of the Sshreversetunnel component. The Fire methods fill the internal fields
  // before the handlers run; the writable properties are the ones the Fire methods copy back to the
  // engine. Byte fields carry the B suffix the Fire methods use.

  /// <summary>Provides detailed information for the Sshreversetunnel.OnConnected event.</summary>
  public class SshreversetunnelConnectedEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal int _StatusCode;
    public int StatusCode { get { return _StatusCode; } }
    internal string _Description;
    public string Description { get { return _Description; } }
  }

  /// <summary>Provides detailed information for the Sshreversetunnel.OnConnectionStatus event.</summary>
  public class SshreversetunnelConnectionStatusEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal string _ConnectionEvent;
    public string ConnectionEvent { get { return _ConnectionEvent; } }
    internal int _StatusCode;
    public int StatusCode { get { return _StatusCode; } }
    internal string _Description;
    public string Description { get { return _Description; } }
  }

  /// <summary>Provides detailed information for the Sshreversetunnel.OnDisconnected event.</summary>
  public class SshreversetunnelDisconnectedEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal int _StatusCode;
    public int StatusCode { get { return _StatusCode; } }
    internal string _Description;
    public string Description { get { return _Description; } }
  }

  /// <summary>Provides detailed information for the Sshreversetunnel.OnError event.</summary>
  public class SshreversetunnelErrorEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal int _ErrorCode;
    public int ErrorCode { get { return _ErrorCode; } }
    internal string _Description;
    public string Description { get { return _Description; } }
  }

  /// <summary>Provides detailed information for the Sshreversetunnel.OnLog event.</summary>
  public class SshreversetunnelLogEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal int _LogLevel;
    public int LogLevel { get { return _LogLevel; } }
    internal string _Message;
    public string Message { get { return _Message; } }
    internal string _LogType;
    public string LogType { get { return _LogType; } }
  }

  /// <summary>Provides detailed information for the Sshreversetunnel.OnReconnectAttempt event.</summary>
  public class SshreversetunnelReconnectAttemptEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal string _Host;
    public string Host { get { return _Host; } }
    internal int _Port;
    public int Port { get { return _Port; } }
    internal int _RetryCount;
    public int RetryCount { get { return _RetryCount; } }
    internal int _RetriesRemaining;
    public int RetriesRemaining { get { return _RetriesRemaining; } }
    internal int _MaxRetryCount;
    public int MaxRetryCount { get { return _MaxRetryCount; } }
    internal int _RetryInterval;
    public int RetryInterval { get { return _RetryInterval; } }
    internal int _RetryType;
    public int RetryType { get { return _RetryType; } }
    internal int _RemoteListeningPort;
    public int RemoteListeningPort { get { return _RemoteListeningPort; } }
    internal bool _Cancel;
    public bool Cancel { get { return _Cancel; } set { _Cancel = value; } }
  }

  /// <summary>Provides detailed information for the Sshreversetunnel.OnSSHChannelClosed event.</summary>
  public class SshreversetunnelSSHChannelClosedEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal string _ChannelId;
    public string ChannelId { get { return _ChannelId; } }
  }

  /// <summary>Provides detailed information for the Sshreversetunnel.OnSSHChannelData event.</summary>
  public class SshreversetunnelSSHChannelDataEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal string _ChannelId;
    public string ChannelId { get { return _ChannelId; } }
    internal byte[] _ChannelDataB;
    public byte[] ChannelData { get { return _ChannelDataB; } }
  }

  /// <summary>Provides detailed information for the Sshreversetunnel.OnSSHChannelEOF event.</summary>
  public class SshreversetunnelSSHChannelEOFEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal string _ChannelId;
    public string ChannelId { get { return _ChannelId; } }
  }

  /// <summary>Provides detailed information for the Sshreversetunnel.OnSSHChannelOpened event.</summary>
  public class SshreversetunnelSSHChannelOpenedEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal string _ChannelId;
    public string ChannelId { get { return _ChannelId; } }
  }

  /// <summary>Provides detailed information for the Sshreversetunnel.OnSSHChannelOpenRequest event.</summary>
  public class SshreversetunnelSSHChannelOpenRequestEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal string _ChannelId;
    public string ChannelId { get { return _ChannelId; } }
    internal string _Service;
    public string Service { get { return _Service; } }
    internal string _ConnectedAddress;
    public string ConnectedAddress { get { return _ConnectedAddress; } }
    internal int _ConnectedPort;
    public int ConnectedPort { get { return _ConnectedPort; } }
    internal string _OriginAddress;
    public string OriginAddress { get { return _OriginAddress; } }
    internal int _OriginPort;
    public int OriginPort { get { return _OriginPort; } }
    internal bool _Accept;
    public bool Accept { get { return _Accept; } set { _Accept = value; } }
  }

  /// <summary>Provides detailed information for the Sshreversetunnel.OnSSHChannelReadyToSend event.</summary>
  public class SshreversetunnelSSHChannelReadyToSendEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal string _ChannelId;
    public string ChannelId { get { return _ChannelId; } }
  }

  /// <summary>Provides detailed information for the Sshreversetunnel.OnSSHChannelRequest event.</summary>
  public class SshreversetunnelSSHChannelRequestEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal string _ChannelId;
    public string ChannelId { get { return _ChannelId; } }
    internal string _RequestType;
    public string RequestType { get { return _RequestType; } }
    internal byte[] _PacketB;
    public byte[] Packet { get { return _PacketB; } }
    internal bool _Success;
    public bool Success { get { return _Success; } set { _Success = value; } }
  }

  /// <summary>Provides detailed information for the Sshreversetunnel.OnSSHChannelRequested event.</summary>
  public class SshreversetunnelSSHChannelRequestedEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal string _ChannelId;
    public string ChannelId { get { return _ChannelId; } }
    internal string _RequestType;
    public string RequestType { get { return _RequestType; } }
    internal byte[] _PacketB;
    public byte[] Packet { get { return _PacketB; } }
  }

  /// <summary>Provides detailed information for the Sshreversetunnel.OnSSHCustomAuth event.</summary>
  public class SshreversetunnelSSHCustomAuthEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal string _Packet;
    public string Packet { get { return _Packet; } set { _Packet = value; } }
  }

  /// <summary>Provides detailed information for the Sshreversetunnel.OnSSHKeyboardInteractive event.</summary>
  public class SshreversetunnelSSHKeyboardInteractiveEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal string _Name;
    public string Name { get { return _Name; } }
    internal string _Instructions;
    public string Instructions { get { return _Instructions; } }
    internal string _Prompt;
    public string Prompt { get { return _Prompt; } }
    internal string _Response;
    public string Response { get { return _Response; } set { _Response = value; } }
    internal bool _EchoResponse;
    public bool EchoResponse { get { return _EchoResponse; } }
  }

  /// <summary>Provides detailed information for the Sshreversetunnel.OnSSHServerAuthentication event.</summary>
  public class SshreversetunnelSSHServerAuthenticationEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal byte[] _HostKeyB;
    public byte[] HostKey { get { return _HostKeyB; } }
    internal string _Fingerprint;
    public string Fingerprint { get { return _Fingerprint; } }
    internal string _KeyAlgorithm;
    public string KeyAlgorithm { get { return _KeyAlgorithm; } }
    internal string _CertSubject;
    public string CertSubject { get { return _CertSubject; } }
    internal string _CertIssuer;
    public string CertIssuer { get { return _CertIssuer; } }
    internal string _Status;
    public string Status { get { return _Status; } }
    internal bool _Accept;
    public bool Accept { get { return _Accept; } set { _Accept = value; } }
  }

  /// <summary>Provides detailed information for the Sshreversetunnel.OnSSHStatus event.</summary>
  public class SshreversetunnelSSHStatusEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal string _Message;
    public string Message { get { return _Message; } }
  }
}
