/*
 * Uploads local data to remote files and runs a few single-request queries for the same session.
 * UploadSingleAsync either fills its list of open items through pl, or opens one item from a
 * supplied WriteStream or a stream from OpenUploadSource together with a remote handle from
 * OpenHandleAsync. It then loops over the open items, reading BufferSize bytes at a time and
 * sending a type 6 packet for each chunk while advancing the item's offset and progress. Finished
 * or failed items are closed and dropped, and WriteQueueAsync runs over whatever remains before
 * any caught exception is rethrown.
 */
using System;
namespace SshClient{
	internal partial class TransferSession:IAuthSettings,ISftpSession
{
	#pragma warning disable 1998
	/// <summary>
	/// With UsesProxy set, the result of ProxyChannelState.qL(false) is stored in CachedEntry;
	/// otherwise ReceiveAsync(13) is awaited.
	/// </summary>
	public async System.Threading.Tasks.Task QueryFileAttributesAsync(){
			if(this.UsesProxy){
				this.CachedEntry=await this.ProxyChannelState.qL(false);
			}
			else{
				await this.ReceiveAsync(13);
			}
		}
	#pragma warning restore 1998

		#pragma warning disable 1998
	/// <summary>
	/// Only when IsFirstRequest is set, awaits BufferPool.K(age, 0) and then throws code 301 if
	/// IsBusy is set at that point.
	/// </summary>
	private async System.Threading.Tasks.Task InterruptCheckAsync(){
				if((this.IsFirstRequest)){
					await BufferPool.K(this.age,0);
					if(this.IsBusy){
						throw(new SshException(301,"Interrupted."));
					}
				}
			}
		#pragma warning restore 1998

