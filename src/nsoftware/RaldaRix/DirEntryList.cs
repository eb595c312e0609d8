using System.Collections;
using SshClient;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// One entry of a directory listing.
	/// </summary>
	public class DirEntry {
		private readonly FtpListItem entry;

		internal DirEntry(FtpListItem entry) {
			this.entry = entry;
		}

		/// <summary>The entry as the server lists it (the long form where the protocol has one).</summary>
		public string Entry { get { return entry.W(); } }
		public string FileName { get { return entry.d(); } }
		public bool IsDir { get { return entry.J(); } }
		public bool IsSymlink { get { return entry.x(); } }
		public long FileSize { get { return entry.T(); } }
		public string FileTime { get { return entry.m(); } }
	}

	/// <summary>
	/// The entries of the last directory listing; read-only.
	/// </summary>
	public class DirEntryList : IEnumerable {
		private readonly ByteQueue entries;

		internal DirEntryList(ByteQueue entries, bool readOnly) {
			this.entries = entries;
		}

		public int Count {
			get { return entries.Count; }
		}

		public DirEntry this[int index] {
			get { return new DirEntry((FtpListItem)entries[index]); }
		}

		public IEnumerator GetEnumerator() {
			for (int i = 0; i < entries.Count; i++) yield return this[i];
		}
	}
}
