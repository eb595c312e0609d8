using System.Threading.Tasks;

namespace SshClient {
// The server session an SFTP server channel (SftpSession2) reports to: the packet log its
// client-side code calls, and the request handlers of its server half (SftpSession2.Server.cs),
// under the names that half calls them by (SftpSession implements them under fuller names).
internal interface ISftpHost {
  void RB(SftpPacket packet, bool outgoing);
  void RG(string path, string[] handleId, int[] status);
  void RD(string handleId, int[] status);
  void RM(string name, bool isHandle, int flags, RemoteFileInfo attrs, int[] status);
  void OnRemove(string path, int[] status);
  void OnRename(string oldPath, string newPath, int flags, int[] status);
  void OnRemoveDirectory(string path, int[] status);
  void OnMakeDirectory(string path, RemoteFileInfo attrs, int[] status);
  void OnSetAttributes(string name, bool isHandle, RemoteFileInfo attrs, int[] status);
  void OnOpen(string path, int access, int flags, RemoteFileInfo attrs, string[] handleId, int[] status);
  int OnRead(string handleId, long offset, int length, byte[] buffer, int[] status);
  Task OnWriteAsync(string handleId, byte[] data, long offset, int[] status);
  // READDIR and REALPATH (SftpSession's own names).
  void SetHandleAttributes(string handleId, string[] name, RemoteFileInfo attrs, int[] status);
  void ResolveRealPath(string path, int control, string[] composePaths, string[] resolved, int[] status);
}
}
