using System;
using System.IO;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;


namespace SshClient {
  internal sealed partial class SftpSession2 : ScpCommandBase
  {
    #if !NETSTANDARD2_0
    public async Task CloseHandleAsync(SftpSessionState request)
    #else
    private async Task CloseHandleAsync(SftpSessionState request)
    #endif
    {
      int requestState = request.Retries;
      try
      {
        if (requestState == 0)
        {
          SftpPacket closePacket = SftpPacketFactory.Create((byte)4);
          closePacket.WriteBytes(request.Digest);
          int requestId = await ReadBytesAsync(closePacket);
          request.EnqueueRequestId(requestId);
          request.Retries = requestState = 2;
        }
        if (requestState == 2)
        {
          if (request.PacketCount() == 0)
          {
            await ((IConnectionFlush) GetConnection()).FlushAsync();
            return;
          }
          int handleId = request.PeekRequestId();
          SftpPacket packet = request.PeekPacket();
          await WriteChunkAsync(packet, 101, 0, handleId, "Close Handle");
          request.RemoveRequestId();
          request.RemovePacket();
          request.Retries = 11;
        }
      }
      catch (Exception caughtError)
      {
        request.LastException = caughtError as SshException ?? new SshException(caughtError);
        serverEndpoint.ReportError(request.GroupName, request.LastException.GetCode(), request.LastException.GetDescription(), request.LocalPath, request.UserName);
        request.Retries = 11;
      }
      if (request.Retries == 11)
      {
        request.Retries = 99;
        RemoveOperation(request);
      }
    }
    #if !NETSTANDARD2_0
    public async Task<string> GetDiskSpaceAsync(bool useCache)
    #else
    private async Task<string> GetDiskSpaceAsync(bool useCache)
    #endif
    {
      SftpSessionState context = CreateRequest(16);
      context.HostName = delimiter;
      if(useCache){
        return context.GroupName;
      }
      await ProcessRequestAsync(context);
      return "";
    }
    #if !NETSTANDARD2_0
    public async Task StatvfsAsync(SftpSessionState request)
    #else
    private async Task StatvfsAsync(SftpSessionState request)
    #endif
    {
      int phase = request.Retries;
      try
      {
        if (phase == 0)
        {
          SftpPacket statvfsPacket = SftpPacketFactory.Create((byte)200);
          statvfsPacket.WriteAscii("statvfs@openssh.com");
          statvfsPacket.WriteEncoded(request.HostName, GetCharset());
          int statvfsId = await ReadBytesAsync(statvfsPacket);
          request.EnqueueRequestId(statvfsId);
          request.Retries = phase = 2;
        }
        if (phase == 2)
        {
          if (request.PacketCount() == 0)
          {
            await ((IConnectionFlush) GetConnection()).FlushAsync();
            return;
          }
          int handleSize = request.PeekRequestId();
          SftpPacket handleBytes = request.PeekPacket();

          try {
            await WriteChunkAsync(handleBytes, 201, 0, handleSize, "Statvfs");

            long blockSize = handleBytes.ReadUInt64();
            handleBytes.ReadUInt64();
            long totalBlocks = handleBytes.ReadUInt64();
            long freeBlocks = handleBytes.ReadUInt64();
            handleBytes.ReadUInt64();
            handleBytes.ReadUInt64();
            handleBytes.ReadUInt64();
            handleBytes.ReadUInt64();
            handleBytes.ReadUInt64();
            handleBytes.ReadUInt64();
            handleBytes.ReadUInt64();
            receivedBytes = freeBlocks * blockSize;
            droppedBytes = totalBlocks * blockSize;
            request.Retries = phase = 11;
          }
          catch(SshException statvfsError) {
            droppedBytes = 0;
            receivedBytes = 0;
            serverEndpoint.FireLog(statvfsError.GetHashCode(), statvfsError.GetDescription());
            request.LastException = statvfsError;
          }
          if (phase != 11)
          {
            request.RemoveRequestId();
            request.RemovePacket();
            if(request.LastException != null){
              request.LastException = null;
              request.Retries = phase = 3;
            }
            else
            {
              request.Retries = phase = 11;
            }
          }
        }
        if (phase == 3)
        {
          SftpPacket spacePacket = SftpPacketFactory.Create((byte)200);
          spacePacket.WriteAscii("space-available");
          spacePacket.WriteEncoded(request.HostName, GetCharset());
          int spaceCode = await ReadBytesAsync(spacePacket);
          request.EnqueueRequestId(spaceCode);
          request.Retries = phase = 4;
        }
        if (phase == 4)
        {
          if (request.PacketCount() == 0)
          {
            await ((IConnectionFlush) GetConnection()).FlushAsync();
            return;
          }
          int spaceHandleSize = request.PeekRequestId();
          SftpPacket spaceHandleBytes = request.PeekPacket();

          try {
            await WriteChunkAsync(spaceHandleBytes, 201, 0, spaceHandleSize, "Query avaliable space");
            long blocksAvailable = spaceHandleBytes.ReadUInt64();
            long fsSpaceFree = spaceHandleBytes.ReadUInt64();
            long fsSpaceTotal = spaceHandleBytes.ReadUInt64();
            long fsSpaceAvail = spaceHandleBytes.ReadUInt64();
            spaceHandleBytes.ReadString();
            receivedBytes = fsSpaceFree > 0 ? fsSpaceFree : fsSpaceAvail;
            droppedBytes = blocksAvailable > 0 ? blocksAvailable : fsSpaceTotal;
          }
          catch(SshException spaceError) {
            droppedBytes = 0;
            receivedBytes = 0;
            request.LastException = spaceError;
          }
          request.RemoveRequestId();
          request.RemovePacket();
          request.Retries = phase = 11;
        }
        if (phase == 11)
        {
          if (request.LastException != null) throw request.LastException;
        }
      }
      catch (Exception caughtException)
      {
        request.LastException = caughtException as SshException ?? new SshException(caughtException);
        serverEndpoint.ReportError(request.GroupName, request.LastException.GetCode(), request.LastException.GetDescription(), request.LocalPath, request.UserName);
        request.Retries = 11;
      }
      if (request.Retries == 11)
      {
        request.Retries = 99;
        RemoveOperation(request);
      }
    }
    #if !NETSTANDARD2_0
    public async Task<string> UploadAsync(bool referenceType, bool useCache)
    #else
    private async Task<string> UploadAsync(bool referenceType, bool useCache)
    #endif
    {
      SftpSessionState context = CreateRequest(referenceType ? 4 : 5);
      if(useCache){
        return context.GroupName;
      }
      await ProcessRequestAsync(context);
      return "";
    }
    #if !NETSTANDARD2_0
    public async Task<string> DownloadAsync(bool useCache)
    #else
    private async Task<string> DownloadAsync(bool useCache)
    #endif
    {
      SftpSessionState context = CreateRequest(3);
      if(useCache){
        return context.GroupName;
      }
      await ProcessRequestAsync(context);
      return "";
    }
  }
}
