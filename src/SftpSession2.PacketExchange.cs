/*
 * Runs SFTP requests as small state machines over one shared channel, with request.Retries holding
 * the current state number. Each step sends a packet through ReadBytesAsync, which stamps it with
 * a request id that the step then queues on the request. A later call checks the matching queued
 * reply with WriteChunkAsync and removes both queue heads together. State 99 marks a finished
 * request, which is also removed; ProcessRequestAsync keeps calling StartSessionAsync until that
 * state is reached. InitializeAsync must run first: it binds the endpoint and clears the shared
 * packet collections.
 */
using System;
using System.Threading.Tasks;

namespace SshClient {

	internal sealed partial class SftpSession2 : ScpCommandBase {

		/// <summary>
		/// Moves a download on by one step per call. Returns false when the reply it needs has not
		/// arrived yet, and true otherwise. State 0 goes to opening (1) when there is no SessionId
		/// yet, and straight to reading (3) when there is one.
		/// </summary>
		private async Task<bool> DownloadStepAsync(SftpSessionState request) {
			int state = request.Retries;

			if (state == 0) {
				if (request.SessionId == null) {
					request.Retries = 1;
					state = 1;
				} else {
					request.Retries = 3;
					state = 3;
				}
			}
			switch (state) {
				case 1: {
					SftpPacket openPacket = SftpPacketFactory.N(request.HostName, request.UserName, request.SentCount, request.BytesReceived, protocolVersionNumber, priority, preserveTimes, isCompressed, "\\", ((ProtocolBase) LI()).r());
					int requestId = await ReadBytesAsync(openPacket);

					request.EnqueueRequestId(requestId);
					request.Retries = 2;
					break;
				}
				case 2: {
					// Nothing queued yet, so the caller has to try again later.
					if (request.PacketCount() == 0) {
						return false;
					}
					int requestId = request.PeekRequestId();
					bool opened = true;
					SftpPacket response = request.PeekPacket();
					SshException error = null;

					try {
						await WriteChunkAsync(response, 102, 0, requestId, "Open remote file");
					} catch (SshException ex) {
						error = ex;
					}
					// A failed open is retried from state 1 after awaiting b. Counts 1 to 5 retry,
					// and the sixth consecutive failure rethrows.
					if (error != null) {
						opened = false;
						await b(request.HostName, request.UserName);
						request.ExchangeCount++;
						if (request.ExchangeCount > 5) throw error;
					}
					if (opened) {
						request.ExchangeCount = 0;
						request.SessionId = response.pH();
					}
					// Both heads are removed on success and on failure, so the next id stays
					// paired with the next packet.
					request.RemoveRequestId();
					request.RemovePacket();
					if (opened) request.Retries = 3; else request.Retries = 1;
					if (opened) b(request.HostName + request.UserName, true, request.SessionId);
					break;
				}
				case 3:
					// Keeps at most 5 reads outstanding and stops once Timeout bytes have been
					// requested. Example: chunkSize 32768, Timeout 50000, BytesSent 0,
					// BytesReceived 32768 gives a last chunk of 17232, and then the loop ends.
					while (request.RequestIdCount() < 5 && request.BytesReceived - request.BytesSent < request.Timeout) {
						int chunkLength = (int) (chunkSize < request.Timeout + request.BytesSent - request.BytesReceived ? chunkSize : request.Timeout + request.BytesSent - request.BytesReceived);
						SftpPacket readPacket = SftpPacketFactory.CreateReadPacket(request.SessionId, request.BytesReceived, chunkLength);
						int requestId = await ReadBytesAsync(readPacket);

						// BytesReceived advances by the requested length when the read is sent,
						// not when data arrives.
						request.BytesReceived += chunkLength;
						request.EnqueueRequestId(requestId);
					}
					request.Retries = 4;
					break;
				case 4: {
					if (request.PacketCount() == 0) {
						return false;
					}
					int requestId = request.PeekRequestId();

					// Leaves both queues untouched and waits when the head id is below F(1) of the
					// head packet.
					if (requestId < request.PeekPacket().F(1)) {
						return false;
					}
					SftpPacket response = request.PeekPacket();

					await WriteChunkAsync(response, 103, 1, requestId, "Read remote file");
					// Only type 103 replies add data: the length is passed to b with InitialVector
					// and the current MaxPacketSize, and MaxPacketSize then grows by it. A status
					// 101 reply with code 0 or 1 adds nothing.
					if (response.r(0) == 103) {
						int length = response.pS();

						response.b(request.InitialVector, request.MaxPacketSize, length);
						request.MaxPacketSize += length;
					}
					request.RemovePacket();
					request.RemoveRequestId();
					// Once every outstanding read is answered, the download finishes if
					// MaxPacketSize or the requested total has reached Timeout; otherwise it goes
					// back to state 3 to request more.
					if (request.RequestIdCount() == 0) {
						if (request.MaxPacketSize == request.Timeout || request.BytesReceived - request.BytesSent == request.Timeout) {
							request.Retries = 99;
							RemoveOperation(request);
						} else {
							request.Retries = 3;
						}
					}
					break;
				}
			}
			return true;
		}

