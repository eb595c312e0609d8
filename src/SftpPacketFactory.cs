using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace SshClient {
// Builds SFTP requests and does the path and line-ending work around them. A request starts with
// room for its length and, except INIT (type 1), for its request id; the sender fills both in.
internal static class SftpPacketFactory {
  public static SftpPacket Create(byte type) {
    SftpPacket packet = new SftpPacket();
    packet.WriteUInt32(0);
    packet.WriteByte(type);
    if (type != 1) packet.WriteUInt32(0);
    return packet;
  }

  // The root (or any path) with its separators as the server sees them: backslashes become
  // slashes unless they are allowed in names.
  public static string FormatPath(bool allowBackslash, string path) {
    return allowBackslash ? path : path.Replace('\\', '/');
  }

  // A name relative to a folder, joined to it; a name that already starts at the root stays as is.
  public static string CombinePath(bool allowBackslash, string directory, string name) {
    directory = FormatPath(allowBackslash, directory ?? "");
    name = FormatPath(allowBackslash, name ?? "");
    if (directory.Length == 0 || name.StartsWith("/", StringComparison.Ordinal)) return name;
    if (name.Length == 0) return directory;
    return directory.EndsWith("/", StringComparison.Ordinal) ? directory + name : directory + "/" + name;
  }

  // OPEN for a transfer. Modes: 3 read (download), 4 write (upload: from offset, else truncated
  // when overwriting, else only a new file), 5 append, 14 create empty. Version 3 and 4 send
  // pflags, version 5 and later desired access and flags.
  public static SftpPacket CreateOpenRequest(string directory, string name, int mode, long offset, int version, int transferMode, bool overwrite, bool allowBackslash, string root, string charset) {
    string path = name.StartsWith(FormatPath(allowBackslash, root), StringComparison.Ordinal) ? name : CombinePath(allowBackslash, directory, name);
    SftpPacket packet = Create(3);
    packet.WriteString(path, charset);
    bool text = transferMode == 1 && version >= 4;
    if (version <= 4) {
      int pflags;
      if (mode == 3) pflags = 0x1;
      else if (mode == 5) pflags = 0x2 | 0x8 | 0x4;
      else if (mode == 14) pflags = 0x2 | 0x8 | 0x10;
      else pflags = 0x2 | 0x8 | (offset > 0 ? 0 : (overwrite ? 0x10 : 0x20));
      packet.WriteUInt32(pflags | (text ? 0x40 : 0));
    } else {
      int access, flags;
      if (mode == 3) { access = 0x1 | 0x80; flags = 2; }
      else if (mode == 5) { access = 0x2 | 0x4 | 0x100; flags = 3 | 0x8; }
      else if (mode == 14) { access = 0x2 | 0x100; flags = 1; }
      else { access = 0x2 | 0x100; flags = offset > 0 ? 3 : (overwrite ? 1 : 0); }
      packet.WriteUInt32(access);
      packet.WriteUInt32(flags | (text ? 0x10 : 0));
    }
    packet.WriteUInt32(0);
    if (version >= 4) packet.WriteByte(1);
    return packet;
  }

  public static SftpPacket CreateReadPacket(byte[] handle, long offset, int length) {
    SftpPacket packet = Create(5);
    packet.WriteBlob(handle);
    packet.WriteUInt64(offset);
    packet.WriteUInt32(length);
    return packet;
  }

  // WRITE of count bytes of data at dataOffset; in text mode (transferMode 1) the line ends are
  // converted from the local to the remote form first.
  public static SftpPacket CreateWriteRequest(byte[] handle, long offset, byte[] data, int dataOffset, int count, int transferMode, byte[] localEol, byte[] remoteEol) {
    SftpPacket packet = Create(6);
    packet.WriteBlob(handle);
    packet.WriteUInt64(offset);
    if (transferMode == 1 && NeedsLineConversion(localEol, remoteEol)) {
      byte[] chunk = new byte[count];
      Array.Copy(data, dataOffset, chunk, 0, count);
      packet.WriteBlob(ConvertLineEndings(chunk, localEol, remoteEol, count));
    } else {
      packet.WriteBlob(data, dataOffset, count);
    }
    return packet;
  }

  // The text of an SFTP status code.
  public static string V(int status) {
    switch (status) {
    case 0: return "OK";
    case 1: return "End of file";
    case 2: return "No such file";
    case 3: return "Permission denied";
    case 4: return "Failure";
    case 5: return "Bad message";
    case 6: return "No connection";
    case 7: return "Connection lost";
    case 8: return "Operation unsupported";
    case 9: return "Invalid handle";
    case 10: return "No such path";
    case 11: return "File already exists";
    case 12: return "Write protect";
    case 13: return "No media";
    case 14: return "No space on filesystem";
    case 15: return "Quota exceeded";
    case 16: return "Unknown principal";
    case 17: return "Lock conflict";
    case 18: return "Directory not empty";
    case 19: return "Not a directory";
    case 20: return "Invalid filename";
    case 21: return "Link loop";
    case 22: return "Cannot delete";
    case 23: return "Invalid parameter";
    case 24: return "File is a directory";
    case 25: return "Byte range lock conflict";
    case 26: return "Byte range lock refused";
    case 27: return "Delete pending";
    case 28: return "File corrupt";
    case 29: return "Owner invalid";
    case 30: return "Group invalid";
    case 31: return "No matching byte range lock";
    }
    return "Unknown error";
  }

  // A received reply, queued for the request waiting for it.
  public static void Append(SftpPacket packet, ByteQueue queue) {
    queue.Add(packet);
  }

  public static bool NeedsLineConversion(byte[] localEol, byte[] remoteEol) {
    return !ArrayHelper.V(localEol, remoteEol);
  }

  // The first count bytes of data with every fromEol replaced by toEol.
  public static byte[] ConvertLineEndings(byte[] data, byte[] fromEol, byte[] toEol, int count) {
    MemoryStream output = new MemoryStream(count);
    for (int i = 0; i < count; i++) {
      if (fromEol.Length > 0 && i + fromEol.Length <= count && Matches(data, i, fromEol)) {
        output.Write(toEol, 0, toEol.Length);
        i += fromEol.Length - 1;
      } else {
        output.WriteByte(data[i]);
      }
    }
    return output.ToArray();
  }

  private static bool Matches(byte[] data, int offset, byte[] pattern) {
    for (int i = 0; i < pattern.Length; i++) {
      if (data[offset + i] != pattern[i]) return false;
    }
    return true;
  }

  // Downloaded text written with the remote line ends turned into the local ones.
  public static async Task WriteConvertedAsync(IDataStream output, byte[] data, byte[] remoteEol, byte[] localEol) {
    output.Write(ConvertLineEndings(data, remoteEol, localEol, data.Length));
  }

  // The hash (by SFTP name: "sha256", "md5", ...) of length bytes of a local file from offset.
  public static async Task<byte[]> ComputeHashAsync(string path, long offset, long length, string algorithm) {
    using (HashAlgorithm hash = CipherFactory.CreateHash(algorithm))
    using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
      file.Seek(offset, SeekOrigin.Begin);
      byte[] buffer = new byte[32768];
      long left = length;
      while (left > 0) {
        int read = await file.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, left));
        if (read <= 0) break;
        hash.TransformBlock(buffer, 0, read, null, 0);
        left -= read;
      }
      hash.TransformFinalBlock(buffer, 0, 0);
      return hash.Hash;
    }
  }

  // Other names of the members above.
  public static SftpPacket CreatePacket(byte type) { return Create(type); }
  public static SftpPacket x(byte type) { return Create(type); }
  public static string GetRootPrefix(bool allowBackslash, string path) { return FormatPath(allowBackslash, path); }
  public static string GetPathPrefix(bool allowBackslash, string path) { return FormatPath(allowBackslash, path); }
  public static string NormalizeSeparator(bool allowBackslash, string path) { return FormatPath(allowBackslash, path); }
  public static string r(bool allowBackslash, string path) { return FormatPath(allowBackslash, path); }
  public static string ResolvePath(bool allowBackslash, string directory, string name) { return CombinePath(allowBackslash, directory, name); }
  public static string J(bool allowBackslash, string directory, string name) { return CombinePath(allowBackslash, directory, name); }
  public static SftpPacket CreateOpenPacket(string directory, string name, int mode, long offset, int version, int transferMode, bool overwrite, bool allowBackslash, string root, string charset) { return CreateOpenRequest(directory, name, mode, offset, version, transferMode, overwrite, allowBackslash, root, charset); }
  public static SftpPacket N(string directory, string name, int mode, long offset, int version, int transferMode, bool overwrite, bool allowBackslash, string root, string charset) { return CreateOpenRequest(directory, name, mode, offset, version, transferMode, overwrite, allowBackslash, root, charset); }
  public static SftpPacket N(byte[] handle, long offset, byte[] data, int dataOffset, int count, int transferMode, byte[] localEol, byte[] remoteEol) { return CreateWriteRequest(handle, offset, data, dataOffset, count, transferMode, localEol, remoteEol); }
  public static void y(SftpPacket packet, ByteQueue queue) { Append(packet, queue); }
  public static bool RequiresConversion(byte[] localEol, byte[] remoteEol) { return NeedsLineConversion(localEol, remoteEol); }
  public static bool x(byte[] localEol, byte[] remoteEol) { return NeedsLineConversion(localEol, remoteEol); }
  public static byte[] c(byte[] data, byte[] fromEol, byte[] toEol, int count) { return ConvertLineEndings(data, fromEol, toEol, count); }
  public static Task y(IDataStream output, byte[] data, byte[] remoteEol, byte[] localEol) { return WriteConvertedAsync(output, data, remoteEol, localEol); }
  public static Task<byte[]> b(string path, long offset, long length, string algorithm) { return ComputeHashAsync(path, offset, length, algorithm); }

  // The server side (SftpSession): paths as the client sends them, always with slashes.
  public static string W(string directory, string name, bool slashesOnly) { return CombinePath(!slashesOnly, directory, name); }
  public static bool L(string path) { return path.StartsWith("/", StringComparison.Ordinal); }

  // The path with "." and ".." resolved, from the root.
  public static string c(string path) {
    string[] parts = path.Split('/');
    string[] kept = new string[parts.Length];
    int count = 0;
    foreach (string part in parts) {
      if (part.Length == 0 || part == ".") continue;
      if (part == "..") { if (count > 0) count--; }
      else kept[count++] = part;
    }
    return "/" + string.Join("/", kept, 0, count);
  }

  // Whether the path leads out of the root.
  public static bool V(string path, string root) {
    path = c(path);
    root = c(root);
    return root != "/" && path != root && !path.StartsWith(root + "/", StringComparison.Ordinal);
  }

  // The local file of a path under the local root.
  public static string b(string localRoot, string path) { return localRoot + path.Replace('/', Path.DirectorySeparatorChar); }

  // REALPATH's compose paths (version 6), each taken relative to the result so far.
  public static string S(string path, string[] composePaths) {
    foreach (string part in composePaths) path = W(path, part, true);
    return path;
  }

  // Reads the attributes of a local file; false if it does not exist (or, case-sensitive, its
  // name differs in case).
  public static bool a(string localPath, RemoteFileInfo attrs, int version, bool caseSensitive) {
    FileSystemInfo info = Directory.Exists(localPath) ? (FileSystemInfo)new DirectoryInfo(localPath) : new FileInfo(localPath);
    if (!info.Exists) return false;
    string parent = Path.GetDirectoryName(info.FullName.TrimEnd('/', '\\'));
    if (caseSensitive && parent != null && Array.IndexOf(Directory.GetFileSystemEntries(parent, info.Name), Path.Combine(parent, info.Name)) < 0) return false;
    bool directory = info is DirectoryInfo;
    attrs.FileType = (info.Attributes & FileAttributes.ReparsePoint) != 0 ? 3 : (directory ? 2 : 1);
    if (!directory) attrs.Size = ((FileInfo)info).Length;
    attrs.Permissions = directory ? 0x1ED : ((info.Attributes & FileAttributes.ReadOnly) != 0 ? 0x124 : 0x1A4);
    attrs.AccessTime = UnixTimeConverter.ToUnixMilliseconds(info.LastAccessTime.Ticks);
    attrs.CreationTime = UnixTimeConverter.ToUnixMilliseconds(info.CreationTime.Ticks);
    attrs.ModifiedTime = UnixTimeConverter.ToUnixMilliseconds(info.LastWriteTime.Ticks);
    return true;
  }

  // Applies the size and times present in the attributes to a local file.
  public static void U(string localPath, RemoteFileInfo attrs) {
    if ((attrs.Flags & 0x1) != 0 && File.Exists(localPath)) {
      using (FileStream file = new FileStream(localPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite)) file.SetLength(attrs.Size);
    }
    if ((attrs.Flags & 0x8) != 0) File.SetLastAccessTime(localPath, new DateTime(UnixTimeConverter.FromUnixMilliseconds(attrs.AccessTime)));
    if ((attrs.Flags & 0x20) != 0) File.SetLastWriteTime(localPath, new DateTime(UnixTimeConverter.FromUnixMilliseconds(attrs.ModifiedTime)));
  }
}
}
