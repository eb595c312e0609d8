/*
 * Exposes the public async operations of a connection (connecting, starting SSL, sending data,
 * running a shell command, reading results), each handing off to other members of the partial
 * class. Connect(bool) is the central path: the string-and-index overload and Reconnect both end
 * there, and it awaits S with a buffering flag. Shell and Keychain require connectionState to be
 * 2. Shell stores its request in fields and then polls until bdb is filled.
 */
using System;
using System.Threading.Tasks;

namespace SshClient
{
	internal partial class HttpProxyConnection : IConnectionFlush, IConnectionHandler
	{
		/// <summary>
		/// Releases the engine: a connection still open is closed.
		/// </summary>
		public virtual void Dispose()
		{
			if (IsConnected()) Disconnect(true);
		}

		public async Task Connect(bool secure)
		{
			// Buffering applies when ase is positive, or when secure and bbl is positive; with
			// secure false, ase 0 and bbl 5 it is false.
			bool isBuffered = ase > 0 || (secure && bbl > 0);
			// Only this case calls RA before S and, afterwards, resets asf and may call c.
			bool shouldReset = isBuffered && asf == 0;

			if (secure)
			{
				// The state checks run only for secure connects, so Reconnect (secure false) skips
				// them.
				if (connectionState == 1)
					throw new SshException(1105, "Already connecting. If you want to reconnect, close the current connection first.");

				if (connectionState == 2)
					throw new SshException(104, "Already connected. If you want to reconnect, close the current connection first.");

				if (shouldReset)
					RA();
				else
					handshakeStage = 0;
			}

			try
			{
				await S(secure, isBuffered);
			}
			finally
			{
				// This runs even when S throws.
				if (shouldReset)
				{
					asf = 0;
					if (asl)
						c();
				}
			}
		}

		public async Task StartSSL(int channel)
		{
			if (!IsConnected())
				throw new SshException(211, "StartSSL can only be invoked while the control is connected.");

			try
			{
				SshException connectError = null;
				try
				{
					await IsReadyAsync(channel);
				}
				catch (SshException e)
				{
					connectError = e;
				}
				// On failure, S(false, false) is attempted and its own error is discarded, so the
				// caller sees the IsReadyAsync error.
				if (connectError != null)
				{
					SshException sslError = null;
					try
					{
						await S(false, false);
					}
					catch (SshException e)
					{
						sslError = e;
					}

					throw connectError;
				}
			}
			finally
			{
				// Runs only once past the connection check, because that throw precedes the try.
				isAwaitingData = false;
			}
		}

		public async Task Connect()
		{
			await c(Ks(), Kn());
		}

		public async Task Connect(string line, int index)
		{
			rK(line);
			rC(index);
			await Connect(true);
		}

		public async Task Reconnect()
		{
			await Connect(false);
		}

		public async Task SendBytes(byte[] data)
		{
			await WriteBytesAsync(data);
		}

		public async Task SendBytes(byte[] data, int offset, int length)
		{
			await WriteRangeAsync(data, offset, length);
		}

		public async Task<string> Shell(int mode, string command)
		{
			if (connectionState != 2)
				throw new SshException(1117, "Action impossible while not connected.");

			bdg = mode;
			bdc = command;
			// Clearing bdb makes the loop wait for a new result rather than return the previous
			// one.
			bdb = null;
			baw.b();
			baw.b(afy.m());

			await SetEnabledAsync(true);

			// Polls until bdb is set. A dropped connection throws lastError if it is set, otherwise
			// error 32000.
			while (bdb == null)
			{
				if (!IsConnected())
					throw lastError == null ? new SshException(32000, "Connection closed.") : lastError;
				await ((IConnectionFlush)this).J();
			}

			// Reached only on success; a throw leaves bdg and bdc set.
			bdg = 0;
			bdc = null;
			return bdb;
		}

		public async Task<string> Keychain()
		{
			if (connectionState != 2)
				throw new SshException(1117, "Action impossible while not connected.");

			RA();
			try
			{
				return await KI();
			}
			finally
			{
				// Runs whether KI returns or throws.
				if (asl)
					c();
			}
		}

		public async Task<string> Receive(int code)
		{
			return await U(code, (string)null);
		}

		public async Task SendData(byte[] data)
		{
			await WriteBytesAsync(data);
		}

		public async Task SendData(string text)
		{
			await WriteBytesAsync(ArrayHelper.We(text, ((ProtocolBase)this).r()));
		}

		public async Task SendInput(string text)
		{
			// CRLF is appended before encoding, so callers pass the text without a line ending.
			await WriteBytesAsync(afy.r(text + "\r\n"));
		}

		public async Task<string> GetNextProgressMessage()
		{
			return await rH(0);
		}
	}
}
