using System;

namespace SshClient {
// The attributes of a remote file (SFTP ATTRS) for protocol versions 3 to 6: read from a reply,
// written into a request. Flags use the version 4 numbering (1 size, 4 permissions, 8 access time,
// 0x10 creation time, 0x20 modified time, 0x80 owner and group), plus 2 for a version 3 numeric
// uid/gid; times are Unix milliseconds. The setters mark the attribute present.
internal sealed class RemoteFileInfo {
  private int flags = 0;
  private int fileType = 5;
  private long size = 0L;
  private string ownerId = "";
  private string groupId = "";
  private int permissions = 0;
  private long accessTime = 0L;
  private long creationTime = 0L;
  private long modifiedTime = 0L;
  private int linkCount = 0;

  public RemoteFileInfo() {
  }

  public RemoteFileInfo(SftpPacket packet, int version) {
    int wire = packet.ReadUInt32();
    if (version <= 3) {
      flags = wire & 0x7;
      if ((wire & 0x8) != 0) flags |= 0x28;
      if ((wire & 0x1) != 0) size = packet.ReadUInt64();
      if ((wire & 0x2) != 0) {
        ownerId = ((uint)packet.ReadUInt32()).ToString();
        groupId = ((uint)packet.ReadUInt32()).ToString();
      }
      if ((wire & 0x4) != 0) permissions = packet.ReadUInt32();
      if ((wire & 0x8) != 0) {
        accessTime = ((uint)packet.ReadUInt32()) * 1000L;
        modifiedTime = ((uint)packet.ReadUInt32()) * 1000L;
      }
      // The type follows from the permission bits (S_IFMT).
      if ((wire & 0x4) != 0) {
        switch (permissions & 0xF000) {
        case 0x8000: fileType = 1; break;
        case 0x4000: fileType = 2; break;
        case 0xA000: fileType = 3; break;
        default: fileType = 4; break;
        }
      }
    } else {
      flags = wire & 0x20BD;
      fileType = packet.ReadByte();
      if ((wire & 0x1) != 0) size = packet.ReadUInt64();
      if ((wire & 0x400) != 0) packet.ReadUInt64();
      if ((wire & 0x80) != 0) {
        ownerId = packet.ReadString();
        groupId = packet.ReadString();
      }
      if ((wire & 0x4) != 0) permissions = packet.ReadUInt32();
      bool subseconds = (wire & 0x100) != 0;
      if ((wire & 0x8) != 0) accessTime = ReadTime(packet, subseconds);
      if ((wire & 0x10) != 0) creationTime = ReadTime(packet, subseconds);
      if ((wire & 0x20) != 0) modifiedTime = ReadTime(packet, subseconds);
      if ((wire & 0x8000) != 0) ReadTime(packet, subseconds);
      if ((wire & 0x40) != 0) packet.ReadBlob();
      if ((wire & 0x200) != 0) {
        packet.ReadUInt32();
        if (version >= 6) packet.ReadUInt32();
      }
      if ((wire & 0x800) != 0) packet.ReadByte();
      if ((wire & 0x1000) != 0) packet.ReadBlob();
      if ((wire & 0x2000) != 0) linkCount = packet.ReadUInt32();
      if ((wire & 0x4000) != 0) packet.ReadBlob();
    }
    if ((wire & unchecked((int)0x80000000)) != 0) {
      int count = packet.ReadUInt32();
      for (int i = 0; i < count; i++) {
        packet.ReadBlob();
        packet.ReadBlob();
      }
    }
  }

  private static long ReadTime(SftpPacket packet, bool subseconds) {
    long time = packet.ReadUInt64() * 1000L;
    if (subseconds) time += ((uint)packet.ReadUInt32()) / 1000000L;
    return time;
  }

