using System.Collections;
using SshClient;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// The operations of the Sshplex component still in progress, by operation id.
	/// </summary>
	public class SSHPlexOperationMap : IEnumerable {
		private readonly Hashtable operations;

		internal SSHPlexOperationMap(Hashtable operations) {
			this.operations = operations;
		}

		public int Count {
			get { return operations.Count; }
		}

		public SSHPlexOperation this[string operationId] {
			get {
				SettingEntry operation = (SettingEntry)operations[operationId];
				return operation == null ? null : new SSHPlexOperation(operation);
			}
		}

		public IDictionaryEnumerator GetEnumerator() {
			return new TransformingDictionaryEnumerator2(operations.GetEnumerator(), value => new SSHPlexOperation((SettingEntry)value));
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}
	}

	/// <summary>
	/// One operation of the Sshplex component in progress: its id and the channel it runs on.
	/// </summary>
	public class SSHPlexOperation {
		private readonly string operationId;
		private readonly string channelId;

		internal SSHPlexOperation(SettingEntry operation) {
			operationId = operation.GetKeyOrEmpty();
			channelId = operation.Config.F();
		}

		public string OperationId {
			get { return operationId; }
		}

		public string ChannelId {
			get { return channelId; }
		}
	}
}
