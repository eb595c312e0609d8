/*
 * Holds a string value and a boolean mark with getters and setters; the default constructor gives
 * an empty, unmarked text, and Copy builds a new instance with both fields.
 */
using System.Security.Cryptography;

namespace SshClient
{
	internal sealed class TaggedText
	{
		private string value = "";
		private bool marked = false;

		public TaggedText()
		{
		}


		public TaggedText(string text, bool isMarked)
		{
			value = text;
			marked = isMarked;
		}

		public string GetValue()
		{
			return value;
		}

		public void SetValue(string text)
		{
			value = text;
		}


		public bool IsMarked()
		{
			return marked;
		}

		public void SetMarked(bool isMarked)
		{
			marked = isMarked;
		}


		public object Copy()
		{
			return new TaggedText(value, marked);
		}

	}
}
