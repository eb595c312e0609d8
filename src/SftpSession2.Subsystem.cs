/*
 * Opens an SFTP channel on a client connection and negotiates the protocol version. It requests a
 * channel and starts the sftp subsystem, or an exec with authToken, falling back to a shell on
 * SshException. It then sends an initial packet holding fileAccessMode and flushes until a reply
 * is queued. It settles on the lower version and, above 3, reads the newline extension.
 */
using System;
using System.IO;
using System.Security;
using System.Threading.Tasks;

#pragma warning disable CS1591

namespace SshClient
{
    internal sealed partial class SftpSession2 : ScpCommandBase
    {
        private async Task StartSftpSubsystemAsync(SshClientSession connection)
        {
            await connection.ChannelRequestAsync(this, null);
            try
            {
                // A null or empty authToken selects the standard subsystem.
                if (ArrayHelper.IsNullOrEmpty(authToken))
                    await connection.StartServiceAsync(this, "subsystem", "sftp");
                else
                    await connection.StartServiceAsync(this, "exec", authToken);
            }
            catch (SshException)
            {
                // A failure of the shell request itself is not caught and propagates.
                connection.LogInfo("Request for sftp subsystem failed; attempting fallback.");
                await connection.StartServiceAsync(this, "shell", null);
            }
            SftpPacket os = SftpPacketFactory.Create((byte)1);
            os.WriteInt(fileAccessMode);
            int requestId = await this.ReadBytesAsync(os);
            // No timeout bounds this loop.
            while (this.PacketCount() == 0)
                await ((IConnectionFlush)connection).FlushAsync();
            SftpPacket response = this.PeekPacket();
            this.RemoveFirstPacket();
            await this.WriteChunkAsync(response, 2, 0, requestId, "FXP initialization");
            this.protocolVersionNumber = response.ReadInt();
            // Example: the server reports 6 and fileAccessMode is 3, so version 3 is used and
            // extensions are skipped.
            this.protocolVersionNumber = Math.Min(this.fileAccessMode, this.protocolVersionNumber);
            if (this.protocolVersionNumber > 3)
            {
                // Pairs are read until the packet ends, and only the first newline entry is kept.
                while (response.GetPosition() < response.GetLength())
                {
                    string extensionName = response.ReadString();
                    string extensionValue = response.ReadString();
                    if (extensionName.Equals("newline"))
                    {
                        this.receiveBuffer = ArrayHelper.ToBytes(extensionValue);
                        break;
                    }
                }
            }
            connection.LogInfo("Negotiated SFTP protocol draft version: " + this.protocolVersionNumber.ToString());
            base.isInitialized = true;
        }
    }
}
