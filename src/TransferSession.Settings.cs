/*
 * Answers named get and set requests by reading or writing session fields and running session
 * actions, runs one step of a processing loop that either reconnects or waits for a connection
 * state change, and opens a "session" channel into ProxyChannelState when none exists.
 * HandleRequestAsync tests names in a fixed order and returns on the first match; a name with no
 * matching branch goes to the base handler. Set branches return an empty string, and get branches
 * return the value as text. OpenSessionChannelAsync uses IsListening as a flag so that a caller
 * arriving during an open waits on J() until the flag clears.
 */
using System;
using System.Threading.Tasks;

namespace SshClient
{
	#region TransferSession

	internal partial class TransferSession : IAuthSettings, ISftpSession
	{
		/// <summary>
		/// IsGet picks read or write within a branch. Names handled only for gets or only for sets
		/// let the other direction fall through to later branches and possibly to the base handler;
		/// for example, a set of "FreeSpace" matches nothing here and is passed on.
		/// </summary>
		protected internal override async Task<string> HandleRequestAsync(AuthRequest request)
		{
			if (request.IsName("FileTimeFormat"))
			{
				if (request.IsGet()) return StatusMessage;
				StatusMessage = request.GetValue();
				return "";
			}
			if (request.IsName("TransferMode"))
			{
				if (request.IsGet()) return GetTransferMode().ToString();
				SetTransferMode(request.GetInt());
				return "";
			}
			if (request.IsName("DisableRealPath"))
			{
				// The stored flag is the inverse of the exposed one: setting true calls
				// SetResolveRealPath(false), and a get reports the negation of
				// IsResolveRealPath().
				if (request.IsGet()) return (!IsResolveRealPath()).ToString();
				SetResolveRealPath(!request.GetBool());
				return "";
			}
			if (request.IsName("MaxFileData"))
			{
				if (request.IsGet()) return GetMaxFileData().ToString();
				SetMaxFileData(request.GetInt());
				return "";
			}
			if (request.IsName("ProtocolVersion"))
			{
				if (request.IsGet()) return MaxRetries.ToString();
				MaxRetries = request.GetInt();
				return "";
			}
			if (request.IsName("IgnoreFileMaskCasing"))
			{
				if (request.IsGet()) return IsIgnoreFileMaskCasing().ToString();
				SetIgnoreFileMaskCasing(request.GetBool());
				return "";
			}
			if (request.IsName("StartByte"))
			{
				if (request.IsGet()) return GetStartByte().ToString();
				SetStartByte(request.GetLong());
				return "";
			}
			if (request.IsName("TransferredDataLimit"))
			{
				if (request.IsGet()) return GetTransferredDataLimit().ToString();
				SetLength(request.GetLong());
				return "";
			}
			if (request.IsName("ResetRemotePath"))
			{
				if (request.IsGet()) return LastReply;
				SetStatusText(request.GetValue());
				return "";
			}
			if (request.IsName("LocalEOL"))
			{
				// A null local path is reported as an empty string rather than null.
				if (request.IsGet()) return GetLocalPath() ?? "";
				SetLocalPath(request.GetValue());
				return "";
			}
			if (request.IsName("ServerEOL"))
			{
				if (request.IsGet()) return GetServerEOL() ?? "";
				SetServerEOL(request.GetValue());
				return "";
			}
			if (request.IsName("RealTimeUpload"))
			{
				if (request.IsGet()) return IsResuming.ToString();
				IsResuming = request.GetBool();
				return "";
			}
			if (request.IsName("CheckInterrupt"))
			{
				if (request.IsGet()) return IsFirstRequest.ToString();
				IsFirstRequest = request.GetBool();
				return "";
			}
			if (request.IsName("RealTimeUploadAgeLimit"))
			{
				if (request.IsGet()) return StreamCount.ToString();
				StreamCount = request.GetInt();
				return "";
			}
			if (request.IsName("IgnoreEntries"))
			{
				// Round-trips through a comma-separated form: a set of "a,b" is split into the
				// Extensions array and a get joins it back with ",".
				if (request.IsGet()) return ArrayHelper.Join(Extensions, ",");
				Extensions = ArrayHelper.Split(request.GetValue(), ",", true, false);
				return "";
			}
			if (request.IsName("SimultaneousTransferLimit"))
			{
				if (request.IsGet()) return TimeoutSeconds.ToString();
				TimeoutSeconds = request.GetInt();
				return "";
			}
			// Read-only, so a set of this name falls through to later branches.
			if (request.IsName("NegotiatedProtocolVersion") && request.IsGet())
			{
				return PendingRequests.ToString();
			}
			if (request.IsName("RealPathControlFlag"))
			{
				if (request.IsGet()) return MaxParallel.ToString();
				MaxParallel = request.GetInt();
				return "";
			}
			if (request.IsName("AllowBackslashInName"))
			{
				if (request.IsGet()) return IsClosed.ToString();
				IsClosed = request.GetBool();
				return "";
			}
			// Set-only: the value is handed to ReadLinkAsync and its result is returned instead of
			// the usual empty string.
			if (request.IsName("ReadLink") && !request.IsGet())
			{
				return await ReadLinkAsync(request.GetValue());
			}
			if (request.IsName("SendSFTPPacket") && !request.IsGet())
			{
				return await ReadLineAsync(request.GetValue());
			}
			if (request.IsName("AsyncTransfer"))
			{
				if (request.IsGet()) return IsOpen.ToString();
				IsOpen = request.GetBool();
				return "";
			}
			if (request.IsName("PreserveFileTime"))
			{
				if (request.IsGet()) return IsDisposed.ToString();
				IsDisposed = request.GetBool();
				return "";
			}
			if (request.IsName("MaxOutstandingPackets"))
			{
				if (request.IsGet()) return WindowSize.ToString();
				WindowSize = request.GetInt();
				return "";
			}
			if (request.IsName("FileMaskDelimiter"))
			{
				if (request.IsGet()) return RemoteFileName;
				RemoteFileName = request.GetRawValue();
				return "";
			}
			if (request.IsName("ExcludeFileMask"))
			{
				if (request.IsGet()) return RemoteTarget;
				RemoteTarget = request.GetRawValue();
				return "";
			}
			if (request.IsName("CheckFileHash") && request.IsGet())
			{
				// The result of ReadResponseAsync(15) is not used; "True" is returned whenever
				// that call completes without throwing.
				await ReadResponseAsync(15);
				return "True";
			}
			if (request.IsName("FreeSpace") && request.IsGet())
			{
				// Reports the value last stored by the GetSpaceInfo branch below; TotalSpace does
				// the same with DataLength.
				return DataOffset.ToString();
			}
			if (request.IsName("TotalSpace") && request.IsGet())
			{
				return DataLength.ToString();
			}
			if (request.IsName("GetSpaceInfo") && request.IsGet())
			{
				// With UsesProxy set, space is queried through ProxyChannelState and its received
				// and dropped byte counts are copied into DataOffset and DataLength. Otherwise
				// ReadResponseAsync(16) is awaited and the two fields are not touched here.
				if (UsesProxy)
				{
					await ProxyChannelState.GetDiskSpaceAsync(false);
					DataOffset = ProxyChannelState.GetReceivedBytes();
					DataLength = ProxyChannelState.GetDroppedBytes();
				}
				else
				{
					await ReadResponseAsync(16);
				}
				return "";
			}
			if (request.IsName("GetSymLinkAttrs"))
			{
				if (request.IsGet()) return IsResumable.ToString();
				// CachedEntry is cleared only when the flag really changes, so setting the value
				// it already has keeps the cache.
				if (IsResumable != request.GetBool())
				{
					IsResumable = request.GetBool();
					CachedEntry = null;
				}
				return "";
			}
			if (request.IsName("NormalizeRemotePath"))
			{
				if (request.IsGet()) return ShowProgress.ToString();
				ShowProgress = request.GetBool();
				return "";
			}
			if (request.IsName("AttrAccessTime") && request.IsGet())
			{
				// All the attribute getters read CurrentEntry; with no entry, text attributes give
				// "" and numeric ones give "-1".
				return CurrentEntry == null ? "" : FormatFileTime(CurrentEntry.AccessTime);
			}
			if (request.IsName("AttrCreationTime") && request.IsGet())
			{
				return CurrentEntry == null ? "" : FormatFileTime(CurrentEntry.CreationTime);
			}
			if (request.IsName("AttrFileType") && request.IsGet())
			{
				return CurrentEntry != null ? CurrentEntry.FileType.ToString() : "-1";
			}
			if (request.IsName("AttrGroupId") && request.IsGet())
			{
				return CurrentEntry == null ? "" : CurrentEntry.GroupId;
			}
			if (request.IsName("AttrLinkCount") && request.IsGet())
			{
				return CurrentEntry != null ? CurrentEntry.LinkCount.ToString() : "-1";
			}
			if (request.IsName("AttrOwnerId") && request.IsGet())
			{
				return CurrentEntry == null ? "" : CurrentEntry.OwnerId;
			}
			if (request.IsName("AttrPermission") && request.IsGet())
			{
				return CurrentEntry != null ? CurrentEntry.Permissions.ToString() : "-1";
			}
			if (request.IsName("SftpServerExec"))
			{
				if (request.IsGet()) return LocalTarget;
				LocalTarget = request.GetValue();
				return "";
			}
			if (request.IsName("UseFxpStat"))
			{
				if (request.IsGet()) return AutoAdvance.ToString();
				AutoAdvance = request.GetBool();
				return "";
			}
			if (request.IsName("UseServerFileTime"))
			{
				if (request.IsGet()) return IsCanceled.ToString();
				IsCanceled = request.GetBool();
				return "";
			}
			if (request.IsName("OpenFile") && request.IsGet())
			{
				// Opens using the channel's delimiter and user name and returns the resulting
				// bytes as hex text.
				byte[] fileData = await OpenFileAsync(ProxyChannelState.GetDelimiter(), ProxyChannelState.GetUserName(), true);
				return ArrayHelper.ToHex(fileData);
			}
			if (request.IsName("CloseFile") && !request.IsGet())
			{
				// The raw value is hex text that is decoded to bytes before sending.
				await SendBytesAsync(ArrayHelper.FromHex(request.GetRawValue()));
				return "";
			}
			if (request.IsName("SendFileData") && !request.IsGet())
			{
				byte[] sendBuffer = ArrayHelper.FromHex(request.GetRawValue());
				// Sends the decoded buffer at the current Position, passing its full length.
				await ProxyChannelState.SendDataAsync(ProxyChannelState.GetDelimiter(), ProxyChannelState.GetUserName(), Position, sendBuffer.Length, sendBuffer);
				return "";
			}
			// Both names read and write the same UsesProxy flag.
			if (request.IsName("UseSFTPChannel") || request.IsName("EnableDirectUpload"))
			{
				if (request.IsGet()) return UsesProxy.ToString();
				UsesProxy = request.GetBool();
				return "";
			}
			if (request.IsName("IgnoreMkdirPathErrors"))
			{
				if (request.IsGet()) return LogEnabled.ToString();
				LogEnabled = request.GetBool();
				return "";
			}
			return await base.HandleRequestAsync(request);
		}

