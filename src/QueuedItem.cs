/*
 * Holds a name, an owning session and flags for a queued entry; GetName turns a null name into an
 * empty string, and Clone copies only name and session, so flags restart at 0.
 */
using System.Security.Cryptography.X509Certificates;
namespace SshClient
{
	internal sealed class QueuedItem : CloneableBase
	{
		public string name = "";
		public SessionBase2 session = null;
		public int flags = 0;
		public QueuedItem(string itemName, SessionBase2 owner)
		{
			name = itemName;
			session = owner;
		}
		public string GetName()
		{
			return name == null ? "" : name;
		}
		public override object Clone()
		{
			QueuedItem copy = new QueuedItem(name, session);
			return copy;
		}
	}
}
