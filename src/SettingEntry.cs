/*
 * Pairs a string key with a ScpCommandBase config and a revision number; Clone passes the same key
 * and config object but leaves revision at zero.
 */
using System.Security.Cryptography;

namespace SshClient
{
	internal sealed class SettingEntry : KO
	{
		public string Key = "";
		public ScpCommandBase Config = null;
		public int revision = 0;

		public SettingEntry(string key, ScpCommandBase config)
		{
			Key = key;
			Config = config;
		}

		public string GetKeyOrEmpty()
		{
			return Key ?? "";
		}

		public override object Clone()
		{
			SettingEntry entry = new SettingEntry(Key, Config);
			return entry;
		}


	}
}