  // Writes the attributes present into a request, in the layout of the protocol version.
  public void WriteTo(SftpPacket packet, int version) {
    if (version <= 3) {
      int uid = 0, gid = 0;
      bool ids = (flags & 0x82) != 0 && int.TryParse(ownerId, out uid) && int.TryParse(groupId, out gid);
      bool times = (flags & 0x28) != 0;
      packet.WriteUInt32((flags & 0x5) | (ids ? 0x2 : 0) | (times ? 0x8 : 0));
      if ((flags & 0x1) != 0) packet.WriteUInt64(size);
      if (ids) {
        packet.WriteUInt32(uid);
        packet.WriteUInt32(gid);
      }
      if ((flags & 0x4) != 0) packet.WriteUInt32(permissions);
      if (times) {
        // Version 3 sets both times at once; a missing one takes the other's value.
        packet.WriteUInt32((int)(((flags & 0x8) != 0 ? accessTime : modifiedTime) / 1000L));
        packet.WriteUInt32((int)(((flags & 0x20) != 0 ? modifiedTime : accessTime) / 1000L));
      }
      return;
    }
    int present = flags & 0xBD;
    if ((flags & 0x2) != 0) present |= 0x80;
    packet.WriteUInt32(present);
    packet.WriteByte(fileType);
    if ((present & 0x1) != 0) packet.WriteUInt64(size);
    if ((present & 0x80) != 0) {
      packet.WriteString(ownerId);
      packet.WriteString(groupId);
    }
    if ((present & 0x4) != 0) packet.WriteUInt32(permissions);
    if ((present & 0x8) != 0) packet.WriteUInt64(accessTime / 1000L);
    if ((present & 0x10) != 0) packet.WriteUInt64(creationTime / 1000L);
    if ((present & 0x20) != 0) packet.WriteUInt64(modifiedTime / 1000L);
  }

  public int Flags { get { return flags; } set { flags = value; } }
  public int FileType { get { return fileType; } set { fileType = value; } }
  public long Size { get { return size; } set { size = value; flags |= 0x1; } }
  public string OwnerId { get { return ownerId; } set { ownerId = value; flags |= 0x80; } }
  public string GroupId { get { return groupId; } set { groupId = value; flags |= 0x80; } }
  public int Permissions { get { return permissions; } set { permissions = value; flags |= 0x4; } }
  public long AccessTime { get { return accessTime; } set { accessTime = value; flags |= 0x8; } }
  public long CreationTime { get { return creationTime; } set { creationTime = value; flags |= 0x10; } }
  public long ModifiedTime { get { return modifiedTime; } set { modifiedTime = value; flags |= 0x20; } }
  public int LinkCount { get { return linkCount; } }
  public bool IsDir { get { return fileType == 2; } }
  public bool IsSymlink { get { return fileType == 3; } }

  // Other names of the members above.
  public long u { get { return size; } }
  public long eov { get { return modifiedTime; } }
  public long X { get { return accessTime; } }
  public long G { get { return creationTime; } }
  public bool K { get { return IsDir; } }
  public bool I { get { return IsSymlink; } }
  public void n(int value) { flags = value; }
  public void gg(long value) { modifiedTime = value; }
  public void g(long value) { accessTime = value; }
  public void i(long value) { creationTime = value; }
  public void E(SftpPacket packet, int version) { WriteTo(packet, version); }
  public void Record(SftpPacket packet, int version) { WriteTo(packet, version); }
  // Under the names the server session (SftpSession) uses.
  public string jm() { return ownerId; }
  public string F() { return groupId; }
  public long b() { return size; }
  public long jy() { return modifiedTime; }
  public int V() { return fileType; }
  public int jP() { return permissions; }
  public void gw(int value) { Permissions = value; }
  // The permissions as a long listing shows them (e.g. "drwxr-xr-x").
  public string E() {
    char[] text = "-rwxrwxrwx".ToCharArray();
    if (fileType == 2) text[0] = 'd';
    else if (fileType == 3) text[0] = 'l';
    for (int i = 0; i < 9; i++) {
      if ((permissions & (0x100 >> i)) == 0) text[i + 1] = '-';
    }
    return new string(text);
  }
}
}
