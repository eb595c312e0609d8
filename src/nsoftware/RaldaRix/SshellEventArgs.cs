using System;
using SshClient;

namespace nsoftware.RaldaRix {
  // The event arguments of the Sshell component. The Fire methods fill the internal fields before
  // the handlers run; the writable properties are the ones the Fire methods copy back to the engine.

  /// <summary>Provides detailed information for the Sshell.OnConnected event.</summary>
  public class SshellConnectedEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal int _StatusCode;
    public int StatusCode { get { return _StatusCode; } }
    internal string _Description;
    public string Description { get { return _Description; } }
  }

  /// <summary>Provides detailed information for the Sshell.OnConnectionStatus event.</summary>
  public class SshellConnectionStatusEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal string _ConnectionEvent;
    public string ConnectionEvent { get { return _ConnectionEvent; } }
    internal int _StatusCode;
    public int StatusCode { get { return _StatusCode; } }
    internal string _Description;
    public string Description { get { return _Description; } }
  }

  /// <summary>Provides detailed information for the Sshell.OnDisconnected event.</summary>
  public class SshellDisconnectedEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal int _StatusCode;
    public int StatusCode { get { return _StatusCode; } }
    internal string _Description;
    public string Description { get { return _Description; } }
  }

  /// <summary>Provides detailed information for the Sshell.OnError event.</summary>
  public class SshellErrorEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal int _ErrorCode;
    public int ErrorCode { get { return _ErrorCode; } }
    internal string _Description;
    public string Description { get { return _Description; } }
  }

  /// <summary>Provides detailed information for the Sshell.OnLog event.</summary>
  public class SshellLogEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal int _LogLevel;
    public int LogLevel { get { return _LogLevel; } }
    internal string _Message;
    public string Message { get { return _Message; } }
    internal string _LogType;
    public string LogType { get { return _LogType; } }
  }

  /// <summary>Provides detailed information for the Sshell.OnSSHCustomAuth event.</summary>
  public class SshellSSHCustomAuthEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal string _Packet;
    public string Packet { get { return _Packet; } set { _Packet = value; } }
  }

  /// <summary>Provides detailed information for the Sshell.OnSSHKeyboardInteractive event.</summary>
  public class SshellSSHKeyboardInteractiveEventArgs : EventArgs {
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

  /// <summary>Provides detailed information for the Sshell.OnSSHServerAuthentication event.</summary>
  public class SshellSSHServerAuthenticationEventArgs : EventArgs {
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

  /// <summary>Provides detailed information for the Sshell.OnSSHStatus event.</summary>
  public class SshellSSHStatusEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal string _Message;
    public string Message { get { return _Message; } }
  }

  /// <summary>Provides detailed information for the Sshell.OnStderr event.</summary>
  public class SshellStderrEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal byte[] _TextB;
    public string Text { get { return StringEncoder.r(_TextB, _Charset); } }
    public byte[] TextB { get { return _TextB; } }
  }

  /// <summary>Provides detailed information for the Sshell.OnStdout event.</summary>
  public class SshellStdoutEventArgs : EventArgs {
    internal string _Charset;
    public string Charset { get { return _Charset; } internal set { _Charset = value; } }
    internal byte[] _TextB;
    public string Text { get { return StringEncoder.r(_TextB, _Charset); } }
    public byte[] TextB { get { return _TextB; } }
  }
}
