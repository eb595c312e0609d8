using System;
using System.Threading.Tasks;

namespace SshClient
{
	internal sealed class ChannelHandler : ChunkedUploader
	{
		private Channel ldChannel_ = null;
		private ChannelEventSink2 lobjShellSocket_ = null;

		public ChannelHandler(object createParam, object controlParam, Channel channel, ChannelEventSink2 shellSocket) : base(createParam, controlParam)
		{
			// Binds the channel and sink before ApplyWindowSize, so the base class already sees
			// them when the window is set to 0.
			Attach(channel, shellSocket);
			ApplyWindowSize(0);
		}

		public void Attach(Channel channel, ChannelEventSink2 shellSocket) {
			ldChannel_ = channel;
			lobjShellSocket_ = shellSocket;
		}

		public Channel GetChannel() {
			return ldChannel_;
		}

		/// <summary>
		/// False while no sink is attached; otherwise requires key exchange done and IsConnected3
		/// false.
		/// </summary>
		protected internal bool IsHostReady() {
			return lobjShellSocket_ == null ? false : lobjShellSocket_.IsKexComplete() && !lobjShellSocket_.IsConnected3();
		}

		protected internal override async Task SendPendingAsync(bool value)
		{
			// Skips a closed or missing channel, and skips a call when LE already equals the
			// requested state.
			if (!(ldChannel_ != null && !ldChannel_.Lq()) ||
				ldChannel_.LE() == value)
				return;

			await ldChannel_.rr(value);
		}

		protected internal override async Task SendBufferedAsync()
		{
			// Nothing is flushed while compression is on, while the channel is missing or closed,
			// or before the host is ready.
			if (lobjShellSocket_ != null && lobjShellSocket_.GetCompressionEnabled() ||
				!(ldChannel_ != null && !ldChannel_.Lq()) || !IsHostReady())
				return;

			await base.SendBufferedAsync();

			return;
		}

		protected internal override async Task SendChunkAsync(byte[] data)
		{
			if (ldChannel_ == null || ldChannel_.Lq())
				return;

			await ldChannel_.rq(data);
		}

		public override async Task SendErrorAsync(int signedRequests, string authorizationHeader)
		{
			await base.SendErrorAsync(signedRequests, authorizationHeader);

			// Zero means no error; the sink hears of it only while not connected.
			if (signedRequests != 0 && !IsConnected())
				lobjShellSocket_.NotifyStatus(signedRequests, authorizationHeader);

			return;
		}
	}
}