		#pragma warning disable 1998
	/// <summary>
	/// Each write is acknowledged either in a pipeline (pendingWrites) or one at a time
	/// (SendRequestAsync), depending on which branch fills openSessions.
	/// </summary>
	private async System.Threading.Tasks.Task UploadSingleAsync(){
ByteQueue openSessions = new ByteQueue();
bool isRetrying = false;
ByteQueue pendingWrites = null;
this.RA();
// On this branch pendingWrites stays null, so each write waits for its own status, and isRetrying
// stays false, so a failing item is reported through J instead of ending the upload.
if (this.SftpPacketQueue.Count > 0){
	await this.pl(openSessions);
}
else{
	// The single-item branch pipelines its writes, and with isRetrying set any item error is
	// thrown.
	pendingWrites = new ByteQueue();
	isRetrying = true;


	// sizeBox[0] is read after the open as the source size, so the one-element array carries that
	// value back.
	long[] sizeBox = {0};
	IDataStream localStream = null;
	try{
		if(this.WriteStream==null)
			localStream = TransferRequest.OpenUploadSource(this.dpi,sizeBox,this.Position);
	}catch(SshException openError){
		if(localStream != null){
			try{localStream.Bz();}catch(System.IO.IOException closeError){};
		}
		throw(openError);
	}
	TransferRequest item = null;
	try{
		// If the remote handle cannot be opened, the local stream is closed, and so is WriteStream
		// when isSecure is set, before the error is rethrown.
		item = await this.OpenHandleAsync(this.CurrentDirectory,this.Position);
	}
	catch(SshException secondError){
		if(localStream != null) { try { localStream.Bz(); } catch(System.IO.IOException localCloseError) { } }

		if((this.WriteStream != null) && (((HttpProxyConnection)this).isSecure))
		{
			try { this.WriteStream.Bz(); } catch(System.IO.IOException remoteCloseError) { }
		}
		throw(secondError);
	}

			SshException lastError = null;
			try
			{
				if(this.WriteStream != null)
				{
					try
					{
						// Resuming skips Position bytes of the supplied stream. A failed skip is
						// reported and stops the upload.
						if (this.Position > 0) this.WriteStream.lB(this.Position);
					}
					catch(System.IO.IOException closeIoError)
					{
						string skipError = "Failed to skip '" + this.Position.ToString() + "' " +
							"bytes for upload stream.";
						this.NotifyStatus(305,skipError);
						throw(new SshException(305,skipError));
					}

					item.SetUploadStream("", this.WriteStream, ((HttpProxyConnection)this).isSecure);
					try
					{
						// An IOException while reading the length leaves progress unset; the
						// upload still goes on.
						item.SetProgress(this.WriteStream.lR() + (this.ConnectionState2 == 4 ? this.Position : 0L));
					}
					catch(System.IO.IOException fileIoError)
					{
					}
				}
				else
				{
					item.SetUploadStream(this.dpi, localStream, true);
					item.SetProgress(sizeBox[0] - (this.ConnectionState2 == 4 ? 0L : this.Position));
				}
				// Worked example with size 1000 and Position 300: when ConnectionState2 is 4 the
				// total is 1000 and 300 bytes already count as received, giving 30 percent at
				// start; otherwise the total is 700, starting from 0.
				if(this.ConnectionState2==4) item.AddBytesReceived(this.Position);
			}
			catch(SshException caught)
			{
				lastError = caught;
			}
			// On a setup failure the handle is closed and its data sent, and errors from that
			// cleanup are swallowed so the setup error is the one thrown.
			if(lastError!=null){
try
{
	await item.CloseAsync();

	await this.SendBytesAsync(item.GetData());
}
catch(SshException disposeError){
}

				throw(lastError);
			}
			lastError = null;

			openSessions.Add(item);
			this.J(0,item.GetPath(),item.GetName());

			// Clearing Position keeps the resume offset from applying to anything after this item.
			this.Position = 0;
			sizeBox = null;
			localStream = null;
			item = null;
		}
		if(!this.IsConnected()){
			String closedMessage = "Connection closed unexpectedly.";
			throw(new SshException(32000,closedMessage));
		}

		Object deferredException = null;

		try{
			Byte[] buffer = new Byte[this.BufferSize];

			// Each pass gives every open item one chunk, then removes idle items; the loop ends
			// when none remain.
			while (true)
			{
				bool anyItemFailed = false;
				int chunkLimit;
				for (chunkLimit = 0;chunkLimit<openSessions.Count;chunkLimit++)
				{
					if (!this.IsConnected())
					{
						String filePath = "Connection closed unexpectedly.";
						throw(new SshException(32000,filePath));
					}
					await this.Ud();

					((ProtocolBase)this).y();
					TransferRequest current = (TransferRequest) openSessions[chunkLimit];
					if(current.IsIdle()){
						anyItemFailed = true;
						continue;
					}
					else if(this.IsResuming && current.GetListener() == null){
						current.SetListener(new FileTimeConverter().d(this.StreamCount));
					}
					SshException itemError = null;
					bool isDone = false;
					Byte[] chunk = null;
						try
						{
							int readCount;
							readCount = await current.GetUploadStream().W(buffer,0,buffer.Length);
							int bytesRead = readCount;
							if (!(bytesRead > 0))
							{
								// An empty read with a positive W(FileTimeConverter.L()) from the
								// listener skips the item for this pass instead of finishing it,
								// so it is read again later.
								if (this.IsResuming && current.GetListener().W(FileTimeConverter.L()) > 0)
									continue;
								isDone = true;
							}
							if (!isDone)
							{
								SftpPacket writeRequest = SftpPacketFactory.x(6);
								writeRequest.rU(current.GetData());
								writeRequest.rb(current.GetOffset());
								// Conversion can change the chunk length, so bytesRead becomes the
								// converted length; for example 100 bytes read turning into 105
								// raises the progress total by 5, and the offset advances by 105.
								if (this.TransferMode==1 && SftpPacketFactory.x(this.LocalPathBytes,this.RemotePathBytes)) {  // do any text conversion
									int previousRead = bytesRead;
									chunk = SftpPacketFactory.c(buffer,this.LocalPathBytes,this.RemotePathBytes,bytesRead);
									bytesRead = chunk.Length;
									writeRequest.H(chunk,0,bytesRead);
									if(!this.IsResuming) current.SetProgress(current.GetProgress() + (bytesRead-previousRead));
								}
								else
								{
									writeRequest.H(buffer,0,bytesRead);
									// The chunk is copied because buffer is reused on the next
									// read and the chunk is handed to the progress callback.
									chunk = new Byte[bytesRead];
									Array.Copy(buffer, 0, chunk, 0, bytesRead);
								}
									this.ReadCount = 0;
									if (pendingWrites != null) {
										await this.ProcessPacketAsync2(writeRequest);
										// pendingWrites keeps the ChunkCounter ids of
										// unacknowledged writes in order; above 200 a packet read
										// is forced, and each queued reply is checked against the
										// oldest id, which is removed even when its status fails.
										pendingWrites.Add(this.ChunkCounter);

										if (pendingWrites.b() > 200)
										{

											await this.ReadPacketAsync(0);
										}
										while (this.ReceiveQueue.Count > 0)
										{
											try
											{
												try
												{
													await this.RequestStatusAsync(101, 0, (Int32) pendingWrites[0], "Write remote file");
												}
												catch (SshException opError)
												{
													if (itemError == null) {
														itemError = opError;
													}
												}
											}
											finally
											{
												pendingWrites.RemoveAt(0);
											}
										}
									}
									else
									{
										await this.SendRequestAsync(writeRequest, 101, 0, "Write remote file");
									}
									current.SetOffset(current.GetOffset() + bytesRead);
									current.AddBytesReceived(bytesRead);
									// The percentage is -1 when the total is 0 or resuming;
									// otherwise, for example, 250 of 1000 bytes gives 25.
									int count = (current.GetProgress() == 0 || this.IsResuming) ? -1 : (int)(((double)current.GetBytesReceived() / (double)current.GetProgress()) * 100);
									// The callback can set cancelled[0], which ends the item as if
									// it were done.
									bool[] cancelled = new Boolean[1];
									this.b(0,current.GetPath(),current.GetName(),current.GetBytesReceived(),
										count,chunk,cancelled
									);
									isDone = cancelled[0];
									if(this.IsResuming) current.SetListener(new FileTimeConverter().d(this.StreamCount));
							}
						} catch(SshException itemFailure) {
							itemError = itemFailure;
						} catch(System.IO.IOException ioFailure)
						{
							itemError = new SshException(305,"Cannot read LocalFile: " + SshException.E(ioFailure));
						}
						SftpPacket attributesRequest = null;
					if (isDone || itemError != null)
					{
						anyItemFailed = true;
						// Attributes are only set after a clean finish, and only when IsDisposed
						// is set.
						if(itemError==null && isDone && this.IsDisposed)
							attributesRequest = this.pi(current);
						await current.CloseAsync();
						try {
							// Outstanding acknowledgements are drained before the handle data is
							// sent; afterwards pendingWrites is null, so later passes go through
							// ReadPacketAsync and pl.
							while(pendingWrites != null && pendingWrites.Count > 0) {
								try
								{
									try
									{
										await this.RequestStatusAsync(101, 0, (Int32) pendingWrites[0], "Write remote file");

									} catch (SshException deleteError) {
										if(itemError == null) {
											itemError = deleteError;
										}
									}
								} finally {
									pendingWrites.RemoveAt(0);
								}
							}
							pendingWrites = null;
							await this.SendBytesAsync(current.GetData());
						} catch (SshException errorCopyAlt) {
							itemError = errorCopyAlt;
						}


						if (itemError != null)
						{
							// With isRetrying the error ends the whole upload; otherwise it is
							// reported and the remaining items continue.
							if (isRetrying) { throw(itemError); }
							this.J(itemError.d(),itemError.a(),current.GetPath(),current.GetName());
						}
						else
						{
							if (isDone)
							{
								if (attributesRequest!=null) {
									try
									{
										await this.SendRequestAsync(attributesRequest, 101, 0, "Set file properties");
									}
									catch(Exception finalException)
									{
										// Failing to set the file times is reported as status 1100
										// and does not fail the item.
										this.NotifyStatus(1100,"Failed to set remote file times. (" +
											SshException.E(finalException)
											+ ")");
									}
								}

								this.c(0,current.GetPath(),current.GetName());
							}
						}
						current = null;
						itemError = null;
						chunk = null;
						attributesRequest = null;
					}
					
				}
				int chunkRead = 0;
				// The index only advances when an item is kept, so no item is skipped after a
				// removal.
				while (anyItemFailed && chunkRead < openSessions.Count)
				{
					TransferRequest finalSession = (TransferRequest)openSessions[chunkRead];
					if (finalSession.IsIdle())
						openSessions.RemoveAt(chunkRead);
					else
						chunkRead++;
				}

				if (pendingWrites == null) {
					await this.ReadPacketAsync(0);
					await this.pl(openSessions);
				}

				if (openSessions.Count > 0) {
					// isRetrying stays true only while at most one item is open, and once cleared
					// it stays false.
					isRetrying = isRetrying && (openSessions.Count <= 1);
						continue;
				}
				break;

			}
		}
		catch(Exception deferred)
		{
			deferredException = deferred;
		}
		// WriteQueueAsync runs on the remaining items even after a failure, and the stored
		// exception is rethrown with its original stack trace.
		await this.WriteQueueAsync(openSessions);
		if(deferredException!=null){
			if(deferredException is Exception){ System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(((Exception)deferredException)).Throw(); } else { throw((Exception)deferredException); }
		}
		deferredException=null;
		openSessions=null;
}
	#pragma warning restore 1998

