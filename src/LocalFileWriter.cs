/*
 * Opens a local file for writing, truncating it unless appending, with no sharing by default, and
 * reports any failure as IOException.
 */
using System;
using System.IO;

namespace SshClient
{
	sealed class LocalFileWriter : LocalFileBase
	{
		internal LocalFileWriter(string path) : this(path, false)
		{
		}

		internal LocalFileWriter(string path, bool append) : this(path, append, FileShare.None)
		{
		}

		internal LocalFileWriter(string path, bool append, FileShare share)
		{
			try
			{
				t = LocalFileInfo2.L(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, share);
			}
			catch (Exception ex)
			{
				// Any exception type becomes an IOException keeping the original message and
				// cause, so callers need catch only IOException.
				throw new IOException(ex.Message, ex);
			}
		}
	}
}
