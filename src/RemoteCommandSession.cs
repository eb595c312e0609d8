using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace SshClient
{
	internal sealed class RemoteCommandSession : ChannelBase
	{
		private OutputListener listener = null;

		public RemoteCommandSession(object owner, object config) : base(owner, config)
		{
			if (owner is OutputListener outputListener)
			{
				listener = outputListener;
			}

			((IConnectionFlush) this).U(true);
			((IConnectionFlush) this).H(true);
			eqr = false;
		}

		public async override Task InitializeAsync()
		{
			await base.InitializeAsync();
			eqr = false;
		}

		public override void AttachListener(object owner)
		{
			if (owner is OutputListener outputListener)
			{
				listener = outputListener;
			}

			base.AttachListener(owner);
		}

		public override void Detach()
		{
			listener = null;
			base.Detach();
		}

		protected async internal override Task<string> ReadOutputAsync(AuthRequest request)
		{
			if (request.W("CommandHasExited"))
			{
				// Reports the exit flag N as text.
				return N.ToString() ?? "";
			}

			if (request.W("CloseStdIn"))
			{
				try
				{
					await WaitForExitAsync();
				}
				finally
				{
					c();
				}

				return "";
			}

			return await base.ReadOutputAsync(request);
		}

		public async override Task ExecuteCommandAsync(string command)
		{
			// Captured before the empty-command check and any reconnect, so the finally block only
			// reverses C(true) when this call found the connection down and ase was positive.
			bool restoreState = !Ml() && ase > 0;
			if (command == null || command.Length == 0)
			{
				return;
			}

			try
			{
				try
				{
					i();
					// Ensures the command ends with the x() terminator exactly once; an ordinal
					// check avoids culture-dependent matching.
					if (!command.EndsWith(x(), StringComparison.Ordinal))
					{
						command += x();
					}

					eqh = command;
					if (!Ml())
					{
						await C(true);
					}

					// C(true) may return before the connection is ready, so flush until Ml()
					// reports it is up before opening the channel.
					while (!Ml())
					{
						await ((IConnectionFlush) this).J();
					}

					if (ase == 0)
					{
						c();
					}

					E = await qL("session");
					await u(E, "exec", eqh);
					await H();
					// Input in eqi is written only when it is non-empty, then E.Lh() runs after
					// any input is sent.
					if (!ArrayHelper.jQ(eqi))
					{
						await T(eqi);
					}

					await E.Lh();
					if (ase > 0)
					{
						await WaitForExitAsync();
					}
				}
				catch (Exception ex)
				{
					string message = "Error executing command: " + SshException.E(ex);
					// Error 301 keeps its own message instead of the generic prefix; every failure
					// is still reported as 1033.
					if (ex is SshException sshException && sshException.d() == 301)
					{
						message = SshException.E(ex);
					}

					r(new SshException(ex, 1033, message));
				}
			}
			finally
			{
				if (restoreState)
				{
					await C(false);
				}

				if (ase > 0)
				{
					c();
				}

				((ProtocolBase) this).y();
			}
		}

		private async Task WaitForExitAsync()
		{
			// If the connection drops before the exit flag N is set, fail with 1001 rather than
			// looping forever.
			while (!N)
			{
				await ((IConnectionFlush) this).J();
				if (!N && !Ml())
				{
					E = null;
					string message = "Command execution failed: server disconnected before the process exited.";
					throw new SshException(1001, message);
				}
			}

			try
			{
				try
				{
					if (E != null)
					{
						await E.LA();
					}
				}
				catch (SshException ex)
				{
					RaiseError(ex.d(), ex.a());
				}
			}
			finally
			{
				// E is cleared even when E.LA() throws, so a later call never reuses a finished
				// channel.
				E = null;
			}
		}

		public async override Task NotifyConnectedAsync(int code, string text)
		{
			if (listener != null)
			{
				listener.FireConnected(code, text);
			}
		}

		public async override Task NotifyDisconnectedAsync(int code, string text)
		{
			if (listener != null)
			{
				listener.FireDisconnected(code, text);
			}
		}

		public override void RaiseError(int code, string text)
		{
			if (listener != null)
			{
				listener.FireError(code, text);
			}
		}

		public override void RaiseStderr(byte[] data)
		{
			if (listener != null)
			{
				listener.FireStderr(data);
			}
		}

		public async override Task RaiseStdoutAsync(byte[] data)
		{
			if (listener != null)
			{
				listener.FireStdout(data);
			}
		}
	}
}