		internal override async Task ProcessLoopAsync()
		{
			if (!IsConnected()) return;
			// Readiness is sampled before the busy flag is checked and claimed.
			bool shouldReconnect = !IsStateReady();
			if (IsBusy) return;
			IsBusy = true;
			BufferPool.Reset(ReceiveBuffer);
			if (shouldReconnect)
			{
				// A session that is not ready is reconnected first, and only then are its channels
				// reset.
				await ReconnectCoreAsync();
				await ResetChannelsAsync(false, false);
			}
			else if (!ReferenceEquals(BufferPool.Current(), ((IConnectionFlush)this).E()) && actionFlow.Value != this)
			{
				// Runs only when the pool's current entry is not the object from E() and
				// actionFlow does not hold this session. It waits by awaiting J() repeatedly until
				// ConnectionState2 moves off the value saved here.
				int savedIndex = ConnectionState2;
				while (ConnectionState2 == savedIndex)
				{
					await ((IConnectionFlush)this).J();
				}
			}
		}

		private async Task OpenSessionChannelAsync()
		{
			// A caller arriving while another open is in progress waits here instead of creating a
			// second channel.
			while (IsListening)
			{
				await ((IConnectionFlush)this).J();
			}
			// Checked again after the wait, because the caller that held the flag may have created
			// the channel by then.
			if (ProxyChannelState != null) return;
			IsListening = true;
			try
			{
				if (ProxyChannelState != null) return;
				// Searches upward from nextChannelId for an index not yet in channels, wrapping
				// modulo GetReceiveWindow(). With a window of 4 and nextChannelId 2, it tries 2,
				// 3, 0 and 1, then throws 1020 when the index comes back to 2.
				int channelIndex = nextChannelId;
				while (BufferPool.Find(channels, channelIndex.ToString()) != null)
				{
					channelIndex = (channelIndex + 1) % GetReceiveWindow();
					if (channelIndex == nextChannelId)
					{
						throw new SshException(1020, "No channels available.");
					}
				}
				// Later opens start their search from this index.
				nextChannelId = channelIndex;
				LogInfo("Attempting to open \"session\" channel [" + channelIndex.ToString() + "].");
				ProxyChannelState = new SftpSession2(this, "session", channelIndex.ToString());
				ProxyChannelState.SetWindow(channelIndex, GetMaxWindowSize(), GetMaxPacketSize());
				// The channel is registered under its index string before it is configured and
				// started, so a later search skips that index.
				BufferPool.Put(channels, channelIndex.ToString(), ProxyChannelState);
				ProxyChannelState.SetSecureMode(Verbose);
				ProxyChannelState.SetPriority(TransferMode);
				ProxyChannelState.SetCompressed(IsClosed);
				ProxyChannelState.ResizeBuffers(BufferSize);
				ProxyChannelState.SetCommandBytes(LocalPathBytes);
				ProxyChannelState.SetRetryCount(MaxRetries);
				ProxyChannelState.SetCacheSweepInterval(ReadTimeout);
				ProxyChannelState.SetAuthToken(LocalTarget);
				try
				{
					await ProxyChannelState.ExecuteExtendedAsync(this);
				}
				catch
				{
					// A channel that failed to start is not kept as the current channel.
					ProxyChannelState = null;
					throw;
				}
			}
			finally
			{
				// Cleared in finally so that waiting callers resume whether the open succeeded,
				// returned early or threw.
				IsListening = false;
			}
		}
	}

	#endregion
}
