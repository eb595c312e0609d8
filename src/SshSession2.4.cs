using SshClient;
using System;
using System.Threading.Tasks;

namespace SshClient
{
	internal abstract partial class SshSession2 : HttpProxyConnection
	{
		public async Task SendStringAsync(string channelName, string text)
		{
			await this.SendDataAsync(channelName, ArrayHelper.ToBytes(text, ((Defaults)this).GetMode()));
		}

		public async Task WriteToChannelAsync(string channelName, byte[] data)
		{
			Channel channel = this.GetChannel(channelName);
			if (this.GetMode() > 0)
			{
				await this.SendKexPacketAsync(channel, data);
			}
			else
			{
				await this.ReceivePacketAsync(channel, data);
			}
		}

		public async Task SendEofAsync(string channelName)
		{
			await this.SendEofAsync(this.GetChannel(channelName));
		}

		public async Task<byte[]> ReadFieldAsync(byte[] data, string name)
		{
			return SshMessageCodec.ReadField(data, name);
		}

		public async Task<byte[]> WriteFieldAsync(byte[] data, string name, string value)
		{
			return SshMessageCodec.WriteField(data, name, value);
		}

		public async Task<string> DecodeStringAsync(byte[] data)
		{
			return SshMessageCodec.DecodeString(data);
		}

		public async Task<string> ReadFieldStringAsync(byte[] data, string name)
		{
			return SshMessageCodec.ReadFieldString(data, name);
		}

		public async Task<byte[]> EncodeStringAsync(string text)
		{
			return SshMessageCodec.EncodeString(text);
		}

		public async Task SendChannelMessageAsync(string channelName, int messageType, byte[] payload)
		{
			SftpPacket packet;
			Channel channel;
			packet = DecodePacketType((byte)messageType);
			if (!channelName.Equals(""))
			{
				channel = this.GetChannel(channelName);
				packet.WriteUInt32(channel.GetRemoteId());
			}
			packet.WriteBytes(payload);
			await this.SendPacketAsync(packet);
		}

		public async Task WriteChannelDataAsync(string channelName, byte[] data)
		{
			Channel channel;
			int length;
			channel = this.GetChannel(channelName);
			if (channel.GetRemoteWindow() > 0L && !channel.IsClosed())
			{
				length = channel.GetSendableLength(data.Length, this.maxPacketSize);
				await this.SendChannelDataAsync(channel, data, 0, length);
				if (length < data.Length)
				{
					channel.QueueData(data, length, data.Length - length);
				}
			}
			else
			{
				channel.QueueData(data, 0, data.Length);
			}
		}

		public async Task SendPacketAsync(SftpPacket packet)
		{
			await this.SendPacketFlagAsync(packet, false);
		}

		public async Task SendPacketFlagAsync(SftpPacket packet, bool resume)
		{
			await this.ProcessPacketAsync(packet, resume, false);
		}

