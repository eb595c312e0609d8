using System.Collections;
using SshClient;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// The connections of a server component, by connection id.
	/// </summary>
	public class ConnectionMap : IEnumerable {
		private readonly Hashtable connections;

		internal ConnectionMap(Hashtable connections) {
			this.connections = connections;
		}

		public int Count {
			get { return connections.Count; }
		}

		public Connection this[string connectionId] {
			get {
				HttpProxyConnection connection = (HttpProxyConnection)connections[connectionId];
				return connection == null ? null : new Connection(connection);
			}
		}

		public IDictionaryEnumerator GetEnumerator() {
			return new TransformingDictionaryEnumerator2(connections.GetEnumerator(), value => new Connection((HttpProxyConnection)value));
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}
	}

	/// <summary>
	/// One connection of a server component: the client's address and port, and whether it is
	/// still connected.
	/// </summary>
	public class Connection {
		private readonly string remoteHost;
		private readonly int remotePort;
		private readonly bool connected;

		internal Connection(HttpProxyConnection connection) {
			remoteHost = connection.Ks();
			remotePort = connection.Kn();
			connected = connection.IsConnected();
		}

		public string RemoteHost {
			get { return remoteHost; }
		}

		public int RemotePort {
			get { return remotePort; }
		}

		public bool Connected {
			get { return connected; }
		}
	}
}
