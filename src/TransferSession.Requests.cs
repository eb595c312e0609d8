/*
 * Sends SFTP requests for a session and interprets the replies: file attributes, a
 * remote-versus-local hash check, and free and total disk space. Every request goes through
 * SendRequestAsync, which writes it with ProcessPacketAsync2 and then waits in RequestStatusAsync
 * for a reply of the expected message type. ProcessPacketAsync2 fills in the length prefix and
 * request id and writes one packet at a time, using IsConnected4 as a busy flag. Both methods
 * clear their flags in finally blocks and signal StateSignal, so other waiting code can continue
 * even after a failure.
 */
using System;
using System.Threading.Tasks;

namespace SshClient
{
    internal partial class TransferSession : IAuthSettings, ISftpSession
    {
        public async Task<RemoteFileInfo> OpenEntryAsync(string remotePath, bool useExtendedRequest)
        {
            // A path that does not start with the root prefix is treated as relative and is
            // combined with LastReply.
            if (!remotePath.StartsWith(SftpPacketFactory.GetRootPrefix(IsClosed, Defaults.RootMarker), StringComparison.Ordinal))
            {
                remotePath = SftpPacketFactory.CombinePath(IsClosed, LastReply, remotePath);
            }

            // With AutoAdvance set, one attribute request answers directly; otherwise the
            // directory in LastReply is listed and searched for an entry named CurrentDirectory.
            if (AutoAdvance)
            {
                // useExtendedRequest picks the message type: 7 when true, 17 when false.
                SftpPacket request = SftpPacketFactory.Create(useExtendedRequest ? (byte)7 : (byte)17);
                request.WriteString(remotePath, ((ProtocolBase)this).GetCharset());
                // When PendingRequests is 4 or more, an Int32 of 65535 follows the path. The same
                // PendingRequests value is passed to RemoteFileInfo, which reads the attributes
                // from the reply.
                if (!(PendingRequests < 4))
                {
                    request.WriteInt32(65535);
                }
                SftpPacket response = await SendRequestAsync(request, (byte)105, 0, "Get file properties");
                return new RemoteFileInfo(response, PendingRequests);
            }

            await OpenDirectoryAsync(LastReply);
            bool endOfDirectory = false;
            try
            {
                do
                {
                    // Runs before every read request, so each batch of entries is requested only
                    // after WaitForDirectoryAsync completes.
                    await WaitForDirectoryAsync();
                    SftpPacket directoryRequest = SftpPacketFactory.Create((byte)12);
                    directoryRequest.WriteBytes(EmptyPayload);
                    SftpPacket listResponse = await SendRequestAsync(directoryRequest, (byte)104, 1, "Read remote directory");
                    // A reply of type 104 carries a count of entries; type 101 ends the loop. Any
                    // other type repeats the loop with another read.
                    if (SshSession2.ReadMessageType(listResponse) == 104)
                    {
                        int entryCount = listResponse.ReadInt32();
                        for (int entryIndex = 0; entryIndex < entryCount; entryIndex++)
                        {
                            string entryName = listResponse.ReadString(((ProtocolBase)this).GetCharset());
                            // When PendingRequests is 3 or less, each entry carries an extra
                            // string after its name, which is read and discarded so the attributes
                            // parse from the right offset.
                            if (!(PendingRequests > 3))
                            {
                                listResponse.ReadString(((ProtocolBase)this).GetCharset());
                            }
                            RemoteFileInfo currentInfo = new RemoteFileInfo(listResponse, PendingRequests);
                            if (entryName.Equals(CurrentDirectory))
                            {
                                return currentInfo;
                            }
                        }
                    }
                    else if (SshSession2.ReadMessageType(listResponse) == 101)
                    {
                        endOfDirectory = true;
                    }
                }
                while (!endOfDirectory);
            }
            finally
            {
                // Runs on every exit, including the early return of a match and any exception.
                await CloseDirectoryAsync();
            }
            // Reached only when the listing ended without an entry whose name equals
            // CurrentDirectory.
            return null;
        }

