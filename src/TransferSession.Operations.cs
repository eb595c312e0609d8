/*
 * Runs SFTP-style session operations. Each one either forwards to ProxyChannelState when UsesProxy
 * is set, or sends a numbered request through ReadResponseAsync. The chunk methods call
 * AuthenticateAsync first when no proxy channel state exists or the session is listening. The
 * queue methods only append to or empty SftpPacketQueue. Logon through a proxy discards the
 * current proxy channel state and authenticates again.
 */
using System;
using System.Collections.Generic;
using SshClient;
using System.Threading.Tasks;
namespace SshClient {
    internal partial class TransferSession : IAuthSettings, ISftpSession {
        #region Public Methods
        public async Task DownloadAsync() {
            await this.ReadResponseAsync(3);
        }

        public async Task InterruptAsync() {
            await this.ReadResponseAsync(0);
        }

        /// <summary>
        /// Without a proxy, the path reaches the request only through SetLocalDirectory, which is
        /// called just before ReadResponseAsync. The remove and rename methods follow the same two
        /// steps.
        /// </summary>
        public async Task MakeDirectoryAsync(string file) {
            if (UsesProxy) {
                await ProxyChannelState.P(file, false);
                return;
            }
            this.SetLocalDirectory(file);
            await this.ReadResponseAsync(9);
        }
        public async Task RemoveDirectoryAsync(string file) {
            if (UsesProxy) {
                await ProxyChannelState.E(file, false);
                return;
            }
            this.SetLocalDirectory(file);
            await this.ReadResponseAsync(10);
        }
        public async Task RenameFileAsync(string path) {
            if (UsesProxy) {
                await ProxyChannelState.J(path, false);
                return;
            }
            this.SetLocalDirectory(path);
            await this.ReadResponseAsync(7);
        }

        /// <summary>
        /// This method tests ProxyChannelState for null instead of checking UsesProxy, and it does
        /// nothing when there is no proxy channel state.
        /// </summary>
        public async Task ResolveLinkTargetAsync(string path) {
            if (ProxyChannelState != null) await ProxyChannelState.rD(path);
        }

        public async Task ListDirectoryAsync() {
            if (UsesProxy) {
                await ProxyChannelState.qU(false);
                return;
            }
            await this.ReadResponseAsync(8);
        }

        /// <summary>
        /// The method authenticates when no proxy channel state exists or while IsListening is set,
        /// then returns the proxy's integer result for this offset and length.
        /// </summary>
        public async Task<int> UploadChunkAsync(string key, string tag, long offset, int length, byte[] payload) {
            if (ProxyChannelState == null || IsListening) await AuthenticateAsync();
            return await ProxyChannelState.H(key, tag, offset, length, payload);
        }

        public async Task WriteChunkAsync(string key, string tag, long offset, int length, byte[] payload) {
            if (ProxyChannelState == null || IsListening) await AuthenticateAsync();
            await ProxyChannelState.S(key, tag, offset, length, payload);
        }

        /// <summary>
        /// The first name is added before the second. Nothing is awaited, so the method finishes
        /// synchronously.
        /// </summary>
        public async Task QueueFileAsync(string first, string second) {
            SftpPacketQueue.Add(first);
            SftpPacketQueue.Add(second);
        }

        public async Task ClearQueueAsync() {
            SftpPacketQueue.Clear();
        }
        #endregion

        #region Private
        /// <summary>
        /// This method does nothing when there is no proxy channel state.
        /// </summary>
        private async Task CancelAsync() {
            if (ProxyChannelState != null) await ProxyChannelState.lw();
        }
        private async Task KeepAliveAsync() {
            await this.ReadResponseAsync(26);
        }
        public async Task UploadAsync() {
            await this.ReadResponseAsync(4);
        }

        /// <summary>
        /// The non-proxy path calls ReceiveAsync rather than ReadResponseAsync. The proxy path
        /// passes CachedEntry instead of an argument.
        /// </summary>
        public async Task UpdateFileAttributesAsync() {
            if (UsesProxy) {
                await ProxyChannelState.H(CachedEntry, false);
                return;
            }
            await this.ReceiveAsync(12);
        }

        /// <summary>
        /// This method only replaces the stored stream reference. It does not close or dispose the
        /// previous stream.
        /// </summary>
        public async Task SetDownloadStreamAsync(IDataStream value) {
            ReadStream = value;
        }
        public async Task SetUploadStreamAsync(IDataStream value) {
            WriteStream = value;
        }

        /// <summary>
        /// With a proxy, the request is sent and RA is called. The proxy channel state is then
        /// cleared and AuthenticateAsync runs before rt is called on the state it leaves.
        /// </summary>
        public async Task LogonAsync() {
            if (UsesProxy) {
                await ReadResponseAsync(1);
                RA();
                ProxyChannelState = null;
                await AuthenticateAsync();
                await ProxyChannelState.rt("");
                return;
            }
            // Without a proxy, a failed request calls y on the base only while IsBusy, then
            // rethrows the original exception.
            try
            {
                await this.ReadResponseAsync(1);
            }
            catch
            {
                if (IsBusy)
                {
                    ((ProtocolBase)this).y();
                }
                throw;
            }
        }
        #endregion
    }
}
