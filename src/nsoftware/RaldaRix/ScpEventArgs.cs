using System;

namespace nsoftware.RaldaRix {
  // The event arguments of the Scp component. The Fire methods fill the internal fields before the
  // handlers run; the writable properties are the ones the Fire methods copy back to the engine.

  /// <summary>Provides detailed information for the Scp.OnConnected event.</summary>
  public class ScpConnectedEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal int _StatusCode;
    public int StatusCode { get { return _StatusCode; } }
    internal string _Description;
    public string Description { get { return _Description; } }
  }

  /// <summary>Provides detailed information for the Scp.OnConnectionStatus event.</summary>
  public class ScpConnectionStatusEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal string _ConnectionEvent;
    public string ConnectionEvent { get { return _ConnectionEvent; } }
    internal int _StatusCode;
    public int StatusCode { get { return _StatusCode; } }
    internal string _Description;
    public string Description { get { return _Description; } }
  }

  /// <summary>Provides detailed information for the Scp.OnDisconnected event.</summary>
  public class ScpDisconnectedEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal int _StatusCode;
    public int StatusCode { get { return _StatusCode; } }
    internal string _Description;
    public string Description { get { return _Description; } }
  }

  /// <summary>Provides detailed information for the Scp.OnEndTransfer event.</summary>
  public class ScpEndTransferEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal int _Direction;
    public int Direction { get { return _Direction; } }
    internal string _LocalFile;
    public string LocalFile { get { return _LocalFile; } }
    internal string _RemoteFile;
    public string RemoteFile { get { return _RemoteFile; } }
    internal string _RemotePath;
    public string RemotePath { get { return _RemotePath; } }
  }

  /// <summary>Provides detailed information for the Scp.OnError event.</summary>
  public class ScpErrorEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal int _ErrorCode;
    public int ErrorCode { get { return _ErrorCode; } }
    internal string _Description;
    public string Description { get { return _Description; } }
    internal string _LocalFile;
    public string LocalFile { get { return _LocalFile; } }
    internal string _RemoteFile;
    public string RemoteFile { get { return _RemoteFile; } }
    internal string _RemotePath;
    public string RemotePath { get { return _RemotePath; } }
  }

  /// <summary>Provides detailed information for the Scp.OnLog event.</summary>
  public class ScpLogEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal int _LogLevel;
    public int LogLevel { get { return _LogLevel; } }
    internal string _Message;
    public string Message { get { return _Message; } }
    internal string _LogType;
    public string LogType { get { return _LogType; } }
  }

  /// <summary>Provides detailed information for the Scp.OnSSHCustomAuth event.</summary>
  public class ScpSSHCustomAuthEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal string _Packet;
    public string Packet { get { return _Packet; } set { _Packet = value; } }
  }

  /// <summary>Provides detailed information for the Scp.OnSSHKeyboardInteractive event.</summary>
  public class ScpSSHKeyboardInteractiveEventArgs : EventArgs {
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

  /// <summary>Provides detailed information for the Scp.OnSSHServerAuthentication event.</summary>
  public class ScpSSHServerAuthenticationEventArgs : EventArgs {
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

  /// <summary>Provides detailed information for the Scp.OnSSHStatus event.</summary>
  public class ScpSSHStatusEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal string _Message;
    public string Message { get { return _Message; } }
  }

  /// <summary>Provides detailed information for the Scp.OnStartTransfer event.</summary>
  public class ScpStartTransferEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal int _Direction;
    public int Direction { get { return _Direction; } }
    internal string _LocalFile;
    public string LocalFile { get { return _LocalFile; } }
    internal string _RemoteFile;
    public string RemoteFile { get { return _RemoteFile; } }
    internal string _RemotePath;
    public string RemotePath { get { return _RemotePath; } }
    internal string _FilePermissions;
    public string FilePermissions { get { return _FilePermissions; } set { _FilePermissions = value; } }
  }

  /// <summary>Provides detailed information for the Scp.OnTransfer event.</summary>
  public class ScpTransferEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal int _Direction;
    public int Direction { get { return _Direction; } }
    internal string _LocalFile;
    public string LocalFile { get { return _LocalFile; } }
    internal string _RemoteFile;
    public string RemoteFile { get { return _RemoteFile; } }
    internal string _RemotePath;
    public string RemotePath { get { return _RemotePath; } }
    internal long _BytesTransferred;
    public long BytesTransferred { get { return _BytesTransferred; } }
    internal int _PercentDone;
    public int PercentDone { get { return _PercentDone; } }
    internal byte[] _TextB;
    public byte[] Text { get { return _TextB; } }
  }
}