        public async Task CheckFileHashAsync()
        {
            TransferRequest fileHandle = null;
            try
            {
                fileHandle = await OpenHandleAsync(CurrentDirectory, Position);
                SftpPacket hashRequest = SftpPacketFactory.Create((byte)200);
                hashRequest.WriteString("check-file-handle");
                hashRequest.WriteBytes(fileHandle.GetData());
                // In FipsMode the offered algorithm list leaves out md5; the reply names the
                // algorithm that the local hash must then use.
                hashRequest.WriteString(Defaults.FipsMode ? "sha256,sha224,sha384,sha512,sha1" : "sha256,sha224,sha384,sha512,sha1,md5");
                // Sends two Int64 zeros and an Int32 zero after the algorithm list.
                hashRequest.WriteInt64(0L);
                hashRequest.WriteInt64(0L);
                hashRequest.WriteInt32(0);
                SftpPacket hashResponse = await SendRequestAsync(hashRequest, (byte)201, 0, "Check file hash");
                string hashAlgorithm = hashResponse.ReadString();
                // All bytes after the algorithm name are taken as the remote hash.
                byte[] remoteHash = hashResponse.ReadBytes(hashResponse.RemainingLength());
                ByteWriter localDigest = new ByteWriter();
                try
                {
                    long fileLength = new FileInfoHelper(LocalFilePath).GetLength();
                    // If reading the length or hashing throws, the exception is swallowed and
                    // localDigest stays empty, so its length compares as zero below.
                    localDigest.Write(await SftpPacketFactory.ComputeHashAsync(LocalFilePath, 0L, fileLength, hashAlgorithm));
                }
                catch (Exception)
                {
                }

                // Equal lengths are required first; for example, a 32-byte remote sha256 digest is
                // compared byte by byte only against a 32-byte local digest.
                if (localDigest.Length() == remoteHash.Length)
                {
                    bool hashesEqual = true;
                    for (int index = 0; index < remoteHash.Length; index++)
                    {
                        if (!(localDigest.ByteAt(index) == remoteHash[index]))
                        {
                            hashesEqual = false;
                            break;
                        }
                    }
                    if (hashesEqual)
                    {
                        return;
                    }
                }
                // Reached on a length mismatch or on the first differing byte.
                throw new SshException(1109, "Hashes do not match. The remote file is different from the localfile.");
            }
            finally
            {
                if (fileHandle != null)
                {
                    // Runs whether the check passes or throws, once the handle has been opened.
                    await SendBytesAsync(fileHandle.GetData());
                }
            }
        }

