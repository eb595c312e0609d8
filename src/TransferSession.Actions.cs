/*
 * Runs one numbered SFTP action on this session: it rejects a second action while one is running,
 * and it checks the connection for most codes. It then dispatches the code to connect, close,
 * transfer, list, delete, rename, create or remove directories, change the working path, or read
 * and set attributes. Every path shares state through ConnectionState2 (the running code),
 * LocalDirectory and CurrentDirectory (the operands), LastReply (the base path for relative
 * operands) and PendingRequests (the negotiated protocol version). SshException failures are
 * reported through NotifyStatus and kept in LastError. Cleanup runs before any exception is
 * rethrown.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SshClient {
    /*
     * FXP client.
     */
    internal partial class TransferSession
        : IAuthSettings
        , ISftpSession
    {
        /// <summary>
        /// Action 0 only runs ProcessLoopAsync and returns early, so it skips the busy check and
        /// touches no action state.
        /// </summary>
        public async Task PerformActionAsync(int action)
        {
            // ConnectionState2 is restored from this value at the end. Any action that gets past
            // the busy check started with ConnectionState2 at 0, so the restored value is 0.
            int previousAction = ConnectionState2;
            if (action == 0)
            {
                await ProcessLoopAsync();
                return;
            }
            if (ConnectionState2 != 0) throw new SshException(143, "Busy performing current action.");
            int current = action;
            // Codes 1, 2, 11 and 26 run without a live connection. For any other code, a dropped
            // connection either calls ReceiveAsync(1) when AllowOverwrite is set or throws 32000,
            // before any state is changed.
            if (!(current == 1 || current == 2 || current == 11 || current == 26))
            {
                if (!IsConnected())
                {
                    if (AllowOverwrite) await ReceiveAsync(1);
                    else throw new SshException(32000, "Connection disconnected.");
                }
            }
            // From here ConnectionState2 holds the running code, so a nested call to
            // PerformActionAsync with a nonzero action fails with 143 until the restore below.
            ConnectionState2 = action;
            actionFlow.Value = this;
            IsBusy = false;
            ResetActionState();
            LastError = null;
            Exception failure = null;
            // The inner catch turns an SshException into LastError. The outer catch keeps any
            // other exception in failure, so the flush, state restore and release below still run
            // before it is rethrown.
            try
            {
                try
                {
                    switch (action)
                    {
                    case 1:
                    {
                        await EstablishConnectionAsync();
                        ResetActionState();
                        ProxyChannelState = null;
                        Channel channel = await RequestServiceAsync("session");
                        CurrentCommand = channel;
                        bool fallback = false;
                        try
                        {
                            // An empty LocalTarget requests the "sftp" subsystem; otherwise
                            // LocalTarget is run as an exec command. An SshException from either
                            // request falls back to a shell on the same channel.
                            if (ArrayHelper.IsNullOrEmpty(LocalTarget)) await StartServiceAsync(CurrentCommand, "subsystem", "sftp");
                            else await StartServiceAsync(CurrentCommand, "exec", LocalTarget);
                        }
                        catch (SshException)
                        {
                            fallback = true;
                        }
                        if (fallback)
                        {
                            LogInfo("Request for sftp subsystem failed; attempting fallback.");
                            await StartServiceAsync(CurrentCommand, "shell", null);
                        }
                        SftpPacket init = SftpPacketFactory.Create((byte)1);
                        // The client offers MaxRetries as its version and takes the lower of that
                        // and the server's reply. For example, MaxRetries 6 against a server reply
                        // of 3 gives PendingRequests 3, so the extension scan below is skipped.
                        init.WriteUInt32(MaxRetries);
                        SftpPacket reply = await SendRequestAsync(init, (byte)2, 0, "FXP initialization");
                        int version = reply.ReadUInt32();
                        PendingRequests = Math.Min(MaxRetries, version);
                        if (PendingRequests > 3)
                        {
                            // Extension data is read as name/data string pairs until the packet
                            // ends. Only "newline" is used; its data is stored in RemotePathBytes
                            // and ends the scan.
                            while (reply.GetPosition() < reply.GetLength())
                            {
                                String extensionName = reply.ReadString();
                                String extensionData = reply.ReadString();
                                if (extensionName.Equals("newline"))
                                {
                                    RemotePathBytes = ArrayHelper.ToBytes(extensionData);
                                    break;
                                }
                            }
                        }
                        LogInfo("Negotiated SFTP protocol draft version: " + PendingRequests);
                        if (KeepAlive)
                        {
                            try
                            {
                                // With KeepAlive set, the starting path is resolved by the server.
                                // A failure keeps the original error code and adds the path to the
                                // message.
                                LastReply = await RealPathAsync(NormalizePath(LastReply));
                            }
                            catch (SshException ex)
                            {
                                String text = "Could not resolve initial remote path \"" + LastReply + "\": " + ex.GetText();
                                throw new SshException(ex.GetCode(), text);
                            }
                        }
                        break;
                    }
                    case 26:
                        await RunExtendedActionAsync();
                        break;
                    case 2:
                        await CloseAsync();
                        break;
                    case 3:
                        // IsOpen chooses between the queued and single-item transfer routines.
                        // Actions 4 and 5 share the upload branch.
                        if (IsOpen) await DownloadQueueAsync();
                        else await DownloadSingleAsync();
                        break;
                    case 4:
                    case 5:
                        if (IsOpen) await UploadQueueAsync();
                        else await UploadSingleAsync();
                        break;
                    case 14:
                    {
                        String path = "";
                        // A LocalDirectory that starts with the formatted root is used as is. Any
                        // other LocalDirectory is joined to LastReply.
                        if (LocalDirectory.StartsWith(SftpPacketFactory.FormatPath(IsClosed, Defaults.PathRoot), StringComparison.Ordinal)) path = LocalDirectory;
                        else path = SftpPacketFactory.CombinePath(IsClosed, LastReply, LocalDirectory);
                        TransferRequest handle = null;
                        Exception error = null;
                        try
                        {
                            // The handle is opened at offset 0, and its bytes are sent back
                            // through SendBytesAsync whenever a handle was obtained. An open error
                            // is rethrown only after that, with its original stack kept.
                            handle = await OpenHandleAsync(path, 0L);
                        }
                        catch (Exception ex)
                        {
                            error = ex;
                        }
                        if (handle != null) await SendBytesAsync(handle.GetData());
                        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
                        break;
                    }
                    case 6:
                    {
                        String path = "";
                        if (LocalDirectory.StartsWith(SftpPacketFactory.FormatPath(IsClosed, Defaults.PathRoot), StringComparison.Ordinal)) path = LocalDirectory;
                        else path = SftpPacketFactory.CombinePath(IsClosed, LastReply, LocalDirectory);
                        SftpPacket request = SftpPacketFactory.Create((byte)13);
                        request.WriteString(path, GetCharset());
                        await SendRequestAsync(request, (byte)101, 0, "File delete");
                        break;
                    }
                    case 7:
                    {
                        String target = LocalDirectory;
                        if (!LocalDirectory.StartsWith(SftpPacketFactory.FormatPath(IsClosed, Defaults.PathRoot), StringComparison.Ordinal)) target = SftpPacketFactory.CombinePath(IsClosed, LastReply, target);
                        // A negotiated version of 1 is refused with 1104 before any packet is
                        // sent. The source is always joined to LastReply, while the target is
                        // joined only when it is not already rooted.
                        if (PendingRequests == 1)
                        {
                            String message = "Server does not support renaming (version " + PendingRequests + ").";
                            throw new SshException(1104, message);
                        }
                        String source = SftpPacketFactory.CombinePath(IsClosed, LastReply, CurrentDirectory);
                        SftpPacket request = SftpPacketFactory.Create((byte)18);
                        request.WriteString(source, GetCharset());
                        request.WriteString(target, GetCharset());
                        await SendRequestAsync(request, (byte)101, 0, "File rename");
                        break;
                    }
                    case 8:
                        await ReadDirectoryAsync();
                        break;
                    case 9:
                    {
                        String path = null;
                        // Creation starts at "/" when LocalDirectory begins with the separator and
                        // at LastReply otherwise. Each segment is then appended in turn, so "a/b"
                        // creates the prefix ending in "a" first and then the one ending in "b".
                        if (LocalDirectory.StartsWith(AlgorithmNames.PathSeparator, StringComparison.Ordinal)) path = "/";
                        else path = LastReply;
                        String[] parts = ArrayHelper.Split(LocalDirectory, AlgorithmNames.PathSeparator);
                        // With LogEnabled, every intermediate MKDIR is sent and its SshException
                        // ignored, so existing parents do not stop the run. Only the final
                        // segment's failure propagates.
                        if (LogEnabled)
                        {
                            for (int index = 0; index < parts.Length - 1; index++)
                            {
                                path = SftpPacketFactory.CombinePath(IsClosed, path, parts[index]);
                                SftpPacket request = SftpPacketFactory.Create((byte)14);
                                request.WriteString(path, GetCharset());
                                // The attribute block is empty flags, plus one extra byte from
                                // version 4 on, where the attribute encoding adds it.
                                request.WriteUInt32(0);
                                if (PendingRequests >= 4) request.WriteByte(2);
                                try
                                {
                                    await SendRequestAsync(request, (byte)101, 0, "Make directory");
                                }
                                catch (SshException)
                                {
                                }
                            }
                            path = SftpPacketFactory.CombinePath(IsClosed, path, parts[parts.Length - 1]);
                            {
                                SftpPacket request = SftpPacketFactory.Create((byte)14);
                                request.WriteString(path, GetCharset());
                                request.WriteUInt32(0);
                                if (PendingRequests >= 4) request.WriteByte(2);
                                await SendRequestAsync(request, (byte)101, 0, "Make directory");
                            }
                        }
                        else
                        {
                            for (int index = 0; index < parts.Length; index++)
                            {
                                path = SftpPacketFactory.CombinePath(IsClosed, path, parts[index]);
                                // Without LogEnabled, each prefix is checked first and only
                                // missing directories are created. Any creation failure stops the
                                // loop.
                                if (!await DirectoryExistsAsync(path))
                                {
                                    SftpPacket request = SftpPacketFactory.Create((byte)14);
                                    request.WriteString(path, GetCharset());
                                    request.WriteUInt32(0);
                                    if (PendingRequests >= 4) request.WriteByte(2);
                                    await SendRequestAsync(request, (byte)101, 0, "Make directory");
                                }
                            }
                        }
                        break;
                    }
                    case 10:
                    {
                        String path = "";
                        // Unlike delete and rename, rooting here is tested against
                        // AlgorithmNames.PathSeparator rather than the formatted root.
                        if (LocalDirectory.StartsWith(AlgorithmNames.PathSeparator, StringComparison.Ordinal)) path = LocalDirectory;
                        else path = SftpPacketFactory.CombinePath(IsClosed, LastReply, LocalDirectory);
                        SftpPacket request = SftpPacketFactory.Create((byte)15);
                        request.WriteString(path, GetCharset());
                        await SendRequestAsync(request, (byte)101, 0, "Remove directory");
                        break;
                    }
                    case 11:
                    {
                        String path = LocalDirectory;
                        // An empty or null operand means "." and is not joined to LastReply. When
                        // the path is not resolved by the server, LastReply itself becomes ".".
                        if (path == null || path.Length == 0) path = ".";
                        if (LastReply != null && LastReply.Length > 0 && !path.Equals(".")) path = SftpPacketFactory.CombinePath(IsClosed, LastReply, path);
                        if (IsConnected() && KeepAlive)
                        {
                            path = await RealPathAsync(NormalizePath(path));
                        }
                        LastReply = path;
                        // With UseSFTPChannel, RemotePath is read from the SFTP channel.
                        if (ProxyChannelState != null) ProxyChannelState.SetRemotePath(path);
                        SendQueue.Clear();
                        break;
                    }
                    case 12:
                    {
                        // Setting attributes needs CachedEntry to hold the values to write.
                        // Without it the action fails with 1100 before anything is sent.
                        if (CachedEntry == null)
                        {
                            String message = "FileAttributes must be set to a valid value before attempting to update remote file properties.";
                            throw new SshException(1100, message);
                        }
                        TransferRequest handle = null;
                        Exception error = null;
                        try
                        {
                            if (ProxyChannelState != null) await ProxyChannelState.SyncAttributesAsync(LastReply, CurrentDirectory);
                            // From version 4 a handle is opened at Position and the attributes are
                            // set through it. Below version 4 they are set by path joined to
                            // LastReply. CachedEntry.WriteTo encodes them for the negotiated
                            // version in both cases.
                            if (PendingRequests >= 4)
                            {
                                handle = await OpenHandleAsync(CurrentDirectory, Position);
                            }
                            SftpPacket request;
                            if (handle != null)
                            {
                                request = SftpPacketFactory.Create((byte)10);
                                request.WriteBytes(handle.GetData());
                            }
                            else
                            {
                                String path = SftpPacketFactory.CombinePath(IsClosed, LastReply, CurrentDirectory);
                                request = SftpPacketFactory.Create((byte)9);
                                request.WriteString(path, GetCharset());
                            }
                            CachedEntry.WriteTo(request, PendingRequests);
                            await SendRequestAsync(request, (byte)101, 0, "Set file properties");
                        }
                        catch (Exception ex)
                        {
                            error = ex;
                        }
                        // The handle is returned only while still connected. The saved error is
                        // then rethrown, so the refresh of CachedEntry below runs only after a
                        // successful update.
                        if (PendingRequests >= 4 && IsConnected() && handle != null) await SendBytesAsync(handle.GetData());
                        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
                        CachedEntry = await OpenEntryAsync(CurrentDirectory, IsResumable);
                        break;
                    }
                    case 13:
                        CachedEntry = await OpenEntryAsync(CurrentDirectory, IsResumable);
                        break;
                    case 15:
                        await CheckFileHashAsync();
                        break;
                    case 16:
                        await GetDiskSpaceAsync();
                        break;
                    default:
                        break;
                    }
                }
                catch (SshException ex)
                {
                    NotifyStatus(ex.GetCode(), ex.GetText());
                    LastError = ex;
                }
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            ((IConnectionFlush)this).c();
            // ConnectionState2 still holds the finished code here, so LocalDirectory is cleared
            // after every action except a connect.
            if (ConnectionState2 != 1) LocalDirectory = "";
            ConnectionState2 = previousAction;
            // With IsPassive set, an SshException is only reported through NotifyStatus and
            // LastError. Otherwise it is thrown here, which skips EndAction and the proxy release.
            if (LastError != null && !IsPassive) throw LastError;
            EndAction();
            if (ProxyChannelState != null) await ProxyChannelState.ReleaseAsync();
            // Exceptions other than SshException are rethrown only after EndAction and
            // ReleaseAsync have run.
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}