		#pragma warning disable 1998
	/// <summary>
	/// Checks whether the path from GetRemoteFile exists.
	/// </summary>
	public async System.Threading.Tasks.Task<bool> ExistsCheckAsync(){
			bool exists = await this.FileExistsAsync(this.GetRemoteFile());
			return exists;
		}
	#pragma warning restore 1998

		#pragma warning disable 1998
	private async System.Threading.Tasks.Task<String> RealPathAsync(String path){
				SftpPacket request = SftpPacketFactory.x(16);
				request.E(path,((ProtocolBase)this).r());

				// The extra byte is only added when MaxParallel is 2 or 3.
				if(this.MaxParallel==2 || this.MaxParallel==3)
					request.rq((byte) this.MaxParallel);

				SftpPacket response = null;
				response = await this.SendRequestAsync(request,104,2, "Canonicalize path");

				// A ReadCount of 2 after the request is treated as a missing path and raises code
				// 1106.
				if(this.ReadCount==2)
				{
					String message="Cannot resolve path \"" + path + "\": " +
						"path does not exist.";
					throw(new SshException(1106,message));
				}
				response.pS();

				path = response.rK(((ProtocolBase)this).r());
				// The resolved path always ends with AlgorithmNames.ffh, which is appended when
				// absent.
				if(!path.EndsWith(AlgorithmNames.ffh, System.StringComparison.Ordinal))
					path = path + AlgorithmNames.ffh;
				return path;
			}
		#pragma warning restore 1998

		#pragma warning disable 1998
	private async System.Threading.Tasks.Task<bool> FileExistsAsync(String path){
					// A disconnected session reports false without sending anything.
					if (!this.IsConnected())
						return false;
					if(!path.StartsWith(SftpPacketFactory.r(this.IsClosed,Defaults.afr), System.StringComparison.Ordinal))
						path= SftpPacketFactory.J(this.IsClosed,this.LastReply,path);
					SftpPacket request = null;
					request = SftpPacketFactory.x(17);
					request.E(path,((ProtocolBase)this).r());
					if(this.PendingRequests>=4)
						request.rp((Int32) 0);  // Flags (requires protocol 4 or higher)

					SftpPacket response = null;
					response= await this.SendRequestAsync(request,105,2, "Get file properties");
					// A 101 reply means the file exists unless ReadCount is 2; any other reply
					// type counts only when it is 105.
					return ((SshSession2.ReadMessageType(response)==101) ? (this.ReadCount != 2) : (SshSession2.ReadMessageType(response)==105));
				}
			#pragma warning restore 1998
	}
}
