/*
 * Wraps a dictionary enumerator so that keys pass through unchanged while each value goes through
 * the transform when read. Entry and Current are built from that transformed value. Moving and
 * resetting go straight to the wrapped enumerator.
 */
using System.Collections;
using SshClient;

namespace SshClient
{
	/// <summary>
	/// Enumerator proxy that passes each value through a transform.
	/// </summary>
	internal sealed class TransformingDictionaryEnumerator2 : System.Collections.IDictionaryEnumerator
	{
		private ValueTransform transform;
		private IDictionaryEnumerator inner = null; // The enumerator we are proxying.
		internal TransformingDictionaryEnumerator2(IDictionaryEnumerator enumerator, ValueTransform transform)
		{
			this.inner = enumerator;
			this.transform = transform;
		}

		protected object TransformValue(object value)
		{
			// Null values skip the transform and come back as null.
			return value == null ? null : this.transform.Invoke(value);
		}

		// IDictionaryEnumerator
		public System.Collections.DictionaryEntry Entry { get {return new System.Collections.DictionaryEntry(this.Key, this.Value);} }
		public object Key { get {return this.inner.Key;} }
		/// <summary>
		/// The transform runs again on every read, because the result is not cached.
		/// </summary>
		public object Value { get {return this.TransformValue(this.inner.Value);} }

		// IEnumerator
		public bool MoveNext() {return inner.MoveNext();}
		public void Reset() {inner.Reset();}
		public object Current {get {return this.Entry;}}
	}
}
