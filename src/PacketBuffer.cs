#pragma warning disable CS1591

namespace SshClient
{
    internal sealed class PacketBuffer
    {
        public byte[] Data = (byte[])null;
        public long Position = 0;

        internal PacketBuffer(byte[] data) => this.Data = data;
    }
}
