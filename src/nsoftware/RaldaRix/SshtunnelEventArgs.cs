using System;
using System.Text;

namespace nsoftware.RaldaRix {
// The event arguments of Sshtunnel. The component fills the fields; a handler may change only
// the answers the component reads back (Accept, Cancel, Packet, Response). Text of a byte field
// (name ending in B) is decoded with Charset.

public class SshtunnelConnectedEventArgs : EventArgs {
  internal string _ConnectionId;
  internal int _StatusCode;
  internal string _Description;

  public string ConnectionId { get { return _ConnectionId; } }
  public int StatusCode { get { return _StatusCode; } }
  public string Description { get { return _Description; } }
  public string Charset { get; set; }
}

public class SshtunnelConnectionRequestEventArgs : EventArgs {
  internal string _Address;
  internal int _Port;
  internal bool _Accept;

  public string Address { get { return _Address; } }
  public int Port { get { return _Port; } }
  public bool Accept { get { return _Accept; } set { _Accept = value; } }
  public string Charset { get; set; }
}

public class SshtunnelDataInEventArgs : EventArgs {
  internal string _ConnectionId;
  internal byte[] _TextB;
  internal bool _EOL;

  public string ConnectionId { get { return _ConnectionId; } }
  public string Text { get { return _TextB == null ? null : Encoding.GetEncoding(Charset).GetString(_TextB); } }
  public byte[] TextB { get { return _TextB; } }
  public bool EOL { get { return _EOL; } }
  public string Charset { get; set; }
}

public class SshtunnelDisconnectedEventArgs : EventArgs {
  internal string _ConnectionId;
  internal int _StatusCode;
  internal string _Description;

  public string ConnectionId { get { return _ConnectionId; } }
  public int StatusCode { get { return _StatusCode; } }
  public string Description { get { return _Description; } }
  public string Charset { get; set; }
}

public class SshtunnelErrorEventArgs : EventArgs {
  internal string _ConnectionId;
  internal int _ErrorCode;
  internal string _Description;

  public string ConnectionId { get { return _ConnectionId; } }
  public int ErrorCode { get { return _ErrorCode; } }
  public string Description { get { return _Description; } }
  public string Charset { get; set; }
}

public class SshtunnelLogEventArgs : EventArgs {
  internal int _LogLevel;
  internal string _Message;
  internal string _LogType;

  public int LogLevel { get { return _LogLevel; } }
  public string Message { get { return _Message; } }
  public string LogType { get { return _LogType; } }
  public string Charset { get; set; }
}

public class SshtunnelReconnectAttemptEventArgs : EventArgs {
  internal string _Host;
  internal int _Port;
  internal int _RetryCount;
  internal int _RetriesRemaining;
  internal int _MaxRetryCount;
  internal int _RetryInterval;
  internal int _RetryType;
  internal int _RemoteListeningPort;
  internal bool _Cancel;

  public string Host { get { return _Host; } }
  public int Port { get { return _Port; } }
  public int RetryCount { get { return _RetryCount; } }
  public int RetriesRemaining { get { return _RetriesRemaining; } }
  public int MaxRetryCount { get { return _MaxRetryCount; } }
  public int RetryInterval { get { return _RetryInterval; } }
  public int RetryType { get { return _RetryType; } }
  public int RemoteListeningPort { get { return _RemoteListeningPort; } }
  public bool Cancel { get { return _Cancel; } set { _Cancel = value; } }
  public string Charset { get; set; }
}

public class SshtunnelSSHCustomAuthEventArgs : EventArgs {
  internal string _Packet;

  public string Packet { get { return _Packet; } set { _Packet = value; } }
  public string Charset { get; set; }
}

public class SshtunnelSSHKeyboardInteractiveEventArgs : EventArgs {
  internal string _Name;
  internal string _Instructions;
  internal string _Prompt;
  internal string _Response;
  internal bool _EchoResponse;

  public string Name { get { return _Name; } }
  public string Instructions { get { return _Instructions; } }
  public string Prompt { get { return _Prompt; } }
  public string Response { get { return _Response; } set { _Response = value; } }
  public bool EchoResponse { get { return _EchoResponse; } }
  public string Charset { get; set; }
}

public class SshtunnelSSHServerAuthenticationEventArgs : EventArgs {
  internal byte[] _HostKeyB;
  internal string _Fingerprint;
  internal string _KeyAlgorithm;
  internal string _CertSubject;
  internal string _CertIssuer;
  internal string _Status;
  internal bool _Accept;

  public string HostKey { get { return _HostKeyB == null ? null : Encoding.GetEncoding(Charset).GetString(_HostKeyB); } }
  public byte[] HostKeyB { get { return _HostKeyB; } }
  public string Fingerprint { get { return _Fingerprint; } }
  public string KeyAlgorithm { get { return _KeyAlgorithm; } }
  public string CertSubject { get { return _CertSubject; } }
  public string CertIssuer { get { return _CertIssuer; } }
  public string Status { get { return _Status; } }
  public bool Accept { get { return _Accept; } set { _Accept = value; } }
  public string Charset { get; set; }
}

public class SshtunnelSSHStatusEventArgs : EventArgs {
  internal string _Message;

  public string Message { get { return _Message; } }
  public string Charset { get; set; }
}

}
