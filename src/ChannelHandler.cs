using System;
using System.Threading.Tasks;

namespace SshClient
{
	internal sealed class ChannelHandler : ChunkedUploader
	{
		private Channel ldChannel_ = null;
		private ChannelEventSink2 lobjShellSocket_ = null;

		/// <summary>
		/// socket is the accepted connection of a local client; the channel may be attached later.
		/// </summary>
		public ChannelHandler(object createParam, System.Net.Sockets.Socket socket, object controlParam, Channel channel, ChannelEventSink2 shellSocket) : base(createParam, socket, controlParam)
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

			await ldChannel_.WriteAsync(data, 0, data.Length);
		}

		/// <summary>
		/// DataIn: the bytes from the client are buffered, reported to the sink and sent on the
		/// channel once it is open, waiting for its remote window. The wait keeps the channel's
		/// queue out of use: the receive thread drains that queue on window adjusts at the same time.
		/// A line comes without its end, which the channel carries on as the client sent it.
		/// </summary>
		public override async Task SendDataAsync(byte[] data, bool flag)
		{
			await base.SendDataAsync(data, flag);
			if (flag)
				await base.SendDataAsync(recordLayer.lineEnd, false);
			if (lobjShellSocket_ != null)
				lobjShellSocket_.FireDataIn(this, data, flag);
			await SendBufferedAsync();
		}

		/// <summary>
		/// ReadyToSend: the socket takes data again, so what waits for the client goes on.
		/// </summary>
		public override async Task ShutdownAsync2()
		{
			await base.ShutdownAsync2();
			await FlushPendingAsync();
		}

		/// <summary>Disconnected and Error of this connection go to the sink.</summary>
		public override async Task ForwardAsync(int code, string text)
		{
			await base.ForwardAsync(code, text);
			if (lobjShellSocket_ != null)
				await lobjShellSocket_.FireDisconnectedAsync(this, code, text);
		}

		public override void NotifyStatus(int code, string text)
		{
			if (lobjShellSocket_ != null)
				lobjShellSocket_.FireError(this, code, text);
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
