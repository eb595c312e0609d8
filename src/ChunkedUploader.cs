/*
 * Buffers outgoing bytes in two queues, a pending buffer filled by EnqueueAsync and a send buffer
 * filled by SendDataAsync, each locked on its own buffer object. PumpAsync drains both queues.
 * FlushPendingAsync writes pending bytes under flushLock and then tells SendPendingAsync whether
 * that queue is below flushThreshold. SendBufferedAsync hands the send buffer to SendChunkAsync
 * and calls SetEnabledAsync(true) once it falls below the threshold, while SendDataAsync calls
 * SetEnabledAsync(false) above it. An SshException with code 135 turns off one drain path until it
 * is set again.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace SshClient
{
	internal abstract class ChunkedUploader : HttpProxyConnection
	{
		protected internal abstract System.Threading.Tasks.Task SendPendingAsync(bool hasCapacity);

		protected internal abstract System.Threading.Tasks.Task SendChunkAsync(byte[] data);

		private ByteWriter sendBuffer = new ByteWriter();
		private ByteWriter pendingBuffer = new ByteWriter();
		/// <summary>
		/// The default is 16777216 bytes (2^24); both buffers are checked against this value.
		/// </summary>
		private int flushThreshold = 16777216;
		private int timeout = 60;
		/// <summary>
		/// Set only while FlushPendingAsync runs, so an overlapping call returns at once instead of
		/// queuing.
		/// </summary>
		private bool flushing = false;
		/// <summary>
		/// While false, FlushPendingAsync does nothing; error 135 clears it, and ShutdownAsync2 or
		/// SetRetryOnError sets it again.
		/// </summary>
		private bool retryOnError = true;
		/// <summary>
		/// While false, SendBufferedAsync returns immediately and leaves the send buffer untouched.
		/// </summary>
		private bool batching = true;
		private int running = 0;
		/// <summary>
		/// Single-slot semaphore that makes ShutdownAsync2 wait until any pending write in progress
		/// has finished.
		/// </summary>
		private System.Threading.SemaphoreSlim flushLock = new System.Threading.SemaphoreSlim(1, 1);

		public ChunkedUploader(object parent, System.Net.Sockets.Socket socket, object options) : base(parent, socket, options)
		{
		}


		public void SetRunning(bool value)
		{
			if (value)
			{
				running = 1;
			}
			else
			{
				running = 0;
			}
		}

		public bool IsRunning()
		{
			return running == 1;
		}

		public void SetFlushThreshold(int value)
		{
			flushThreshold = value;
		}

		public override int GetTimeout()
		{
			return timeout;
		}

		public override void SetTimeout(int value)
		{
			timeout = value;
		}

		public void SetBatching(bool value)
		{
			batching = value;
		}

		public void SetRetryOnError(bool value)
		{
			retryOnError = value;
		}

		private void AppendPending(byte[] data)
		{
			lock (pendingBuffer)
			{
				pendingBuffer.E(data);
			}
		}

		private void AppendSend(byte[] data)
		{
			lock (sendBuffer)
			{
				sendBuffer.E(data);
			}
		}

		protected internal virtual async System.Threading.Tasks.Task FlushPendingAsync()
		{
			if (flushing)
			{
				return;
			}

			if ((IsConnected()))
			{
				if (retryOnError)
				{
					flushing = true;
					byte[] buffer = null;

					lock (pendingBuffer)
					{
						// The snapshot is taken under the lock so EnqueueAsync can keep appending
						// during the write; length records how much was taken.
						buffer = pendingBuffer.c();
					}
					int length = buffer.Length;
					try
					{
						await flushLock.WaitAsync();
						if (!((buffer == null) || (buffer.Length == 0)))
						{
							await WriteBytesAsync(buffer);
						}
					}
					catch (SshException e)
					{
						// On code 135, retry is switched off and length is replaced by
						// GetAvailableBytes(), and that count is used in the trim below.
						if (e.d() == 135)
						{
							retryOnError = false;
							length = GetAvailableBytes();
						}
						else
						{
							throw e;
						}
					}
					finally
					{
						flushing = false;
						flushLock.Release();
					}
					lock (pendingBuffer)
					{
						if (length == pendingBuffer.J())
						{
							pendingBuffer.b();
						}
						else
						{
							pendingBuffer.r(0, length);
						}
					}
					// Passes true while the pending queue is under flushThreshold, letting the
					// subclass decide whether to accept more.
					await SendPendingAsync((pendingBuffer.J() < flushThreshold));
					buffer = null;
				}
			}
		}

		protected internal virtual async System.Threading.Tasks.Task SendBufferedAsync()
		{
			if (!batching)
			{
				return;
			}
			byte[] buffer = null;
			int length = -1;
			try
			{
				lock (sendBuffer)
				{
					buffer = sendBuffer.c();
					length = buffer.Length;
				}
				if (!((buffer == null) || (buffer.Length == 0)))
				{
					await SendChunkAsync(buffer);
				}
			}
			catch (SshException e)
			{
				if (e.d() == 135)
				{
					batching = false;
				}
				else
				{
					throw e;
				}
			}
			lock (sendBuffer)
			{
				sendBuffer.r(0, length);
			}
			// Only when the send queue is back under the threshold and the connection is up with
			// IsCertValid false is SetEnabledAsync(true) called.
			if ((sendBuffer.J() < flushThreshold))
			{
				if (((IsConnected()) && (!IsCertValid())))
				{
					await SetEnabledAsync(true);
				}
			}
			buffer = null;
		}

		public async System.Threading.Tasks.Task PumpAsync()
		{
			// The comparison picks which drain runs first; on a tie the send buffer is drained
			// first.
			if (pendingBuffer.J() > sendBuffer.J())
			{
				await FlushPendingAsync();
				await SendBufferedAsync();
			}
			else
			{
				await SendBufferedAsync();
				await FlushPendingAsync();
			}
		}

		public async System.Threading.Tasks.Task EnqueueAsync(byte[] data)
		{
			// Data arriving while neither connected nor connecting is not buffered at all.
			if (((IsConnected()) || (IsConnecting())))
			{
				AppendPending(data);
				await SendPendingAsync((pendingBuffer.J() < flushThreshold));
			}
		}

		public bool IsPendingEmpty()
		{
			return (pendingBuffer.J() == 0);
		}

		public bool IsSendEmpty()
		{
			return (sendBuffer.J() == 0);
		}

		public override async System.Threading.Tasks.Task SendDataAsync(byte[] data, bool flushAfter)
		{
			AppendSend(data);
			// Past the threshold, and only when connected with IsCertValid true,
			// SetEnabledAsync(false) is called before the data goes to the base send.
			if (sendBuffer.J() > flushThreshold)
			{
				if (((IsConnected()) && (IsCertValid())))
				{
					await SetEnabledAsync(false);
				}
			}
			await base.SendDataAsync(data, flushAfter);
		}

		public override async System.Threading.Tasks.Task ShutdownAsync2()
		{
			// retryOnError is re-armed inside the lock, so no flush can observe the change
			// halfway.
			await flushLock.WaitAsync();
			SetRetryOnError(true);
			await base.ShutdownAsync2();
			flushLock.Release();
		}

		internal override async System.Threading.Tasks.Task ReceiveAsync(int count)
		{
			await base.ReceiveAsync(count);
		}
	}
}
