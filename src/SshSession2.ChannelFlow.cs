using System;
using System.Collections;
using System.Threading.Tasks;

namespace SshClient
{
  internal abstract partial class SshSession2 : HttpProxyConnection
  {
        /// <summary>
        /// Looks up the channel named by the packet's channel field. An unknown id yields null only
        /// when ignoreUnknownChannels is set; otherwise it throws SshException 1023.
        /// </summary>
        protected internal async Task<Channel> ReadPacketAsync(SftpPacket packet, bool accepted)
        {
            string text;
            Channel Result;
            text = packet.pS().ToString() ?? "";
            if (!channels.ContainsKey(text))
            {
                if (ignoreUnknownChannels)
                {
                    Result = null;
                }
                else
                {
                    string reason = "Received channel message with an invalid channel id.";
                    throw new SshException(1023, reason);
                }
            }
            else
            {
                Channel channel = (Channel)BufferPool.w(channels, text);
                if (accepted)
                {
                    int reasonCode = packet.S();
                    channel.i(reasonCode);
                    // Disposes the channel only when its LN() value has fallen to zero or below,
                    // the session is not ready, key exchange is complete and LE() holds. The
                    // disposed channel is still returned to the caller.
                    if (channel.LN() <= 0 && !isReady && IsKexComplete() && channel.LE())
                    {
                        await DisposeChannelAsync(channel).ConfigureAwait(continueOnCapturedContext: false);
                    }
                }
                Result = channel;
            }
            return Result;
        }

        protected internal async Task DisposeChannelAsync(Channel channel)
        {
            // Sends the difference between windowSize and LN() as message 93. For example, a
            // windowSize of 131072 with LN() at 100000 sends 31072. That amount is passed to n()
            // only after the send succeeds, so a failed send leaves the channel unchanged.
            int num = windowSize - channel.LN();
            SftpPacket packet = DecodePacketType(93);
            packet.rp(channel.Ld());
            packet.rp(num);
            await SendPacketAsync(packet).ConfigureAwait(continueOnCapturedContext: false);
            channel.n(num);
        }

        public async Task DisconnectAsync()
        {
            await SendEofAsync(GetChannel(nextChannelId.ToString() ?? "")).ConfigureAwait(continueOnCapturedContext: false);
        }

        public async Task SendEofAsync(Channel channel)
        {
            // Lh() is awaited first and only when sendEofOnClose is set; LA() always runs afterwards.
            if (sendEofOnClose)
            {
                await channel.Lh().ConfigureAwait(continueOnCapturedContext: false);
            }
            await channel.LA().ConfigureAwait(continueOnCapturedContext: false);
        }

        protected internal async Task SendRequestAsync(string serviceName)
        {
            LogInfo("Requesting service: \"" + serviceName + "\".");
            SftpPacket packet = DecodePacketType(5);
            packet.rA(serviceName);
            // Sends message 5 and waits for message 6 as the reply, so the "accepted" log line is
            // written only after that reply arrives.
            await ProcessMessageAsync(packet, 6).ConfigureAwait(continueOnCapturedContext: false);
            LogInfo("Service request \"" + serviceName + "\" accepted.");
        }

        protected internal virtual async Task SendWindowAdjustAsync(Channel channel, int state)
        {
            channel.ro(state);
            await HandleChannelDataAsync(channel).ConfigureAwait(continueOnCapturedContext: false);
            if (channel.Lk() > 0 && GetTimeout() == 0)
            {
                // Clearing with & -2 removes bit 0 of the channel's flags and leaves every other
                // bit as it was.
                channel.rV(channel.Ls() & -2);
                if (channel.LU())
                {
                    OnChannelOpened(channel);
                }
            }
        }

        private async Task HandleChannelDataAsync(Channel channel)
        {
            // One walk at a time per channel, so no queued byte goes out twice or out of order; a
            // walk asked for while another runs is made by the running one.
            channel.walkAgain = true;
            while (channel.walkAgain && System.Threading.Interlocked.Exchange(ref channel.walking, 1) == 0)
            {
                channel.walkAgain = false;
                int m = 0;
                try
                {
                    // Walks the pending data in pieces no longer than maxPacketSize, advancing the offset
                    // m each time. It stops when U() returns zero or less, so empty pending data sends
                    // nothing.
                    while (m <= channel.x())
                    {
                        int num = channel.U(channel.x() - m, maxPacketSize);
                        if (num <= 0)
                        {
                            break;
                        }
                        await SendChannelDataAsync(channel, channel.g(), m, num).ConfigureAwait(continueOnCapturedContext: false);
                        m += num;
                    }
                }
                finally
                {
                    // Passes the total sent to U(m) once after the loop, and only when something was
                    // actually sent.
                    // A send that throws ends the walk here too, so what went out is not sent again.
                    if (m > 0)
                    {
                        channel.U(m);
                    }
                    System.Threading.Interlocked.Exchange(ref channel.walking, 0);
                }
            }
        }

        private async Task SendKeepAliveAsync(bool useFastPath)
        {
            // flushLock serializes flushing, so queued packets leave in queue order. The finally block
            // releases it even when a write throws.
            await flushLock.WaitAsync();
            try
            {
                while (outgoingData.J() > 0)
                {
                    if (!useFastPath)
                    {
                        try
                        {
                            await FlushAsync(outgoingData.c(), 1).ConfigureAwait(continueOnCapturedContext: false);
                        }
                        catch (SshException ex)
                        {
                            // What went out before error 135 leaves the buffer; the rest stays first.
                            // As below, the caller's packet has not gone: 1130, not 135 (which
                            // ProcessPacketAsync gives only for a packet that is on its way).
                            outgoingData.r(0, GetAvailableBytes());
                            if (ex.d() != 135)
                            {
                                throw;
                            }
                            throw new SshException(1130, "operation would block");
                        }
                        outgoingData.b();
                        continue;
                    }
                    byte[] array = outgoingData.c();
                    try
                    {
                        // The bytes are removed from the queue before they are written. If the write
                        // fails, they are not retried; on error 135 the unsent rest goes back.
                        outgoingData.b();
                        await WriteBufferAsync(array, array.Length).ConfigureAwait(continueOnCapturedContext: false);
                        array = null;
                    }
                    catch (SshException ex2)
                    {
                        SshException ex3 = ex2;
                        if (ex3.d() != 135)
                        {
                            throw ex3;
                        }
                        outgoingData.H(array, GetAvailableBytes(), array.Length - GetAvailableBytes());
                        // Error code 135 from the write is rethrown as SshException 1130; any
                        // other code is rethrown unchanged.
                        throw new SshException(1130, "operation would block");
                    }
                }
            }
            finally
            {
                flushLock.Release();
            }
        }

        internal async Task ReceivePacketsAsync(int flagMode)
        {
            try
            {
                await stateLock.WaitAsync();
                Task task = Task.Run((Func<Task>)GetCredentialsAsync);
                IEnumerator enumerator = BufferPool.g(channels);
                while (enumerator.MoveNext())
                {
                    Channel channel = (Channel)BufferPool.w(channels, enumerator.Current);
                    switch (flagMode)
                    {
                        // Mode 1 clears bit 2 (& -5) and mode 2 clears bit 1 (& -3). Any other
                        // mode clears nothing, but LU() is still checked for each channel.
                        case 1:
                            channel.rV(channel.Ls() & -5);
                            break;
                        case 2:
                            channel.rV(channel.Ls() & -3);
                            break;
                    }
                    if (channel.LU())
                    {
                        OnChannelOpened(channel);
                    }
                    channel = null;
                }
            }
            finally
            {
                stateLock.Release();
            }
        }
    }
}