        public async Task GetDiskSpaceAsync()
        {
            SftpPacket request = SftpPacketFactory.Create((byte)200);
            request.WriteString("statvfs@openssh.com");
            request.WriteString(LastReply);
            SftpPacket response = new SftpPacket();
            try
            {
                response = await SendRequestAsync(request, (byte)201, 0, "Statvfs");
                long blockSize = 0L;
                long totalBlocks = 0L;
                long freeBlocks = 0L;
                // Of the eleven Int64 fields read, only the 1st (block size), 3rd (total blocks)
                // and 4th (free blocks) are kept; the rest are read and dropped.
                blockSize = response.ReadInt64();
                response.ReadInt64();
                totalBlocks = response.ReadInt64();
                freeBlocks = response.ReadInt64();
                response.ReadInt64();
                response.ReadInt64();
                response.ReadInt64();
                response.ReadInt64();
                response.ReadInt64();
                response.ReadInt64();
                response.ReadInt64();
                // Counts are converted to bytes; for example, a 4096-byte block size and 1000 free
                // blocks give a DataOffset of 4,096,000.
                DataOffset = freeBlocks * blockSize;
                DataLength = totalBlocks * blockSize;
                return;
            }
            catch (Exception statvfsException)
            {
                // Any failure, whether in the request or in parsing, zeros both values, reports
                // the error, and falls through to the space-available request.
                DataOffset = DataLength = 0L;
                NotifyStatus(statvfsException.GetHashCode(), SshException.GetMessage(statvfsException));
            }

            request = SftpPacketFactory.Create((byte)200);
            request.WriteString("space-available");
            request.WriteString(LastReply);
            response = new SftpPacket();
            try
            {
                response = await SendRequestAsync(request, (byte)201, 0, "Query avaliable space");
            }
            catch (Exception spaceException)
            {
                DataOffset = DataLength = 0L;
                NotifyStatus(spaceException.GetHashCode(), SshException.GetMessage(spaceException));
                return;
            }

            try
            {
                long totalBytes = 0L;
                long unusedBytes = 0L;
                long availableBytes = 0L;
                long unusedAvailableBytes = 0L;
                totalBytes = response.ReadInt64();
                unusedBytes = response.ReadInt64();
                availableBytes = response.ReadInt64();
                unusedAvailableBytes = response.ReadInt64();
                response.ReadInt32();
                // Each value uses its first field when that field is positive and falls back to
                // the other; for example, unusedBytes 0 and unusedAvailableBytes 500 give a
                // DataOffset of 500.
                DataOffset = unusedBytes > 0L ? unusedBytes : unusedAvailableBytes;
                DataLength = totalBytes > 0L ? totalBytes : availableBytes;
            }
            catch (Exception)
            {
                DataOffset = DataLength = 0L;
            }
        }

        public async Task<SftpPacket> SendRequestAsync(SftpPacket request, byte command, int count, string path)
        {
            try
            {
                IsAuthenticated4 = true;
                ReadCount = 0;
                await ProcessPacketAsync2(request);
                // ChunkCounter is read after ProcessPacketAsync2 has written the packet, so it
                // holds the value that method last assigned.
                return await RequestStatusAsync((int)command, count, ChunkCounter, path);
            }
            finally
            {
                IsAuthenticated4 = false;
                BufferPool.Signal(StateSignal);
            }
        }

        public async Task<string> ReadAndDecodeAsync(string path)
        {
            byte[] fileData = await ReadFileAsync(path);
            SftpPacket writeRequest = new SftpPacket();
            // This Int32 is a placeholder; ProcessPacketAsync2 overwrites offset 0 with the packet
            // length.
            writeRequest.WriteInt32(0);
            writeRequest.WriteRaw(fileData);
            // Uses command 0 and a count of -1; the whole reply, converted to an array, is then
            // hashed.
            SftpPacket response = await SendRequestAsync(writeRequest, (byte)0, -1, "");
            return await HashAsync(response.ToArray());
        }

        public async Task ProcessPacketAsync2(SftpPacket packet)
        {
            // Waits until no other write holds IsConnected4 and key exchange is complete at
            // the same time, so that only one packet is on the stream at a time.
            while (IsConnected4 || !IsKexComplete())
            {
                await ((IConnectionFlush)this).J();
            }
            if (!IsConnected4)
            {
                while (!IsKexComplete())
                {
                    await ((IConnectionFlush)this).J();
                }
            }
            IsConnected4 = true;
            try
            {
                // The length prefix excludes its own four bytes; for example, a 13-byte packet
                // gets a value of 9.
                packet.SetInt32(0, packet.Length() - 4);
                // Unless the byte at offset 4 is 1, the four bytes from offset 5 are replaced with
                // the incremented ChunkCounter as the request id.
                if (!(packet.GetByte(4) == 1))
                {
                    packet.SetInt32(5, ++ChunkCounter);
                }
                await CurrentCommand.WriteAsync(packet.GetBuffer(), 0, packet.Length());
            }
            finally
            {
                // Logs the packet as outgoing, then releases IsConnected4 even if the write
                // failed, so waiting writers in the loop above can proceed.
                LogPacket(packet, true);
                IsConnected4 = false;
                BufferPool.Signal(StateSignal);
            }
        }
    }
}
