using System;
using System.Threading.Tasks;

namespace SshClient
{
	/// <summary>
	/// The base of Sshell's engine (ShellChannel2) and of its exec-only sibling
	/// (RemoteCommandSession): one session channel E that runs a command ("exec") or a shell, the
	/// command and its standard input, the terminal size and modes, the done flag N (set when the
	/// channel closes, or by ShellChannel2 when the prompt comes) and the hooks through which the
	/// session's events reach the engine's owner.
	/// </summary>
	internal abstract class ChannelBase : IAuthSettings
	{
		// The channel of the command or of the shell.
		protected internal Channel E = null;

		// The last command sent (Command).
		protected internal string eqh = "";

		// Text sent to the command's standard input once it runs (Stdin set while no channel is open).
		protected internal string eqi = "";

		// The terminal modes, width, height and whether the size is in pixels.
		protected internal byte[] eqj = new byte[0];

		protected internal int eqo = 80;

		protected internal int eqp = 24;

		protected internal bool eqq = false;

		// StripANSI, and its filter of Stdout and Stderr.
		protected internal bool eqr = false;

		private TV ansiFilter = new TV();

		// The command has exited (its channel closed), or the shell prompt has come.
		protected internal bool N = false;

		// The exit status the server reported for the command; -1 until it does.
		private int exitStatus = -1;

		// Why the last Execute failed (ErrorMessage).
		protected internal string errorMessage = "";

		private ChannelEventSink statusSink = null;

		public ChannelBase(object owner, object parent) : base(owner, parent)
		{
			if (owner is ChannelEventSink)
			{
				statusSink = (ChannelEventSink) owner;
			}
		}

		public virtual void Attach(object data)
		{
			if (data is ChannelEventSink)
			{
				statusSink = (ChannelEventSink) data;
			}
			base.AttachEvents(data);
		}

		public virtual void Detach()
		{
			statusSink = null;
			base.DetachEvents();
		}

		// Reset.
		public override async Task RunReceiveLoopAsync()
		{
			await ResetAsync();
		}

		public virtual async Task ResetAsync()
		{
			await base.RunReceiveLoopAsync();
			E = null;
			eqh = "";
			eqi = "";
			eqj = new byte[0];
			eqo = 80;
			eqp = 24;
			eqq = false;
			eqr = false;
			i();
		}

		/// <summary>
		/// The logon (Connect, SSHLogon): host and port are set, then StartShellAsync runs, which
		/// logs on and, in the shell engine, opens the shell.
		/// </summary>
		public override async Task ConnectToAsync(string host, int port)
		{
			rK(host);
			rC(port);
			await StartShellAsync();
		}

		protected internal virtual async Task StartShellAsync()
		{
			await base.ConnectToAsync(Ks(), Kn());
		}

		/// <summary>
		/// An engine without a shell runs a command sent to it as its own command.
		/// </summary>
		public virtual async Task SendCommandAsync(string command)
		{
			await ExecuteCommandAsync(command);
		}

		/// <summary>Clears what the last command left: the done flag, exit status and error.</summary>
		public new void i()
		{
			N = false;
			exitStatus = -1;
			errorMessage = "";
		}

		/// <summary>The line ending added to a command that lacks it.</summary>
		protected internal string x()
		{
			return "\n";
		}

		public new bool J()
		{
			return eqr;
		}

		public void g(bool stripAnsi)
		{
			eqr = stripAnsi;
		}

		/// <summary>Sends data on the channel of the command or shell.</summary>
		protected internal async Task Rz(byte[] data)
		{
			if (E == null)
			{
				throw new SshException(1001, "Action impossible while not connected.");
			}
			await E.rq(data);
		}

		/// <summary>Runs before the command's standard input is sent; nothing is queued for it here.</summary>
		protected internal new async Task H()
		{
		}