		/// <summary>
		/// Runs a one-off request of kind 22 through ProcessRequestAsync. The path goes in through
		/// HostName and the result comes back in the same field.
		/// </summary>
		private async Task<string> ResolveSymlinkTargetAsync(string path) {
			SftpSessionState request = CreateRequest(22);

			request.HostName = path;
			await ProcessRequestAsync(request);
			return request.HostName;
		}

		/// <summary>
		/// State 0 sends HostName, adding the priority byte only when Priority is 2 or 3. State 2
		/// flushes while no reply is queued, otherwise it reads the new name. Any exception is
		/// stored, reported to serverEndpoint and ends the request, and ProcessRequestAsync then
		/// rethrows it.
		/// </summary>
		private async Task CanonicalizePathStepAsync(SftpSessionState request) {
			int state = request.Retries;

			try {
				if (state == 0) {
					SftpPacket packet = SftpPacketFactory.x((byte) 16);

					packet.E(request.HostName, ((ProtocolBase) LI()).r());
					if (request.Priority == 2 || request.Priority == 3) {
						packet.rq((byte) request.Priority);
					}
					int requestId = await ReadBytesAsync(packet);

					request.EnqueueRequestId(requestId);
					request.Retries = 2;
					state = 2;
				}
				if (state == 2) {
					if (request.PacketCount() == 0) {
						await ((IConnectionFlush) LI()).J();
					} else {
						int requestId = request.PeekRequestId();
						SftpPacket response = request.PeekPacket();

						await WriteChunkAsync(response, 104, 2, requestId, "Canonicalize path");
						request.RemoveRequestId();
						request.RemovePacket();
						// F(5) equal to 2 becomes error 1106, "path does not exist".
						if (response.F(5) == 2) {
							throw new SshException(1106, "Cannot resolve path \"" + request.HostName + "\": path does not exist.");
						}
						// The value from pS() is discarded; the call is made before rK reads the
						// name.
						response.pS();
						request.HostName = response.rK(((ProtocolBase) LI()).r());
						// AlgorithmNames.ffh is appended only when missing, so it is never
						// doubled.
						if (!request.HostName.EndsWith(AlgorithmNames.ffh, StringComparison.Ordinal)) {
							request.HostName = request.HostName + AlgorithmNames.ffh;
						}
						request.Retries = 11;
					}
				}
			} catch (Exception ex) {
				request.LastException = ex as SshException ?? new SshException(ex);
				serverEndpoint.ReportError(request.GroupName, request.LastException.d(), request.LastException.a(), request.LocalPath, request.UserName);
				request.Retries = 11;
			}
			// State 11 is the shared exit for success and failure and is turned into 99 here.
			if (request.Retries == 11) {
				request.Retries = 99;
				RemoveOperation(request);
			}
		}

		/// <summary>
		/// Acts only in state 2 with a reply queued. It accepts type 101 with result 0 and then
		/// removes the operation.
		/// </summary>
		private async Task CloseHandleStepAsync(SftpSessionState request) {
			if (request.Retries == 2) {
				if (request.PacketCount() != 0) {
					SftpPacket response = request.PeekPacket();

					await WriteChunkAsync(response, 101, 0, request.PeekRequestId(), "Close file handle");
					request.RemoveRequestId();
					request.RemovePacket();
					RemoveOperation(request);
				}
			}
		}

		/// <summary>
		/// Flushes until IsKexComplete before sending. On the client side it assigns
		/// ++sequenceNumber at offset 5 unless byte 4 is 1; otherwise it returns 0. The finally
		/// block logs the packet as outgoing even when the send fails.
		/// </summary>
		private async Task<int> ReadBytesAsync(SftpPacket packet) {
			while (!LI().IsKexComplete()) {
				if (LI() != null) {
					await ((IConnectionFlush) LI()).J();
				}
			}
			int requestId = 0;

			try {
				// The length prefix excludes its own 4 bytes, so a 13-byte packet gets 9.
				packet.c(0, packet.S() - 4);
				if (isClientSide && packet.r(4) != 1) {
					requestId = ++sequenceNumber;
					packet.c(5, requestId);
				}
				await m(packet.V(), 0, packet.S());
				return requestId;
			} finally {
				if (isClientSide) {
					if (LI() is ExecutionContext) {
						((ExecutionContext) LI()).J(packet, true);
					} else {
						((TransferSession) LI()).LogPacket(packet, true);
					}
				} else {
					if (listenerInfo != null) listenerInfo.RB(packet, true);
				}
				BufferPool.d(boundSource);
			}
		}

