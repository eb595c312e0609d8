using System;

namespace SshClient {
// The engine as every component sees it: product name, build number, charset, sync root and the
// report of an error thrown by an event handler. ProtocolBase implements it for every engine.
internal interface IEngineBase {
  void r(string productName);
  void d(string buildNumber);
  string H();
  object i();
  void V(EngineException error);
  void SetProductName(string productName);
  void SetBuildNumber(string buildNumber);
  string GetCharset();
  object GetSyncRoot();
  void ReportError(EngineException error);
}
}
