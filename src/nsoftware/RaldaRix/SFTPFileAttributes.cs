using SshClient;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// The attributes of a remote file. Setting one marks it to be written by UpdateFileAttributes;
	/// times are milliseconds since 1970-01-01 UTC.
	/// </summary>
	public class SFTPFileAttributes {
		private readonly RemoteFileInfo handle;

		public SFTPFileAttributes() : this(new RemoteFileInfo()) {}

		internal SFTPFileAttributes(RemoteFileInfo handle) {
			this.handle = handle;
		}

		internal RemoteFileInfo Unwrap() {
			return handle;
		}

		/// <summary>1 regular file, 2 directory, 3 symbolic link, 4 special, 5 unknown.</summary>
		public int FileType { get { return handle.FileType; } }
		public bool IsDir { get { return handle.IsDir; } }
		public bool IsSymlink { get { return handle.IsSymlink; } }
		public int LinkCount { get { return handle.LinkCount; } }
		public long Size { get { return handle.Size; } set { handle.Size = value; } }
		public int Permissions { get { return handle.Permissions; } set { handle.Permissions = value; } }
		public string OwnerId { get { return handle.OwnerId; } set { handle.OwnerId = value; } }
		public string GroupId { get { return handle.GroupId; } set { handle.GroupId = value; } }
		public long AccessTime { get { return handle.AccessTime; } set { handle.AccessTime = value; } }
		public long CreationTime { get { return handle.CreationTime; } set { handle.CreationTime = value; } }
		public long ModifiedTime { get { return handle.ModifiedTime; } set { handle.ModifiedTime = value; } }
	}
}
