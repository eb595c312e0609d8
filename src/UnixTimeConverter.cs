/*
 * Converts between .NET ticks and Unix milliseconds using epochOffset, the milliseconds from year
 * 1 to the Unix epoch, computed once in the static constructor.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
namespace SshClient
{
	internal sealed class UnixTimeConverter
	{
		private static long epochOffset;
		static UnixTimeConverter()
		{
			System.DateTime epoch = new System.DateTime(1970, 1, 1);
			System.DateTime start = new System.DateTime(1, 1, 1);
			epochOffset = (epoch - start).Ticks / 10000;
		}
		public static long ToUnixMilliseconds(long ticks)
		{
			System.DateTime time = new System.DateTime(ticks);
			// ToUniversalTime treats ticks of unspecified kind as local time; FromUnixMilliseconds
			// reverses this with ToLocalTime.
			time = time.ToUniversalTime();
			return (time.Ticks / 10000) - epochOffset;
		}
		public static long FromUnixMilliseconds(long milliseconds)
		{
			System.DateTime time = new System.DateTime((milliseconds + epochOffset)
				* 10000);
			time = time.ToLocalTime();
			return time.Ticks;
		}
	}
}
