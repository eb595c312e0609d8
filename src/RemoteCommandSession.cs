/*
 * Passes a channel's connect, disconnect, error, stdout and stderr events to a ChannelEventSink.
 * The sink comes from the owner, set at construction or on Attach and cleared on Detach. While no
 * sink is set, events are dropped.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace SshClient
{
	internal sealed class RemoteCommandSession : ChannelBase
	{
		/// <summary>
		/// Stays null unless the owner is a ChannelEventSink; every event method checks it first.
		/// </summary>
		private ChannelEventSink listener = null;

		public RemoteCommandSession(object owner, object config) : base(owner, config)
		{
			if (owner is ChannelEventSink outputListener)
			{
				listener = outputListener;
			}

			eqr = false;
		}

		public async override Task ResetAsync()
		{
			await base.ResetAsync();
			// Cleared after the base reset completes, restoring its value from construction.
			eqr = false;
		}

		public override void Attach(object owner)
		{
			if (owner is ChannelEventSink outputListener)
			{
				listener = outputListener;
			}

			base.Attach(owner);
		}

		public override void Detach()
		{
			// The sink is cleared before base.Detach runs, so any event raised from then on is
			// dropped.
			listener = null;
			base.Detach();
		}

		public async override Task RaiseConnectedAsync(int code, string text)
		{
			if (listener != null)
			{
				listener.FireConnected(code, text);
			}
		}

		public async override Task RaiseDisconnectedAsync(int code, string text)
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

		/// <summary>
		/// Output bytes go to the sink unchanged.
		/// </summary>
		public async override Task ProcessStdoutAsync(byte[] data)
		{
			if (listener != null)
			{
				listener.FireStdout(data);
			}
		}
	}
}