		/// <summary>
		/// Except for type 2, the reply id must equal requestId, or error 1105 is thrown. An
		/// expectedResult of -1 skips the type and status checks. Type 101 passes when its code is
		/// 0 or expectedResult; any other type must equal expectedType. Afterwards it flushes while
		/// Lk() is not positive and logs the packet as incoming.
		/// </summary>
		private async Task WriteChunkAsync(SftpPacket packet, int expectedType, int expectedResult, int requestId, string operation) {
			packet.U();
			int responseType = packet.E();

			try {
				if (responseType != 2) {
					int responseId = packet.pS();

					if (responseId != requestId) {
						string idMessage = operation + " failed: received invalid response from server (expected response id " + requestId + "; received " + responseId + ").";

						throw new SshException(1105, idMessage);
					}
				}
				if (expectedResult != -1) {
					if (responseType == 101) {
						int errorCode = packet.pS();

						if (errorCode != 0 && errorCode != expectedResult) {
							string errorText = null;

							// Protocol versions above 2 carry the message text in the packet;
							// older ones look it up by code. For example, code 4 gives "Read
							// remote file failed [4]: text."
							if (protocolVersionNumber > 2) {
								errorText = packet.rK(((ProtocolBase) LI()).r());
							} else {
								errorText = SftpPacketFactory.V(errorCode);
							}
							string errorMessage = operation + " failed [" + errorCode + "]";

							if (errorText != null && errorText.Length > 0) {
								errorMessage = errorMessage + ": " + errorText;
							}
							if (!errorMessage.EndsWith(".", StringComparison.Ordinal)) {
								errorMessage = errorMessage + ".";
							}
							throw new SshException(1103, errorMessage);
						}
					} else if (responseType != expectedType) {
						string typeMessage = operation + " failed: received invalid response from server (expected response type " + expectedType + "; received " + responseType + ").";

						throw new SshException(1105, typeMessage);
					}
				}
				while (Lk() <= 0L) {
					if (LI() != null) {
						await ((IConnectionFlush) LI()).J();
					}
				}
			} finally {
				if (isClientSide) {
					if (LI() is ExecutionContext) {
						((ExecutionContext) LI()).J(packet, false);
					} else {
						((TransferSession) LI()).LogPacket(packet, false);
					}
				} else {
					if (listenerInfo != null) listenerInfo.RB(packet, false);
				}
			}
		}

		/// <summary>
		/// Order: forward, bind serverEndpoint and boundSource, set UTF-8, clear the shared
		/// collections, then run the extended setup. With useCompression it resolves delimiter plus
		/// a trailing slash and replaces delimiter with the result. A failure is rethrown with the
		/// same code and the path added to the message.
		/// </summary>
		private async Task InitializeAsync(ExecutionContext operation) {
			string resolvedPath = null;

			await ForwardRequestAsync(operation);
			serverEndpoint = operation;
			boundSource = operation.age;
			((ProtocolBase) operation).i("UTF-8");
			chunkBuffers.Clear();
			queuedPackets.Clear();
			responseCache.Clear();
			await ExecuteExtendedAsync(operation);
			if (useCompression) {
				try {
					resolvedPath = await ResolveSymlinkTargetAsync(EnsureTrailingSlash(this.delimiter));
					this.delimiter = resolvedPath;
					resolvedPath = null;
				} catch (SshException ex) {
					string errorText = "Could not resolve initial remote path \"" + this.delimiter + "\": " + ex.a();

					throw new SshException(ex.d(), errorText);
				}
			}
		}

		/// <summary>
		/// Fails fast if the channel closes or the connection drops. A thrown SshException removes
		/// the request and is rethrown. A step's stored LastException is thrown only after the loop
		/// ends.
		/// </summary>
		private async Task ProcessRequestAsync(SftpSessionState request) {
			request.GroupName = "";
			try {
				while (request.Retries != 99) {
					if (Lq()) throw new SshException("Channel is closed.");
					if (!LI().IsConnected()) throw new SshException("Connection disconnected.");
					await StartSessionAsync();
				}
			} catch (SshException) {
				RemoveOperation(request);
				throw;
			}
			if (request.LastException != null) {
				RemoveOperation(request);
				throw request.LastException;
			}
		}
	}
}