		public async Task ProcessPacketAsync(SftpPacket packet, bool resume, bool isKeyExchange)
		{
			byte[] output = null;
			int length;
			int total;
			int padding;
			SshException pendingError = null;
			await this.sendLock.WaitAsync();
			// Only one packet is framed and written at a time; the lock is dropped while flushing
			// so the current sender can finish, then taken again before isSending is rechecked.
			if (this.isSending)
			{
				this.sendLock.Release();
				while (this.isSending)
				{
					await ((IConnectionFlush)this).FlushAsync();
				}
				await this.sendLock.WaitAsync();
			}
			// A resumed send skips the key-exchange wait, because packets sent during the exchange
			// itself would otherwise wait on the exchange they belong to.
			if (!resume)
			{
				if (!this.IsKexComplete() || this.isReady)
				{
					this.sendLock.Release();
					while (!this.IsKexComplete() || this.isReady)
					{
						// A key-exchange caller cannot wait for key exchange to finish, so it
						// fails with code 1133 instead of looping.
						if (isKeyExchange)
						{
							throw new SshException(1133, "would block, reason: key reExchange");
						}
						await ((IConnectionFlush)this).FlushAsync();
						// If the connection drops while waiting, the packet is abandoned without
						// sending and the disconnect handler runs instead.
						if (!this.IsConnected2())
						{
							this.OnDisconnected();
							return;
						}
					}
					await this.sendLock.WaitAsync();
				}
			}
			// isSending is set while the lock is held, so a second caller either sees it or waits
			// for the lock; every error path below clears it again.
			this.isSending = true;
			this.sendLock.Release();
			try
			{
				await this.SendKeepAliveAsync(isKeyExchange);
			}
			catch (SshException e)
			{
				this.isSending = false;
				throw e;
			}
			this.LogPacket(packet, true);
			length = packet.GetLength();
			total = 0;
			padding = 0;
			try
			{
				if (this.compressor != null)
				{
					int written = 0;
					// The zlib header goes out only once per compressor; the flag records that it
					// has been written.
					if (!this.isRekeying)
					{
						Array.Copy(ZlibHeader, 0, this.compressionBuffer, 0, ZlibHeader.Length);
						written += ZlibHeader.Length;
						this.isRekeying = true;
					}
					byte[] data = packet.GetBuffer();
					// Compression starts after the 5-byte header, that is the 4-byte length and 1
					// padding byte, and feeds at most 65530 bytes per block.
					int offset = 5;
					int chunk = 0;
					while (offset < length)
					{
						this.compressor.ResetBlock();
						chunk = length - offset < 65530 ? length - offset : 65530;
						this.compressor.SetInput(data, offset, chunk);
						do
						{
							// When the output buffer is full it grows by 64 KiB, keeping the bytes
							// already written, before deflate continues.
							if (this.compressionBuffer.Length == written)
							{
								byte[] grown = new byte[written + 65536];
								Array.Copy(this.compressionBuffer, 0, grown, 0, written);
								this.compressionBuffer = grown;
							}
							this.compressor.BeginDeflate();
							written += await this.compressor.DeflateAsync(this.compressionBuffer, written, this.compressionBuffer.Length - written);
						}
						while (!this.compressor.IsBlockDone());
						written += this.compressor.FinishBlock(this.compressionBuffer, written, this.compressionBuffer.Length - written);
						offset += chunk;
					}
					// The length becomes the 5 header bytes plus the compressed bytes, so the
					// padding below is computed from the compressed size.
					length = 5 + written;
				}
				if (this.HasAeadEncryptor())
				{
					// The 16 at the end is the authentication tag. For example, with length 21 and
					// block size 16: 4 + RoundUp(25, 16) = 32, then + 16 gives a total of 52.
					total = 4 + ArrayHelper.RoundUp(Math.Max(length + 4, 16), this.ClientBlockSize) + 16;
					// In that example padding is 52 - 21 - 16 = 15, which fits in the single
					// padding-length byte.
					padding = total - length - 16;
					output = new byte[total];
					ArrayHelper.WriteUInt(total - 4 - 16, output, 0, 4);
					output[4] = (byte)padding;
					if (this.compressor != null)
					{
						Array.Copy(this.compressionBuffer, 0, output, 5, length - 5);
					}
					else
					{
						packet.CopyTo(5, length - 5, output, 5);
					}
					CipherFactory.FillRandom(output, total - padding - 16, padding);
					((PacketCipher)this.encryptor).DecryptPacket(this.encryptCounter, output, 0, output.Length, output, 0);
				}
				else
				{
					if (this.ServerKeysReceived)
					{
						// In this mode the 4-byte length field is left out of block rounding, so
						// only the bytes after it are rounded up and then 4 is added back.
						int blocks = ArrayHelper.RoundUp(Math.Max(length - 4 + 4, 12), this.ClientBlockSize);
						total = blocks + 4;
					}
					else
					{
						total = ArrayHelper.RoundUp(Math.Max(length + 4, 16), this.ClientBlockSize);
					}
					// Random padding fills the space from the end of the payload to total, and
					// RekeyCount extra bytes are reserved after it for the MAC.
					padding = total - length;
					output = new byte[total + this.RekeyCount];
					ArrayHelper.WriteUInt(total - 4, output, 0, 4);
					output[4] = (byte)padding;
					if (this.compressor != null)
					{
						Array.Copy(this.compressionBuffer, 0, output, 5, length - 5);
					}
					else
					{
						packet.CopyTo(5, length - 5, output, 5);
					}
					CipherFactory.FillRandom(output, total - padding, padding);
					if (this.encryptor != null && this.ServerKeysReceived)
					{
						this.TransformCtr(this.encryptor, this.encryptCounter, output, 4, total - 4, output, 4);
					}
					// The MAC covers the 4-byte sequence number followed by the whole unencrypted
					// packet, and only its first RekeyCount bytes are appended.
					if (this.ServerHostKey != null)
					{
						this.ServerHostKey.Initialize();
						byte[] sequence = ArrayHelper.IntToBytes(this.PacketSequence);
						this.ServerHostKey.TransformBlock(sequence, 0, sequence.Length, sequence, 0);
						this.ServerHostKey.TransformBlock(output, 0, total, output, 0);
						this.ServerHostKey.TransformFinalBlock(new byte[0], 0, 0);
						Array.Copy(CipherFactory.GetHash(this.ServerHostKey), 0, output, total, this.RekeyCount);
					}
					else if (this.macEngine != null)
					{
						this.macEngine.Update(output, 0, total);
						this.macEngine.Append(ArrayHelper.IntToBigEndian(this.PacketSequence));
						Array.Copy(this.macEngine.Final(), 0, output, total, this.RekeyCount);
					}
					// Without ServerKeysReceived the whole packet, length field included, is
					// encrypted after the MAC is computed; with it, only the bytes after the
					// length field were encrypted before the MAC.
					if (this.encryptor != null && !this.ServerKeysReceived)
					{
						this.TransformCtr(this.encryptor, this.encryptCounter, output, 0, total, output, 0);
					}
				}
			}
			catch (Exception ex)
			{
				string message = "Error encrypting packet: " + SshException.GetMessage(ex);
				try
				{
					await this.ShutdownAsync(false, false);
				}
				finally
				{
					this.isSending = false;
					BufferPool.Release(this.sendBuffer);
				}
				throw new SshException(ex, 1014, message);
			}
			try
			{
				if (isKeyExchange)
				{
					await this.WriteBufferAsync(output, total + this.RekeyCount);
				}
				else
				{
					await this.WriteSegmentAsync(output, 0, total + this.RekeyCount, 1);
				}
			}
			catch (Exception ex)
			{
				// Code 135 from the write is held and thrown only after the sequence number
				// advances, so later packets keep a sequence that matches the peer.
				if (ex is SshException && ((SshException)ex).GetCode() == 135)
				{
					pendingError = (SshException)ex;
				}
				else
				{
					try
					{
						await this.ShutdownAsync(false, false);
					}
					finally
					{
						this.isSending = false;
					}
					string message = "Error sending packet: " + SshException.GetMessage(ex);
					throw new SshException(ex, 1000, message);
				}
			}
			// The sequence number moves on once per packet written, and the MAC input depends on
			// it.
			this.PacketSequence++;
			this.isSending = false;
			if (this.ConnectionState == 4)
			{
				this.transferredBytes += total;
			}
			if (pendingError != null)
			{
				throw pendingError;
			}
			BufferPool.Release(this.sendBuffer);
		}
	}
}
