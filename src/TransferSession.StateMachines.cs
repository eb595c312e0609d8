/*
 * Runs the asynchronous SFTP steps of TransferSession as hand-built IAsyncStateMachine classes.
 * Each entry method fills a machine's fields, sets its state to -1, starts it through an
 * AsyncTaskMethodBuilder and returns the builder's task. The state field is -1 while running, 0 to
 * 3 while suspended at a numbered await, and -2 once the task is completed. RequestStatusAsync
 * takes the next packet from the shared ReceiveQueue under a lock and checks its response id, type
 * and status. The other machines either hand the work to ProxyChannelState when UsesProxy is set,
 * or build a request with SftpPacketFactory and await SendRequestAsync. EmptyPayload carries the
 * open directory handle from OpenDirectoryAsync to the read and close steps of ReadDirectoryAsync.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace SshClient
{
    internal partial class TransferSession : IAuthSettings, ISftpSession
    {
        // Each method below starts one of the state machines of this file and returns its task.

        /// <summary>
        /// Waits for the next reply, which must answer responseId with a packet of responseType
        /// or a status of 0 or errorCode (-1 accepts anything); commandName names the request in
        /// errors.
        /// </summary>
        public Task<SftpPacket> RequestStatusAsync(int responseType, int errorCode, int responseId, string commandName)
        {
            // Every argument is copied into the machine before Start. Start runs the first
            // MoveNext on the calling thread, so that run must already see these values.
            ResponseReaderStateMachine machine = new ResponseReaderStateMachine();
            machine.Owner = this;
            machine.expectedResponseType = responseType;
            machine.expectedErrorCode = errorCode;
            machine.expectedResponseId = responseId;
            machine.commandName = commandName;
            machine.Builder = AsyncTaskMethodBuilder<SftpPacket>.Create();
            // State -1 marks a run that has not awaited yet. MoveNext then skips both resume
            // branches and begins by setting IsAuthenticated4.
            machine.State = -1;
            // Start runs synchronously up to the first await that is not yet complete. The
            // returned task can therefore already hold the packet or the failure.
            machine.Builder.Start(ref machine);
            return machine.Builder.Task;
        }

        /// <summary>
        /// Sends a close request (packet type 4) for handle. No request is sent, and the task
        /// completes at once, when Ml() returns false or ByteWriter.i(handle, Defaults.afk) returns
        /// true.
        /// </summary>
        private Task CloseHandleAsync(byte[] handle)
        {
            CloseHandleStateMachine machine = new CloseHandleStateMachine();
            machine.owner = this;
            machine.handle = handle;
            machine.builder = AsyncTaskMethodBuilder.Create();
            machine.state = -1;
            machine.builder.Start(ref machine);
            return machine.builder.Task;
        }

        /// <summary>
        /// Walks queue in order. It awaits CloseAsync on each TransferRequest that is not idle,
        /// then hands any non-empty GetData() bytes to SendBytesAsync, one item at a time.
        /// </summary>
        private Task WriteQueueAsync(ByteQueue queue)
        {
            ProcessQueueStateMachine machine = new ProcessQueueStateMachine();
            machine.owner = this;
            machine.queue = queue;
            machine.builder = AsyncTaskMethodBuilder.Create();
            machine.state = -1;
            machine.builder.Start(ref machine);
            return machine.builder.Task;
        }

        /// <summary>
        /// When UsesProxy is set, the path goes to ProxyChannelState.qi. Otherwise a packet of type
        /// 11 is sent, and the handle from the reply is stored in EmptyPayload for the read and
        /// close steps.
        /// </summary>
        private Task OpenDirectoryAsync(string path)
        {
            OpenDirectoryStateMachine machine = new OpenDirectoryStateMachine();
            machine.owner = this;
            machine.path = path;
            machine.builder = AsyncTaskMethodBuilder.Create();
            machine.state = -1;
            machine.builder.Start(ref machine);
            return machine.builder.Task;
        }

        /// <summary>
        /// Closes the handle held in EmptyPayload and resets it to Defaults.afk, or calls
        /// ProxyChannelState.pd when UsesProxy is set.
        /// </summary>
        private Task CloseDirectoryAsync()
        {
            ResetHandleStateMachine machine = new ResetHandleStateMachine();
            machine.owner = this;
            machine.builder = AsyncTaskMethodBuilder.Create();
            machine.state = -1;
            machine.builder.Start(ref machine);
            return machine.builder.Task;
        }

        /// <summary>
        /// Lists the directory named by LastReply. Included entries go to rp, and the directory
        /// handle is closed even when reading fails.
        /// </summary>
        private Task ReadDirectoryAsync()
        {
            HandshakeMachine machine = new HandshakeMachine();
            machine.owner = this;
            machine.builder = AsyncTaskMethodBuilder.Create();
            machine.state = -1;
            machine.builder.Start(ref machine);
            return machine.builder.Task;
        }

        /// <summary>
        /// The resulting bytes come from ProxyChannelState.c when UsesProxy is set. Otherwise they
        /// are pH() of the type 102 reply to an open request built from remotePath, localName and
        /// isText.
        /// </summary>
        private Task<byte[]> OpenFileAsync(string remotePath, string localName, bool isText)
        {
            DownloadStateMachine machine = new DownloadStateMachine();
            machine.owner = this;
            machine.remotePath = remotePath;
            machine.localName = localName;
            machine.isText = isText;
            machine.builder = AsyncTaskMethodBuilder<byte[]>.Create();
            machine.state = -1;
            machine.builder.Start(ref machine);
            return machine.builder.Task;
        }

        /// <summary>
        /// Builds a TransferRequest for remoteFile. Depending on ConnectionState2, it first checks
        /// existence and fetches existing entry info, which can change the offset used.
        /// </summary>
        private Task<TransferRequest> OpenHandleAsync(string remoteFile, long offset)
        {
            OpenHandleMachine machine = new OpenHandleMachine();
            machine.owner = this;
            machine.remoteFile = remoteFile;
            machine.offset = offset;
            machine.builder = AsyncTaskMethodBuilder<TransferRequest>.Create();
            machine.state = -1;
            machine.builder.Start(ref machine);
            return machine.builder.Task;
        }

        /// <summary>
        /// Hands handle to ProxyChannelState.qe when UsesProxy is set, and to CloseHandleAsync
        /// otherwise.
        /// </summary>
        private Task SendBytesAsync(byte[] handle)
        {
            RemoveFileStateMachine machine = new RemoveFileStateMachine();
            machine.owner = this;
            machine.path = handle;
            machine.builder = AsyncTaskMethodBuilder.Create();
            machine.state = -1;
            machine.builder.Start(ref machine);
            return machine.builder.Task;
        }

        private sealed partial class ResponseReaderStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// -1 while running, 0 while suspended in the wait before a packet is taken, 1 while
            /// suspended in the wait after validation, and -2 once Builder is completed.
            /// </summary>
            public int State;
            public AsyncTaskMethodBuilder<SftpPacket> Builder;
            public TransferSession Owner;
            public int expectedResponseType;
            public int expectedErrorCode;
            public int expectedResponseId;
            public string commandName;

            /// <summary>
            /// One awaiter slot serves both await points, since both await a plain Task. It is
            /// reset to default on resume so the finished task is not kept alive.
            /// </summary>
            TaskAwaiter awaiter;

            /// <summary>
            /// The dequeued packet. It lives in a field so it survives the second wait, and it is
            /// cleared on completion so the finished machine does not keep it.
            /// </summary>
            SftpPacket packet;

            /// <summary>
            /// Keeps the ReceiveQueue reference that was locked, so Monitor.Exit gets the same
            /// object that Monitor.Enter got.
            /// </summary>
            ByteQueue fileHandle;

            /// <summary>
            /// Lock-taken flag for Monitor.Enter. It stays false if Enter throws before the lock is
            /// taken, so the finally releases only a held lock.
            /// </summary>
            bool isFinished;

            /// <summary>
            /// Holds the message type of the dequeued packet, as returned by
            /// SshSession2.ReadMessageType.
            /// </summary>
            int retryCount;

            /// <summary>
            /// This field and the four string fields after it only hold the error text built just
            /// before an SshException is thrown.
            /// </summary>
            string tempPath;

            string remoteName;

            string localName;

            string targetPath;

            string sourcePath;

            void IAsyncStateMachine.MoveNext()
            {
                // st mirrors State locally. The finally blocks test st < 0 to tell a real exit
                // from a suspension: a suspension sets st to 0 or 1 before returning.
                int st = State;
                SftpPacket result;
                try
                {
                    // Only a fresh run sets IsAuthenticated4. A resumed run is still inside the
                    // span that the following finally closes.
                    if (st != 0 && st != 1)
                        Owner.IsAuthenticated4 = true;
                    if (st != 1)
                    {
                        try
                        {
                            bool resuming = st == 0;
                            // Loops while ReceiveQueue is empty. The resuming flag forces one pass
                            // after a resume, so the stored awaiter is finished even if a packet
                            // has arrived since.
                            while (resuming || Owner.ReceiveQueue.Count == 0)
                            {
                                TaskAwaiter flushAwaiter;
                                if (resuming)
                                {
                                    resuming = false;
                                    flushAwaiter = awaiter;
                                    awaiter = default(TaskAwaiter);
                                    State = st = -1;
                                }
                                else
                                {
                                    flushAwaiter = ((IConnectionFlush)Owner).J().GetAwaiter();
                                    if (!flushAwaiter.IsCompleted)
                                    {
                                        // State and awaiter must be stored before
                                        // AwaitUnsafeOnCompleted, because the continuation may run
                                        // MoveNext on another thread right away. The return then
                                        // leaves the finally with st = 0, so IsAuthenticated4
                                        // stays set.
                                        State = st = 0;
                                        awaiter = flushAwaiter;
                                        ResponseReaderStateMachine self = this;
                                        Builder.AwaitUnsafeOnCompleted(ref flushAwaiter, ref self);
                                        return;
                                    }
                                }
                                // GetResult rethrows any failure of the J() task. That exception
                                // passes through the finally and reaches the outer catch.
                                flushAwaiter.GetResult();
                                // After each wait, a false Ml() ends the read with SshException
                                // 1001 instead of waiting again on an empty queue.
                                if (!Owner.Ml())
                                {
                                    tempPath = "Encountered error while waiting for packet: server disconnected.";
                                    throw new SshException(1001, tempPath);
                                }
                            }
                        }
                        finally
                        {
                            // Runs when the wait ends for good, whether by a queued packet or by
                            // an exception, but not on suspension. It clears IsAuthenticated4 and
                            // calls BufferPool.d with Owner.age.
                            if (st < 0)
                            {
                                Owner.IsAuthenticated4 = false;
                                BufferPool.d(Owner.age);
                            }
                        }
                        packet = null;
                        fileHandle = Owner.ReceiveQueue;
                        isFinished = false;
                        try
                        {
                            // The queue object itself is the lock. The packet at index 0 is read
                            // and removed inside the same lock, so no one else can take or shift
                            // it between the two steps.
                            Monitor.Enter((object)fileHandle, ref isFinished);
                            packet = (SftpPacket)Owner.ReceiveQueue[0];
                            Owner.ReceiveQueue.RemoveAt(0);
                        }
                        finally
                        {
                            if (isFinished)
                                Monitor.Exit((object)fileHandle);
                        }
                        fileHandle = null;
                        // From here on the message type decides the checks. For example, 101 takes
                        // the status branch, and any other type must equal expectedResponseType.
                        retryCount = SshSession2.ReadMessageType(packet);
                    }
                    try
                    {
                        bool resumingCommand = st == 1;
                        if (!resumingCommand)
                        {
                            // Packets of type 2 skip the response-id check. For every other type,
                            // pS() is read into WriteCount and must equal expectedResponseId. With
                            // expected 7 and received 9, the error is 1105 with "(expected
                            // response id 7; received 9)".
                            if (retryCount != 2)
                            {
                                Owner.WriteCount = packet.pS();
                                if (Owner.WriteCount != expectedResponseId)
                                {
                                    remoteName = commandName + " failed: received invalid response from server (expected response id " + expectedResponseId.ToString() + "; received " + Owner.WriteCount.ToString() + ").";
                                    throw new SshException(1105, remoteName);
                                }
                            }
                            // An expectedErrorCode of -1 turns off both the status check and the
                            // type check, so any packet with a matching id is returned.
                            if (expectedErrorCode != -1)
                            {
                                // For a type 101 reply, the status is read into ReadCount. Status
                                // 0 and expectedErrorCode are accepted; any other status throws
                                // 1103.
                                if (retryCount == 101)
                                {
                                    Owner.ReadCount = packet.pS();
                                    if (Owner.ReadCount != 0 && Owner.ReadCount != expectedErrorCode)
                                    {
                                        localName = null;
                                        // With PendingRequests above 2, the error text is read
                                        // from the packet with rK. Otherwise it comes from
                                        // SftpPacketFactory.V for the numeric status.
                                        if (Owner.PendingRequests > 2)
                                            localName = packet.rK(((ProtocolBase)Owner).r());
                                        else
                                            localName = SftpPacketFactory.V(Owner.ReadCount);
                                        // For example, commandName "Close file handle", status 2
                                        // and text "No such file" give "Close file handle failed
                                        // [2]: No such file." An empty or null text leaves "Close
                                        // file handle failed [2]."
                                        targetPath = commandName + " failed [" + Owner.ReadCount.ToString() + "]";
                                        if (localName != null && localName.Length > 0)
                                            targetPath = targetPath + ": " + localName;
                                        // Adds a closing period only when the message lacks one,
                                        // so a server text that already ends with "." is not
                                        // doubled.
                                        if (!targetPath.EndsWith(".", StringComparison.Ordinal))
                                            targetPath += ".";
                                        throw new SshException(1103, targetPath);
                                    }
                                }
                                else if (retryCount != expectedResponseType)
                                {
                                    sourcePath = commandName + " failed: received invalid response from server (expected response type " + expectedResponseType.ToString() + "; received " + retryCount.ToString() + ").";
                                    throw new SshException(1105, sourcePath);
                                }
                            }
                        }
                        // After validation, the reader waits on J() until CurrentCommand.Lk() is
                        // above zero. When resuming at state 1, it first finishes the stored
                        // awaiter and then tests again.
                        while (resumingCommand || !(Owner.CurrentCommand.Lk() > 0L))
                        {
                            TaskAwaiter flushAwaiter;
                            if (resumingCommand)
                            {
                                resumingCommand = false;
                                flushAwaiter = awaiter;
                                awaiter = default(TaskAwaiter);
                                State = st = -1;
                            }
                            else
                            {
                                flushAwaiter = ((IConnectionFlush)Owner).J().GetAwaiter();
                                if (!flushAwaiter.IsCompleted)
                                {
                                    State = st = 1;
                                    awaiter = flushAwaiter;
                                    ResponseReaderStateMachine self = this;
                                    Builder.AwaitUnsafeOnCompleted(ref flushAwaiter, ref self);
                                    return;
                                }
                            }
                            flushAwaiter.GetResult();
                        }
                    }
                    finally
                    {
                        // LogPacket runs once the reader leaves for good, on success or failure,
                        // but not when it suspends at state 1.
                        if (st < 0)
                        {
                            Owner.LogPacket(packet, false);
                        }
                    }
                    result = packet;
                }
                catch (Exception ex)
                {
                    // On failure, the packet is dropped and State is set to -2 before the
                    // exception is stored. No path leaves Builder uncompleted.
                    State = -2;
                    packet = null;
                    Builder.SetException(ex);
                    return;
                }
                State = -2;
                packet = null;
                Builder.SetResult(result);
            }

            /// <summary>
            /// The machine is a class, so the builder's boxed copy and this instance are the same
            /// object. There is nothing to record.
            /// </summary>
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine js)
            {
            }
        }
        private sealed class CloseHandleStateMachine : IAsyncStateMachine
        {
            public int state;
            public AsyncTaskMethodBuilder builder;
            public byte[] handle;
            public TransferSession owner;

            /// <summary>
            /// Kept in a field so the request stays referenced across the suspension. It is cleared
            /// after the reply.
            /// </summary>
            SftpPacket request;
            TaskAwaiter<SftpPacket> responseAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int st = this.state;
                try
                {
                    // Resuming at state 0 goes straight to the reply. A fresh run sends only when
                    // Ml() is true and ByteWriter.i(handle, Defaults.afk) is false; otherwise the
                    // task completes with no request.
                    if (st == 0 || (owner.Ml() && !ByteWriter.i(handle, Defaults.afk)))
                    {
                        TaskAwaiter<SftpPacket> closeAwaiter;
                        if (st == 0)
                        {
                            closeAwaiter = responseAwaiter;
                            responseAwaiter = default(TaskAwaiter<SftpPacket>);
                            this.state = st = -1;
                        }
                        else
                        {
                            // Packet type 4 from SftpPacketFactory.x, with the handle bytes added
                            // by rU.
                            request = SftpPacketFactory.x((byte)4);
                            request.rU(handle);
                            // Passes 101, 0 and the label "Close file handle" to SendRequestAsync
                            // for the reply checks.
                            closeAwaiter = owner.SendRequestAsync(request, 101, 0, "Close file handle").GetAwaiter();
                            if (!closeAwaiter.IsCompleted)
                            {
                                this.state = st = 0;
                                responseAwaiter = closeAwaiter;
                                CloseHandleStateMachine self = this;
                                builder.AwaitUnsafeOnCompleted(ref closeAwaiter, ref self);
                                return;
                            }
                        }
                        // Only the exception matters here: GetResult rethrows a failed close, and
                        // a returned packet is discarded.
                        closeAwaiter.GetResult();
                        request = null;
                    }
                }
                catch (Exception ex)
                {
                    this.state = -2;
                    builder.SetException(ex);
                    return;
                }
                this.state = -2;
                builder.SetResult();
            }

            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine js)
            {
            }
        }
        private sealed class ProcessQueueStateMachine : IAsyncStateMachine
        {
            public int state;
            public AsyncTaskMethodBuilder builder;
            public ByteQueue queue;
            public TransferSession owner;

            /// <summary>
            /// The position in queue. It is a field so the loop can continue from the same item
            /// after a suspension.
            /// </summary>
            int index;

            TransferRequest request;

            TaskAwaiter awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int st = state;
                try
                {
                    // index is reset only on a fresh run. On a resume it still points at the item
                    // being handled.
                    if (st != 0 && st != 1)
                        index = 0;
                    // A resume at state 0 or 1 enters the body without testing the bound. Each
                    // item otherwise needs index < queue.Count, so an empty queue completes at
                    // once.
                    for (; st == 0 || st == 1 || index < queue.Count; index++)
                    {
                        // State 1 means the send for this item was suspended. Finishing it
                        // completes the item, because its close step already ran.
                        if (st == 1)
                        {
                            TaskAwaiter sendAwaiter = awaiter;
                            awaiter = default(TaskAwaiter);
                            state = st = -1;
                            // Rethrows a failed SendBytesAsync. That ends the whole walk, and
                            // later items are not handled.
                            sendAwaiter.GetResult();
                        }
                        else
                        {
                            TaskAwaiter closeAwaiter;
                            if (st == 0)
                            {
                                closeAwaiter = awaiter;
                                awaiter = default(TaskAwaiter);
                                state = st = -1;
                                closeAwaiter.GetResult();
                            }
                            else
                            {
                                request = (TransferRequest)queue[index];
                                // Idle requests are not closed, but their data can still be sent
                                // below.
                                if (!request.IsIdle())
                                {
                                    closeAwaiter = request.CloseAsync().GetAwaiter();
                                    if (!closeAwaiter.IsCompleted)
                                    {
                                        state = st = 0;
                                        awaiter = closeAwaiter;
                                        ProcessQueueStateMachine self = this;
                                        builder.AwaitUnsafeOnCompleted(ref closeAwaiter, ref self);
                                        return;
                                    }
                                    closeAwaiter.GetResult();
                                }
                            }
                            // Sends only non-null, non-empty GetData() bytes, and only when Ml()
                            // is true. With Ml() false, the items are still closed but nothing is
                            // sent.
                            if (request.GetData() != null && request.GetData().Length != 0 && owner.Ml())
                            {
                                TaskAwaiter sendAwaiter = owner.SendBytesAsync(request.GetData()).GetAwaiter();
                                if (!sendAwaiter.IsCompleted)
                                {
                                    state = st = 1;
                                    awaiter = sendAwaiter;
                                    ProcessQueueStateMachine self = this;
                                    builder.AwaitUnsafeOnCompleted(ref sendAwaiter, ref self);
                                    return;
                                }
                                sendAwaiter.GetResult();
                            }
                        }
                        // Cleared before index++ so the next item is read fresh from queue.
                        request = null;
                    }
                }
                catch (Exception ex)
                {
                    state = -2;
                    builder.SetException(ex);
                    return;
                }
                state = -2;
                builder.SetResult();
            }

            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine js)
            {
            }
        }
        private sealed class OpenDirectoryStateMachine : IAsyncStateMachine
        {
            public int state;
            public AsyncTaskMethodBuilder builder;
            public string path;
            public TransferSession owner;

            /// <summary>
            /// The request and response packets are fields so they survive the suspension at state
            /// 1. They are cleared on both exit paths.
            /// </summary>
            SftpPacket request;

            SftpPacket response;

            SftpPacket result;

            TaskAwaiter proxyAwaiter;

            TaskAwaiter<SftpPacket> responseAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int st = this.state;
                try
                {
                    // State 0 resumes the proxy branch and state 1 the direct branch. A fresh run
                    // picks the branch by UsesProxy.
                    if (st == 0 || (st != 1 && this.owner.UsesProxy))
                    {
                        TaskAwaiter pending;
                        if (st == 0)
                        {
                            pending = proxyAwaiter;
                            proxyAwaiter = default(TaskAwaiter);
                            this.state = st = -1;
                        }
                        else
                        {
                            // In proxy mode, only ProxyChannelState.qi is awaited, and
                            // EmptyPayload is left as it was.
                            pending = this.owner.ProxyChannelState.qi(path).GetAwaiter();
                            if (!pending.IsCompleted)
                            {
                                this.state = st = 0;
                                proxyAwaiter = pending;
                                OpenDirectoryStateMachine self = this;
                                builder.AwaitUnsafeOnCompleted(ref pending, ref self);
                                return;
                            }
                        }
                        pending.GetResult();
                    }
                    else
                    {
                        TaskAwaiter<SftpPacket> pending;
                        if (st == 1)
                        {
                            pending = responseAwaiter;
                            responseAwaiter = default(TaskAwaiter<SftpPacket>);
                            this.state = st = -1;
                        }
                        else
                        {
                            // Open-directory packet of type 11, with the path added by E using the
                            // encoding value from r().
                            request = SftpPacketFactory.x((byte)11);
                            request.E(path, ((ProtocolBase)this.owner).r());
                            // The reply checks get 102 and 0, and "Open remote directory" is the
                            // label in errors.
                            pending = this.owner.SendRequestAsync(request, 102, 0, "Open remote directory").GetAwaiter();
                            if (!pending.IsCompleted)
                            {
                                this.state = st = 1;
                                responseAwaiter = pending;
                                OpenDirectoryStateMachine self = this;
                                builder.AwaitUnsafeOnCompleted(ref pending, ref self);
                                return;
                            }
                        }
                        result = pending.GetResult();
                        response = result;
                        result = null;
                        // The handle pH() from the reply is stored in EmptyPayload. The read loop
                        // sends it with every type 12 request, and CloseDirectoryAsync closes it.
                        this.owner.EmptyPayload = response.pH();
                    }
                }
                catch (Exception ex)
                {
                    this.state = -2;
                    request = null;
                    response = null;
                    builder.SetException(ex);
                    return;
                }
                this.state = -2;
                request = null;
                response = null;
                builder.SetResult();
            }

            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine js)
            {
            }
        }
        private sealed class ResetHandleStateMachine : IAsyncStateMachine
        {
            public int state;
            public AsyncTaskMethodBuilder builder;
            public TransferSession owner;

            /// <summary>
            /// Both branches await a plain Task, so one awaiter field serves states 0 and 1.
            /// </summary>
            TaskAwaiter awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int st = state;
                try
                {
                    // State 0 resumes the proxy branch and state 1 the direct branch. A fresh run
                    // picks by UsesProxy.
                    if (st == 0 || (st != 1 && owner.UsesProxy))
                    {
                        TaskAwaiter pending;
                        if (st == 0)
                        {
                            pending = this.awaiter;
                            this.awaiter = default(TaskAwaiter);
                            state = st = -1;
                        }
                        else
                        {
                            pending = owner.ProxyChannelState.pd().GetAwaiter();
                            if (!pending.IsCompleted)
                            {
                                state = st = 0;
                                this.awaiter = pending;
                                ResetHandleStateMachine self = this;
                                builder.AwaitUnsafeOnCompleted(ref pending, ref self);
                                return;
                            }
                        }
                        pending.GetResult();
                    }
                    else
                    {
                        TaskAwaiter pending;
                        if (st == 1)
                        {
                            pending = this.awaiter;
                            this.awaiter = default(TaskAwaiter);
                            state = st = -1;
                        }
                        else
                        {
                            // Closes whatever handle EmptyPayload holds. CloseHandleAsync itself
                            // decides, through Ml() and ByteWriter.i, whether a request is
                            // actually sent.
                            pending = owner.CloseHandleAsync(owner.EmptyPayload).GetAwaiter();
                            if (!pending.IsCompleted)
                            {
                                state = st = 1;
                                this.awaiter = pending;
                                ResetHandleStateMachine self = this;
                                builder.AwaitUnsafeOnCompleted(ref pending, ref self);
                                return;
                            }
                        }
                        pending.GetResult();
                        // Reset only after the close completed. If the close throws, EmptyPayload
                        // keeps the old handle. Defaults.afk is the same value CloseHandleAsync
                        // tests against before sending.
                        owner.EmptyPayload = Defaults.afk;
                    }
                }
                catch (Exception ex)
                {
                    state = -2;
                    builder.SetException(ex);
                    return;
                }
                state = -2;
                builder.SetResult();
            }

            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine js)
            {
            }
        }
        private sealed class HandshakeMachine : IAsyncStateMachine
        {
            public int state;
            public AsyncTaskMethodBuilder builder;
            public TransferSession owner;

            SftpPacket request;

            /// <summary>
            /// Set when a type 101 reply ends the listing. It is the only exit of the read loop
            /// apart from an exception.
            /// </summary>
            bool endOfList;

            string errorMessage;

            /// <summary>
            /// Holds an exception from the read loop, so the directory can be closed before it is
            /// rethrown.
            /// </summary>
            object caughtException;

            int catchState;

            /// <summary>
            /// The current type 104 reply. Entries are read from it in order, so it must stay in a
            /// field across the per-entry steps.
            /// </summary>
            SftpPacket response;

            SftpPacket result;

            int count;

            int index;

            string fileName;

            string longName;

            RemoteFileInfo fileInfo;

            FtpListItem listItem;

            bool include;

            /// <summary>
            /// The include list from ArrayHelper.U. It lives only for one entry and is cleared
            /// after matching.
            /// </summary>
            string[] includePatterns;

            int includeIndex;

            /// <summary>
            /// The exclude list, built and cleared the same way as includePatterns.
            /// </summary>
            string[] excludePatterns;

            bool excluded;

            int excludeIndex;

            bool excludedSingle;

            TaskAwaiter awaiter;

            TaskAwaiter<SftpPacket> responseAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int st = this.state;
                try
                {
                    // Opening runs on a fresh run or on a resume at state 0. States 1 to 3 are
                    // inside the read loop or the close step.
                    if (st != 1 && st != 2 && st != 3)
                    {
                        TaskAwaiter openAwaiter;
                        if (st == 0)
                        {
                            openAwaiter = awaiter;
                            awaiter = default(TaskAwaiter);
                            this.state = st = -1;
                        }
                        else
                        {
                            // SendQueue is cleared first, even when the following check throws.
                            owner.SendQueue.Clear();
                            // A null or empty LastReply throws 1106 before any request. Nothing
                            // was opened at that point, so no close is attempted.
                            if (owner.LastReply == null || owner.LastReply.Length == 0)
                            {
                                errorMessage = "You must set RemotePath before attempting to list the directory.";
                                throw new SshException(1106, errorMessage);
                            }
                            // An exception from opening goes straight to the outer catch. Only
                            // failures inside the read loop lead to CloseDirectoryAsync.
                            openAwaiter = owner.OpenDirectoryAsync(owner.LastReply).GetAwaiter();
                            if (!openAwaiter.IsCompleted)
                            {
                                this.state = st = 0;
                                awaiter = openAwaiter;
                                HandshakeMachine self = this;
                                builder.AwaitUnsafeOnCompleted(ref openAwaiter, ref self);
                                return;
                            }
                        }
                        openAwaiter.GetResult();
                        // Resets the loop flag and the stored exception once the directory is
                        // open, before the read loop begins.
                        this.endOfList = false;
                        caughtException = null;
                        catchState = 0;
                    }
                    // A resume at state 3 skips the read loop and goes straight to finishing the
                    // close.
                    if (st != 3)
                    {
                        try
                        {
                            if (st != 1 && st != 2)
                                owner.J(1, "", owner.LastReply);
                            do
                            {
                                TaskAwaiter<SftpPacket> readAwaiter;
                                if (st == 2)
                                {
                                    readAwaiter = responseAwaiter;
                                    responseAwaiter = default(TaskAwaiter<SftpPacket>);
                                    this.state = st = -1;
                                }
                                else
                                {
                                    TaskAwaiter readyAwaiter;
                                    if (st == 1)
                                    {
                                        readyAwaiter = awaiter;
                                        awaiter = default(TaskAwaiter);
                                        this.state = st = -1;
                                    }
                                    else
                                    {
                                        // Each batch first awaits Ud(). Only then is a type 12
                                        // request built with the handle from EmptyPayload.
                                        readyAwaiter = owner.Ud().GetAwaiter();
                                        if (!readyAwaiter.IsCompleted)
                                        {
                                            this.state = st = 1;
                                            awaiter = readyAwaiter;
                                            HandshakeMachine self = this;
                                            builder.AwaitUnsafeOnCompleted(ref readyAwaiter, ref self);
                                            return;
                                        }
                                    }
                                    readyAwaiter.GetResult();
                                    request = SftpPacketFactory.x((byte)12);
                                    request.rU(owner.EmptyPayload);
                                    // Passes 104 and 1 with the label "Read remote directory" to
                                    // SendRequestAsync.
                                    readAwaiter = owner.SendRequestAsync(request, 104, 1, "Read remote directory").GetAwaiter();
                                    if (!readAwaiter.IsCompleted)
                                    {
                                        this.state = st = 2;
                                        responseAwaiter = readAwaiter;
                                        HandshakeMachine self = this;
                                        builder.AwaitUnsafeOnCompleted(ref readAwaiter, ref self);
                                        return;
                                    }
                                }
                                result = readAwaiter.GetResult();
                                response = result;
                                result = null;
                                // A type 104 reply carries a count from pS() and then that many
                                // entries. A type 101 reply ends the listing. Any other type loops
                                // for another batch.
                                if (SshSession2.ReadMessageType(response) == 104)
                                {
                                    count = response.pS();
                                    for (index = 0; index < count; index++)
                                    {
                                        // fileName is always read. A second string is read as
                                        // longName only when PendingRequests is 3 or less;
                                        // otherwise longName repeats fileName.
                                        fileName = response.rK(((ProtocolBase)owner).r());
                                        longName = fileName;
                                        if (!(owner.PendingRequests > 3))
                                            longName = response.rK(((ProtocolBase)owner).r());
                                        // RemoteFileInfo is built from the same response and
                                        // PendingRequests. CurrentEntry holds it only while this
                                        // entry is filtered and reported, and is set back to null
                                        // at the end.
                                        fileInfo = new RemoteFileInfo(response, owner.PendingRequests);
                                        owner.CurrentEntry = fileInfo;
                                        listItem = new FtpListItem(longName, fileName, fileInfo.K, fileInfo.I, fileInfo.u, owner.rS(fileInfo.eov));
                                        // When both CurrentDirectory and RemoteTarget pass
                                        // ArrayHelper.jQ, the entry is included without any
                                        // WildcardMatcher call.
                                        include = ArrayHelper.jQ(owner.CurrentDirectory) && ArrayHelper.jQ(owner.RemoteTarget);
                                        if (!include)
                                        {
                                            // If RemoteFileName fails jQ, CurrentDirectory and
                                            // RemoteTarget are split by ArrayHelper.U into lists.
                                            // Otherwise each is used as a single pattern.
                                            if (!ArrayHelper.jQ(owner.RemoteFileName))
                                            {
                                                if (!ArrayHelper.jQ(owner.CurrentDirectory))
                                                {
                                                    this.includePatterns = ArrayHelper.U(owner.CurrentDirectory, owner.RemoteFileName, true);
                                                    // include becomes true at the first pattern for
                                                    // which WildcardMatcher.y returns true, and the loop
                                                    // stops there. With three patterns and a hit on the
                                                    // second, the third is not tried.
                                                    for (includeIndex = 0; includeIndex < this.includePatterns.Length && !include; includeIndex++)
                                                    {
                                                        include = WildcardMatcher.y(fileName, this.includePatterns[includeIndex], owner.Blocking);
                                                    }
                                                    this.includePatterns = null;
                                                }
                                                else
                                                    include = true;
                                                // The exclude list is checked after the include
                                                // decision and can only turn include off. An entry
                                                // that passes both lists is excluded if any exclude
                                                // pattern returns true.
                                                if (!ArrayHelper.jQ(owner.RemoteTarget))
                                                {
                                                    this.excludePatterns = ArrayHelper.U(owner.RemoteTarget, owner.RemoteFileName, true);
                                                    excluded = false;
                                                    for (this.excludeIndex = 0; this.excludeIndex < this.excludePatterns.Length && !excluded; this.excludeIndex++)
                                                    {
                                                        excluded = WildcardMatcher.y(fileName, this.excludePatterns[this.excludeIndex], owner.Blocking);
                                                    }
                                                    // An exclude hit wins over an include hit.
                                                    if (excluded)
                                                        include = false;
                                                    this.excludePatterns = null;
                                                }
                                            }
                                            else
                                            {
                                                // Single-pattern form. A CurrentDirectory that
                                                // passes jQ leaves the entry included.
                                                if (!ArrayHelper.jQ(owner.CurrentDirectory))
                                                    include = WildcardMatcher.y(fileName, owner.CurrentDirectory, owner.Blocking);
                                                else
                                                    include = true;
                                                if (!ArrayHelper.jQ(owner.RemoteTarget))
                                                {
                                                    // A RemoteTarget hit turns off an include decided
                                                    // just above.
                                                    this.excludedSingle = WildcardMatcher.y(fileName, owner.RemoteTarget, owner.Blocking);
                                                    if (this.excludedSingle)
                                                        include = false;
                                                }
                                            }
                                        }
                                        // Only included entries reach rp. The per-entry fields are
                                        // then cleared before the next entry is read.
                                        if (include)
                                            owner.rp(listItem);
                                        owner.CurrentEntry = null;
                                        fileName = null;
                                        longName = null;
                                        fileInfo = null;
                                        listItem = null;
                                    }
                                }
                                else if (SshSession2.ReadMessageType(response) == 101)
                                {
                                    this.endOfList = true;
                                }
                                response = null;
                            }
                            while (!this.endOfList);
                        }
                        catch (Exception ex)
                        {
                            // Any exception from the loop, including bad replies thrown by the
                            // reader, is kept here rather than thrown, so the close below still
                            // runs.
                            caughtException = ex;
                        }
                    }
                    TaskAwaiter syncAwaiter;
                    if (st == 3)
                    {
                        syncAwaiter = awaiter;
                        awaiter = default(TaskAwaiter);
                        this.state = st = -1;
                    }
                    else
                    {
                        // The close runs after a finished listing and after a failed one. If the
                        // close itself throws, that exception reaches the outer catch and the
                        // stored one is lost.
                        syncAwaiter = owner.CloseDirectoryAsync().GetAwaiter();
                        if (!syncAwaiter.IsCompleted)
                        {
                            this.state = st = 3;
                            awaiter = syncAwaiter;
                            HandshakeMachine self = this;
                            builder.AwaitUnsafeOnCompleted(ref syncAwaiter, ref self);
                            return;
                        }
                    }
                    syncAwaiter.GetResult();
                    // The stored exception is rethrown only after the close, through
                    // ExceptionDispatchInfo, so its original stack trace is kept.
                    object pending = caughtException;
                    if (pending != null)
                    {
                        Exception pendingException = pending as Exception;
                        if (pendingException == null)
                            throw (Exception)pending;
                        ExceptionDispatchInfo.Capture(pendingException).Throw();
                    }
                    caughtException = null;
                    // owner.c(1, "", LastReply) runs only when the listing and the close both
                    // succeeded.
                    owner.c(1, "", owner.LastReply);
                }
                catch (Exception ex)
                {
                    this.state = -2;
                    request = null;
                    builder.SetException(ex);
                    return;
                }
                this.state = -2;
                request = null;
                builder.SetResult();
            }

            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine js)
            {
            }
        }
        private sealed class DownloadStateMachine : IAsyncStateMachine
        {
            public int state;
            public AsyncTaskMethodBuilder<byte[]> builder;
            public string remotePath;
            public string localName;
            public bool isText;
            public TransferSession owner;

            SftpPacket request;

            /// <summary>
            /// The reply packet is kept in a field so its pH() can be taken after the resume. It is
            /// cleared on both exit paths.
            /// </summary>
            SftpPacket response;

            byte[] data;

            SftpPacket openResult;

            TaskAwaiter<byte[]> dataAwaiter;

            TaskAwaiter<SftpPacket> responseAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int st = this.state;
                byte[] result;
                try
                {
                    // State 0 resumes the proxy branch and state 1 the direct open. A fresh run
                    // picks by UsesProxy.
                    if (st == 0 || (st != 1 && owner.UsesProxy))
                    {
                        TaskAwaiter<byte[]> pending;
                        if (st == 0)
                        {
                            pending = dataAwaiter;
                            dataAwaiter = default(TaskAwaiter<byte[]>);
                            this.state = st = -1;
                        }
                        else
                        {
                            // In proxy mode, the bytes come straight from ProxyChannelState.c with
                            // the same three arguments.
                            pending = owner.ProxyChannelState.c(remotePath, localName, isText).GetAwaiter();
                            if (!pending.IsCompleted)
                            {
                                this.state = st = 0;
                                dataAwaiter = pending;
                                DownloadStateMachine self = this;
                                builder.AwaitUnsafeOnCompleted(ref pending, ref self);
                                return;
                            }
                        }
                        data = pending.GetResult();
                        result = data;
                    }
                    else
                    {
                        TaskAwaiter<SftpPacket> pending;
                        if (st == 1)
                        {
                            pending = responseAwaiter;
                            responseAwaiter = default(TaskAwaiter<SftpPacket>);
                            this.state = st = -1;
                        }
                        else
                        {
                            // Open request from SftpPacketFactory.N. Mode 4 is used when isText is
                            // set and mode 3 otherwise, always with offset 0, plus the session's
                            // current PendingRequests, TransferMode, Verbose, IsClosed and
                            // Defaults.afr.
                            this.request = SftpPacketFactory.N(remotePath, localName, isText ? 4 : 3, 0L, owner.PendingRequests, owner.TransferMode, owner.Verbose, owner.IsClosed, Defaults.afr, ((ProtocolBase)owner).r());
                            pending = owner.SendRequestAsync(this.request, 102, 0, "Open remote file").GetAwaiter();
                            if (!pending.IsCompleted)
                            {
                                this.state = st = 1;
                                responseAwaiter = pending;
                                DownloadStateMachine self = this;
                                builder.AwaitUnsafeOnCompleted(ref pending, ref self);
                                return;
                            }
                        }
                        openResult = pending.GetResult();
                        this.response = openResult;
                        openResult = null;
                        // The returned bytes are pH() of the type 102 reply.
                        result = this.response.pH();
                    }
                }
                catch (Exception ex)
                {
                    this.state = -2;
                    this.request = null;
                    this.response = null;
                    builder.SetException(ex);
                    return;
                }
                this.state = -2;
                this.request = null;
                this.response = null;
                builder.SetResult(result);
            }

            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine js)
            {
            }
        }
        private sealed class OpenHandleMachine : IAsyncStateMachine
        {
            public int state;
            public AsyncTaskMethodBuilder<TransferRequest> builder;
            public string remoteFile;
            public long offset;
            public TransferSession owner;

            /// <summary>
            /// Entry info fetched for remoteFile. It stays null unless ConnectionState2 is 3, or it
            /// is 5 and the file exists.
            /// </summary>
            RemoteFileInfo existingInfo;

            SftpPacket request;

            SftpPacket response;

            TransferRequest transfer;

            string errorMessage;

            /// <summary>
            /// These four flags choose the pre-open steps. A ConnectionState2 of 3 fetches info
            /// directly, 5 checks existence first, and any other value skips both.
            /// </summary>
            bool isAppend;

            bool needsInfo;

            bool isResume;

            bool checkExists;

            bool exists;

            RemoteFileInfo info;

            SftpPacket openResult;

            TaskAwaiter<bool> existsAwaiter;

            TaskAwaiter<RemoteFileInfo> infoAwaiter;

            TaskAwaiter<SftpPacket> responseAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                // State 0 resumes the existence check, 1 the info fetch and 2 the open request.
                int st = this.state;
                TransferRequest result;
                try
                {
                    TaskAwaiter<SftpPacket> openTask;
                    if (st == 2)
                    {
                        openTask = responseAwaiter;
                        responseAwaiter = default(TaskAwaiter<SftpPacket>);
                        this.state = st = -1;
                    }
                    else
                    {
                        if (st != 0 && st != 1)
                        {
                            // An empty remoteFile throws 1107 before any request. A null one
                            // throws NullReferenceException at .Length.
                            if (remoteFile.Length == 0)
                            {
                                errorMessage = "You must set RemoteFile before attempting a download or upload.";
                                throw new SshException(1107, errorMessage);
                            }
                            existingInfo = null;
                            // For example, ConnectionState2 3 sets needsInfo, so the info fetch
                            // runs with no existence check. For 5, checkExists is set and
                            // needsInfo waits for the check.
                            isAppend = owner.ConnectionState2 == 3;
                            needsInfo = isAppend;
                            if (!needsInfo)
                            {
                                this.isResume = owner.ConnectionState2 == 5;
                                this.checkExists = this.isResume;
                            }
                        }
                        // Runs on a resume at state 0, or on a first pass where needsInfo is still
                        // false.
                        if (st == 0 || (st != 1 && !needsInfo))
                        {
                            if (st == 0 || this.checkExists)
                            {
                                TaskAwaiter<bool> existsTask;
                                if (st == 0)
                                {
                                    existsTask = this.existsAwaiter;
                                    this.existsAwaiter = default(TaskAwaiter<bool>);
                                    this.state = st = -1;
                                }
                                else
                                {
                                    existsTask = owner.FileExistsAsync(remoteFile).GetAwaiter();
                                    if (!existsTask.IsCompleted)
                                    {
                                        this.state = st = 0;
                                        this.existsAwaiter = existsTask;
                                        OpenHandleMachine self = this;
                                        builder.AwaitUnsafeOnCompleted(ref existsTask, ref self);
                                        return;
                                    }
                                }
                                exists = existsTask.GetResult();
                                // For state 5, a false result leaves both checkExists and
                                // needsInfo false, so no info is fetched and existingInfo stays
                                // null.
                                this.checkExists = exists;
                            }
                            needsInfo = this.checkExists;
                        }
                        // Runs on a resume at state 1 or whenever needsInfo is set, whether by
                        // mode 3 directly or by an existing file in mode 5.
                        if (st == 1 || needsInfo)
                        {
                            TaskAwaiter<RemoteFileInfo> infoTask;
                            if (st == 1)
                            {
                                infoTask = this.infoAwaiter;
                                this.infoAwaiter = default(TaskAwaiter<RemoteFileInfo>);
                                this.state = st = -1;
                            }
                            else
                            {
                                // Passes false as the second argument to OpenEntryAsync, which
                                // returns the RemoteFileInfo stored in existingInfo.
                                infoTask = owner.OpenEntryAsync(remoteFile, false).GetAwaiter();
                                if (!infoTask.IsCompleted)
                                {
                                    this.state = st = 1;
                                    this.infoAwaiter = infoTask;
                                    OpenHandleMachine self = this;
                                    builder.AwaitUnsafeOnCompleted(ref infoTask, ref self);
                                    return;
                                }
                            }
                            info = infoTask.GetResult();
                            existingInfo = info;
                            info = null;
                        }
                        // The request is built from LastReply, remoteFile, ConnectionState2 and
                        // the caller's offset. Any existing info only changes the TransferRequest
                        // below, not this packet.
                        request = SftpPacketFactory.N(owner.LastReply, remoteFile, owner.ConnectionState2, offset, owner.PendingRequests, owner.TransferMode, owner.Verbose, owner.IsClosed, Defaults.afr, ((ProtocolBase)owner).r());
                        openTask = owner.SendRequestAsync(request, 102, 0, "Open remote file").GetAwaiter();
                        if (!openTask.IsCompleted)
                        {
                            this.state = st = 2;
                            responseAwaiter = openTask;
                            OpenHandleMachine self = this;
                            builder.AwaitUnsafeOnCompleted(ref openTask, ref self);
                            return;
                        }
                    }
                    this.openResult = openTask.GetResult();
                    response = this.openResult;
                    this.openResult = null;
                    // The handle pH() from the type 102 reply becomes part of the new
                    // TransferRequest.
                    transfer = new TransferRequest(remoteFile, response.pH());
                    // In mode 5 with existing info, existingInfo.u replaces the caller's offset.
                    // For example, offset 0 with u 4096 gives SetOffset(4096). Every other case
                    // keeps offset.
                    if (owner.ConnectionState2 == 5 && existingInfo != null)
                        transfer.SetOffset(existingInfo.u);
                    else
                        transfer.SetOffset(offset);
                    // Reserved copies owner.Length as it is when the open completes.
                    transfer.Reserved = owner.Length;
                    // When existing info was fetched, its u, eov, X and G values are copied into
                    // progress, modified, access and creation time.
                    if (existingInfo != null)
                    {
                        transfer.SetProgress(existingInfo.u);
                        transfer.SetModifiedTime(existingInfo.eov);
                        transfer.SetAccessTime(existingInfo.X);
                        transfer.SetCreationTime(existingInfo.G);
                    }
                    result = transfer;
                }
                catch (Exception ex)
                {
                    // Every field is cleared on both exits, so a completed machine keeps no
                    // packets or info.
                    this.state = -2;
                    existingInfo = null;
                    request = null;
                    response = null;
                    transfer = null;
                    builder.SetException(ex);
                    return;
                }
                this.state = -2;
                existingInfo = null;
                request = null;
                response = null;
                transfer = null;
                builder.SetResult(result);
            }

            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine js)
            {
            }
        }
        private sealed class RemoveFileStateMachine : IAsyncStateMachine
        {
            public int state;
            public AsyncTaskMethodBuilder builder;
            /// <summary>
            /// Despite the name, holds the handle bytes passed to SendBytesAsync.
            /// </summary>
            public byte[] path;
            public TransferSession owner;

            TaskAwaiter awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int st = this.state;
                try
                {
                    // State 0 resumes the proxy branch and state 1 the direct branch. A fresh run
                    // picks by UsesProxy.
                    if (st == 0 || (st != 1 && owner.UsesProxy))
                    {
                        TaskAwaiter pending;
                        if (st == 0)
                        {
                            pending = awaiter;
                            awaiter = default(TaskAwaiter);
                            this.state = st = -1;
                        }
                        else
                        {
                            // In proxy mode, the bytes go to ProxyChannelState.qe.
                            pending = owner.ProxyChannelState.qe(this.path).GetAwaiter();
                            if (!pending.IsCompleted)
                            {
                                this.state = st = 0;
                                awaiter = pending;
                                RemoveFileStateMachine self = this;
                                builder.AwaitUnsafeOnCompleted(ref pending, ref self);
                                return;
                            }
                        }
                        pending.GetResult();
                    }
                    else
                    {
                        TaskAwaiter pending;
                        if (st == 1)
                        {
                            pending = awaiter;
                            awaiter = default(TaskAwaiter);
                            this.state = st = -1;
                        }
                        else
                        {
                            // Otherwise the bytes are treated as a handle and passed to
                            // CloseHandleAsync, which can complete without sending.
                            pending = owner.CloseHandleAsync(this.path).GetAwaiter();
                            if (!pending.IsCompleted)
                            {
                                this.state = st = 1;
                                awaiter = pending;
                                RemoveFileStateMachine self = this;
                                builder.AwaitUnsafeOnCompleted(ref pending, ref self);
                                return;
                            }
                        }
                        pending.GetResult();
                    }
                }
                catch (Exception ex)
                {
                    this.state = -2;
                    builder.SetException(ex);
                    return;
                }
                this.state = -2;
                builder.SetResult();
            }

            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine js)
            {
            }
        }
    }
}
