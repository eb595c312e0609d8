using System;
using System.Threading.Tasks;
using System.Collections;

namespace SshClient {
#pragma warning disable

internal abstract partial class SshSession2 : HttpProxyConnection {
	protected internal virtual async Task<bool> HandlePacketAsync(SftpPacket packet) {
		Channel channel = null;

		//Reset the keep-alive deadline.
		this.keepAliveDeadline = SshClient.Clock.E() + this.GetKeepAliveInterval() * 1000;
		this.keepAliveMissed = 0;

		//If a rekey was initiated, and the message received is not SSH_MSG_KEXINIT, leave it unhandled.
		if (this.isReady && SshSession2.ReadMessageType(packet) == 20) {
			// A KEXINIT during rekey puts the state back to 0 so the case-20 branch below accepts
			// it instead of throwing.
			this.esh = 0;
			this.isReady = false;
		}
		else if (this.isReady) {
			// Any other message during rekey is left to the caller, which may queue it and replay
			// it later.
			return false;
		}

		//Parse the received message.
		switch (SshSession2.ReadMessageType(packet)) {

			case 94:
				if (this.esh != 4) return false;
				channel = await this.ReadPacketAsync(packet, true);
				if (channel != null) {
					if (channel.d() > 0) channel.o(SshClient.Clock.E() + channel.d() * this.ash);

					await this.SendChannelDataAsync(channel, packet);
				}
				break;

			case 93:
				channel = await this.ReadPacketAsync(packet, false);
				if (channel != null) await this.SendWindowAdjustAsync(channel, packet.pS());
				break;

			case 98:
				channel = await this.ReadPacketAsync(packet, true);
				if (channel != null) {
					string requestName = packet.pr();
					bool wantReply = packet.T();
					bool[] handled = new bool[1];

					//keepalive is used to keep the connection alive, and is a request, not a channel.
					bool isKeepAlive = ArrayHelper.WQ(requestName, "keepalive@openssh.com");

					// A winadj request on a closed session only clears rekeyByteLimit. It stays unhandled, so
					// if a reply is wanted it gets Channel Failure.
					if (this.isClosed && ArrayHelper.WQ(requestName, "winadj@putty.projects.tartarus.org")) this.rekeyByteLimit = 0;
					else if (isKeepAlive) handled[0] = true;
					else this.SendChannelRequest(channel, requestName, packet, handled);

					if (wantReply) {
						SftpPacket reply = null;

						//If the request was handled, reply with Channel Success.
						if (handled[0]) reply = SshSession2.DecodePacketType(99);

						//Otherwise, send Channel Failure.
						else reply = SshSession2.DecodePacketType(100);

						reply.rp(channel.Ld());
						await channel.rY(reply);
						reply = null;
					}
					// Handling runs after the reply is sent, so the reply keeps its place ahead of
					// anything the handler sends. Keepalive skips this because it only needs the
					// reply.
					if (handled[0] && !isKeepAlive) this.HandleChannelRequest(channel, requestName, packet);
				}
				break;

			case 95:
				channel = await this.ReadPacketAsync(packet, true);
				if (channel != null) {
					await this.OnChannelRequestAsync(channel, packet);
				}
				break;

			case 96:
				channel = await this.ReadPacketAsync(packet, false);
				if (channel != null) {
					this.LogInfo("Reached end of data channel [" + channel.F() + "].");
					await this.OnChannelClosedAsync(channel);
				}
				// Session-level data is only accepted once key exchange has finished (state 4).
				// Earlier channel data is left unhandled.
				break;

			case 20:
				// A KEXINIT in state 4 is started by the server. Local state is torn down before
				// the exchange is handled. In states 1 to 3 it breaks the protocol.
				if (this.esh == 4) {
					this.LogInfo("Server requested renegotiation of SSH session keys. Beginning key exchange.");
					await this.DisconnectAsync2();
				}
				else if (this.esh != 0) {
					throw new SshException(13003, "Received unexpected message SSH_MSG_KEXINIT during kex exchange.");
				}
				await this.HandleKexMessageAsync(packet);
				this.esh = 1;
				break;

			case 21:
				// NEWKEYS is only valid at the end of an exchange, in state 3.
				if (this.esh != 3) {
					throw new SshException(13003, "Received unexpected message SSH_MSG_NEWKEYS.");
				}

				this.Disconnect();
				if (this.esi) await this.ConnectAsync3();
				this.LogInfo("Key exchange complete.");

				//If we are using zlib@openssh.com, setup zlib algorithms and activate them.
				if (this.evh && this.euf.Equals("zlib@openssh.com")) await this.StartAsync2();
				this.esh = 4;
				this.rekeyByteCounter = 0;
				await this.ReceivePacketsAsync(2);

				IEnumerator enumerator = BufferPool.y(this.channels.Values);
				// Channels whose LN() is zero or negative after rekey are disposed. The others
				// stay open.
				while (enumerator.MoveNext()) {
					Channel current = (Channel)enumerator.Current;
					if (current.LN() <= 0) await this.DisposeChannelAsync(current);
				}
				// Messages queued during the exchange are replayed only once state 4 is set, so
				// they are not turned away again.
				await this.ReadLoopAsync();
				break;

			case 97:
				channel = await this.ReadPacketAsync(packet, false);
				if (channel != null) {
					await this.SendEofAsync(channel);
					// Only its own entry: once its CLOSE is out, its id may name a channel opened since.
					lock (this.channels.SyncRoot) if (this.channels[channel.r().ToString()] == channel) this.channels.Remove(channel.r().ToString());
					this.LogInfo("SSH channel [" + channel.F() + "] closed.");
					await this.SendChannelCloseAsync(channel);
				}
				break;

			case 90:
				if (!this.evh) return false;
				await this.ProcessPacketAsync(packet);
				try {
					//The remote channel listener, if the channel was accepted (a refused one was never added).
					channel = (Channel)BufferPool.w(this.channels, this.nextChannelId.ToString());

					//If a max packet size was specified, use it.
					if (channel != null && this.GetSendWindow() > 0) {
						channel.r(this.GetSendWindow());
						channel.o(SshClient.Clock.E() + channel.d() * this.ash);
					}
				}
				catch (SshException error) {
					this.RaiseError(error);
				}
				//If the listener was successful, add it to our array and notify the application.
				if (channel != null) this.OnChannelOpened(channel);
				break;

			case 1:
				int reasonCode = packet.pS();
				string description = packet.pr();
				packet.pr();
				this.LogInfo("Disconnected: [" + reasonCode + "] " + description);
				await this.S(false, false);
				break;

			case 2:
				break;

			case 80:
				int position = packet.r();
				string globalRequest = packet.pr();
				bool replyWanted = packet.T();
				if (ArrayHelper.WQ(globalRequest, "keepalive@openssh.com")) {
					if (replyWanted) {
						// Global keepalive gets REQUEST_FAILURE (82). Any reply proves the client
						// is alive.
						SftpPacket failure = SshSession2.DecodePacketType(82);
						await this.SendPacketAsync(failure);
						failure = null;
					}
				}
				else {
					// Other global requests rewind the packet so the caller can parse it from the
					// start.
					packet.L(position);
					return false;
				}
				break;

			case 7:
				int count = packet.pS();
				int index = 0;
				while (index < count) {
					string name = packet.pr();
					string value = packet.pr();
					// Only server-sig-algs is kept. Other extensions are read only to move through
					// the packet.
					if (name.Equals("server-sig-algs")) {
						this.evu = value;
						if (this.verbosity >= 2) {
							string[] algorithms = ArrayHelper.U(this.evu, ",", true);
							this.LogMessage(2, "Reading remote enabled public key signature algorithms: \r\n        " + ArrayHelper.Ws(algorithms, ",\r\n        "));
							algorithms = null;
						}
					}
					index++;
				}
				break;

			default:
				return false;
		}
		return true;
	}

	private async Task ReadLoopAsync() {
		int index = 0;
		while (index < this.packetQueue.Count) {
			SftpPacket queued = (SftpPacket)this.packetQueue[index];
			// A message no handler takes stays queued for the caller waiting on it (an unclaimed
			// REQUEST_FAILURE is dropped); replay goes on with the messages behind it.
			if (await this.HandlePacketAsync(queued) == false && SshSession2.ReadMessageType(queued) != 82) index++;
			else this.packetQueue.RemoveAt(index);
		}
	}

	//Reset the compression components and flush pending output.
	protected internal async Task StartAsync2() {
		this.inflater = new DecompressorState();
		// Fresh 64 KiB buffers go with the fresh compressor and decompressor states, so no old
		// stream state carries over.
		this.inflateBuffer = new byte[65536];
		this.zlibHeaderRead = false;
		this.compressor = new CompressorState();
		this.compressionBuffer = new byte[65536];
		this.zlibHeaderWritten = false;
		if (this.incomingData.J() > 0) {
			await this.SendDataAsync(this.incomingData.c(), false);
			this.incomingData.b();
		}
		await this.SetEnabledAsync(true);
	}
}

}