		/// <summary>
		/// Interrupt: the terminal's interrupt character (Ctrl-C) goes to what runs on the open
		/// channel; otherwise a connect still in progress is abandoned.
		/// </summary>
		public override async Task ReenterAsync()
		{
			if (E != null && IsConnected())
			{
				await Rz(new byte[] { 3 });
			}
			else
			{
				await base.ReenterAsync();
			}
		}

		protected internal override async Task<string> HandleRequestAsync(AuthRequest request)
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

			if (request.W("ExitStatus") && request.U())
			{
				return exitStatus.ToString();
			}

			return await base.HandleRequestAsync(request);
		}

		public virtual async Task ExecuteCommandAsync(string command)
		{
			// Captured before the empty-command check and any reconnect, so the finally block only
			// reverses the logon when this call found the connection down and ase was positive.
			bool restoreState = !IsConnected() && ase > 0;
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
					if (!IsConnected())
					{
						await OpenConnection(true);
					}

					// The logon may return before the connection is ready, so flush until it is up
					// before opening the channel.
					while (!IsConnected())
					{
						await ((IConnectionFlush) this).J();
					}

					if (ase == 0)
					{
						c();
					}

					E = await RequestServiceAsync("session");
					await StartServiceAsync(E, "exec", eqh);
					await H();
					// Input in eqi is written only when it is non-empty, and only to this command,
					// then E.Lh() runs after any input is sent.
					if (!ArrayHelper.jQ(eqi))
					{
						await Rz(ArrayHelper.ToBytes(eqi, GetCharset()));
						eqi = "";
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

					errorMessage = message;
					r(new SshException(ex, 1033, message));
				}
			}
			finally
			{
				if (restoreState)
				{
					await OpenConnection(false);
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
				if (!N && !IsConnected())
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

		// The session's events, handed to the hooks the engines override.

		public override async Task SendErrorAsync(int code, string text)
		{
			await base.SendErrorAsync(code, text);
			await RaiseConnectedAsync(code, text);
		}

		public override void NotifyReply(string connectionEvent, int code, string text, string detail)
		{
			base.NotifyReply(connectionEvent, code, text, detail);
			if (statusSink != null)
			{
				statusSink.FireConnectionStatus(connectionEvent, code, text);
			}
		}

		public override async Task ForwardAsync(int code, string text)
		{
			await base.ForwardAsync(code, text);
			await RaiseDisconnectedAsync(code, text);
		}

		public override void NotifyStatus(int code, string text)
		{
			base.NotifyStatus(code, text);
			RaiseError(code, text);
		}

		protected internal override async Task SendChannelDataAsync(Channel channel, SftpPacket packet)
		{
			await ProcessStdoutAsync(eqr ? ansiFilter.W(packet.pH()) : packet.pH());
		}

		// Extended data: type 1 is the standard error of the command or shell.
		protected internal override async Task OnChannelRequestAsync(Channel channel, SftpPacket packet)
		{
			if (packet.pS() == 1)
			{
				RaiseStderr(eqr ? ansiFilter.W(packet.pH()) : packet.pH());
			}
		}

		protected internal override void SendChannelRequest(Channel channel, string requestType, SftpPacket packet, bool[] handled)
		{
			if (ArrayHelper.WQ(requestType, "exit-status"))
			{
				exitStatus = packet.pS();
				handled[0] = true;
				return;
			}
			base.SendChannelRequest(channel, requestType, packet, handled);
		}

		protected internal override async Task SendChannelCloseAsync(Channel channel)
		{
			await base.SendChannelCloseAsync(channel);
			if (channel == E)
			{
				N = true;
			}
		}

		public virtual async Task RaiseConnectedAsync(int code, string text)
		{
		}

		public virtual async Task RaiseDisconnectedAsync(int code, string text)
		{
		}

		public virtual void RaiseError(int code, string text)
		{
		}

		public virtual void RaiseStderr(byte[] data)
		{
		}

		public virtual async Task ProcessStdoutAsync(byte[] data)
		{
		}
	}
}
