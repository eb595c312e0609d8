/*
 * Drives remote file and directory requests as hand-written async state machines nested in
 * SftpSession2: setting file attributes, creating a directory path one component at a time,
 * removing a directory, and three path-resolution requests. The long-running machines keep their
 * resume step in the job's Retries field. At each step they pass a request to Owner.ReadBytesAsync
 * and queue the returned int with EnqueueRequestId. If no reply packet is queued yet, they flush
 * the transport and end the run; otherwise they peek the reply and hand it to WriteChunkAsync. A
 * run started later for the same job switches on Retries to land back at the waiting step. Step 11
 * finishes the job: it reports completion with an error code and message, sets Retries to 99 and
 * removes the operation from Owner.
 */
using System;
namespace SshClient {
	internal sealed partial class SftpSession2 : ScpCommandBase {
		private sealed partial class SetFileAttributesStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {
			/// <summary>
			/// Each call either resumes at the await recorded in State (0 to 8) or, for any other
			/// State, starts a fresh pass whose entry step is read from Job.Retries.
			/// </summary>
			void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
				int state = State;
				int stage;
				System.Runtime.CompilerServices.TaskAwaiter<int> openAwaiter;
				SftpSession2.SetFileAttributesStateMachine machine;
				System.Runtime.CompilerServices.TaskAwaiter openFlushAwaiter;
				System.Runtime.CompilerServices.TaskAwaiter openStatusAwaiter;
				System.Runtime.CompilerServices.TaskAwaiter<int> setAwaiter;
				System.Runtime.CompilerServices.TaskAwaiter setFlushAwaiter;
				System.Runtime.CompilerServices.TaskAwaiter setStatusAwaiter;
				System.Runtime.CompilerServices.TaskAwaiter<int> closeAwaiter;
				System.Runtime.CompilerServices.TaskAwaiter closeFlushAwaiter;
				System.Runtime.CompilerServices.TaskAwaiter closeStatusAwaiter;
				Exception error;
				try {
					if ((uint)(state) > 8u) {
					}
					else
						goto L0;
L0:
					;
					try {
						switch (state) {
							case 0:
								break;
							case 1:
								goto L4;
							case 2:
								goto L7;
							case 3:
								goto L10;
							case 4:
								goto L13;
							case 5:
								goto L16;
							case 6:
								goto L19;
							case 7:
								goto L22;
							case 8:
								goto L25;
							default:
								// An error left by an earlier run is rethrown here. The inner
								// catch then reports it again and sets step 11, so the job
								// finishes with that error instead of sending more requests.
								if (Job.LastException != null)
									throw Job.LastException;
								SftpSession2.SetFileAttributesStateMachine current = this;
								// Job.Retries holds a resume step, not a count: 0 start, 3 open, 4
								// await open reply, 9 set request, 10 await set reply, 7 close, 8
								// await close reply, 11 finish. Values without a case, such as 99
								// after completion, end the run without doing anything.
								stage = Job.Retries;
								current.Stage = stage;
								switch (this.Stage) {
									case 4:
										goto L3;
									case 7:
										goto L18;
									case 8:
										goto L21;
									case 9:
										goto L9;
									case 10:
										goto L12;
									case 11:
										goto L27;
									case 0:
										// Version 4 and later open the file first, so attributes
										// can go through the handle bytes read from the open
										// reply. Older versions skip the open and go straight to
										// step 9.
										if (!(Owner.protocolVersionNumber < 4))
										{
											Job.Retries = 3;
											goto case 3;
										}
										Job.Retries = 9;
										goto L9;
									case 3:
										// Builds the open packet from the owner's delimiter, local
										// path, size, priority, time-preservation and compression
										// settings and the transport's charset.
										this.OpenRequest = SftpPacketFactory.CreateOpenPacket(Owner.delimiter, Owner.localPath, 14, Owner.fileSize, Owner.protocolVersionNumber, Owner.priority, Owner.preserveTimes, Owner.isCompressed, "\\", ((ProtocolBase)(Owner.GetTransport())).GetCharset());
										// The int that ReadBytesAsync returns is queued by
										// EnqueueRequestId and later peeked as the id handed to
										// WriteChunkAsync with the reply.
										openAwaiter = Owner.ReadBytesAsync(this.OpenRequest).GetAwaiter();
										if (openAwaiter.IsCompleted)
										{
											goto L2;
										}
										// Parks at state 0 and stores the awaiter in a field. When
										// it completes, the builder calls MoveNext again, which
										// lands on the restore code below.
										State = state = 0;
										this.IntAwaiter = openAwaiter;
										machine = this;
										(this).Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<int>, SftpSession2.SetFileAttributesStateMachine>(ref openAwaiter, ref machine);
										return;
									default:
										goto L28;
								}
								break;
						}
						// Resume point for state 0: take the awaiter back, clear the field and
						// mark the machine running (-1) before reading the result.
						openAwaiter = this.IntAwaiter;
						this.IntAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter<int>);
						State = state = -1;
L2:
						;
						this.OpenCode = openAwaiter.GetResult();
						this.OpenResult = this.OpenCode;
						Job.EnqueueRequestId(this.OpenResult);
						// Records step 4 before looking for the reply, so a run that ends during
						// the wait does not send a second open request.
						Job.Retries = 4;
L3:
						;
						// With no reply packet queued, the run flushes the transport and ends,
						// leaving Retries at 4. The next run re-enters here and checks the queue
						// again.
						if (Job.PacketCount() != 0)
						{
							goto L6;
						}
						openFlushAwaiter = ((IConnectionFlush)(Owner.GetTransport())).FlushAsync().GetAwaiter();
						if (openFlushAwaiter.IsCompleted)
						{
							goto L5;
						}
						State = state = 1;
						this.VoidAwaiter = openFlushAwaiter;
						machine = this;
						(this).Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.SetFileAttributesStateMachine>(ref openFlushAwaiter, ref machine);
						return;
L4:
						;
						openFlushAwaiter = this.VoidAwaiter;
						this.VoidAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
						State = state = -1;
L5:
						;
						openFlushAwaiter.GetResult();
						// Jumps past the finish block because Retries is not 11, so the job stays
						// registered with Owner while it waits.
						goto L28;
L6:
						;
						this.Attributes = Job.PeekRequestId();
						this.TargetHandle = Job.PeekPacket();
						// WriteChunkAsync receives the peeked reply, 102, 0, the request id and a
						// label. Any exception it throws goes to the inner catch and finishes the
						// job with that error.
						openStatusAwaiter = Owner.WriteChunkAsync(this.TargetHandle, 102, 0, this.Attributes, "Open remote file").GetAwaiter();
						if (openStatusAwaiter.IsCompleted)
						{
							goto L8;
						}
						State = state = 2;
						this.VoidAwaiter = openStatusAwaiter;
						machine = this;
						(this).Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.SetFileAttributesStateMachine>(ref openStatusAwaiter, ref machine);
						return;
L7:
						;
						openStatusAwaiter = this.VoidAwaiter;
						this.VoidAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
						State = state = -1;
L8:
						;
						openStatusAwaiter.GetResult();
						// The bytes read from the reply become Job.SessionId. A non-null SessionId
						// selects the handle-based request at step 9 and the close request
						// afterwards.
						Job.SessionId = this.TargetHandle.ReadBytes();
						// Dequeuing the consumed id and packet keeps the next step's PacketCount
						// and PeekPacket looking only at its own reply.
						Job.RemoveRequestId();
						Job.RemovePacket();
						Job.Retries = 9;
L9:
						;
						this.ReadRequest = null;
						// With a handle, packet type 10 carries the handle bytes. Without one,
						// type 9 carries the path combined from the owner's compression flag,
						// delimiter and local path, written in the owner's charset.
						if (Job.SessionId != null)
						{
							this.ReadRequest = SftpPacketFactory.CreatePacket((byte)(10));
							this.ReadRequest.WriteBytes(Job.SessionId);
						}
						else
						{
							this.PendingPath = SftpPacketFactory.CombinePath(Owner.isCompressed, Owner.delimiter, Owner.localPath);
							this.ReadRequest = SftpPacketFactory.CreatePacket((byte)(9));
							this.ReadRequest.WriteString(this.PendingPath, Owner.GetCharset());
							this.PendingPath = null;
						}
						Job.SessionInfo.Record(this.ReadRequest, Owner.protocolVersionNumber);
						setAwaiter = Owner.ReadBytesAsync(this.ReadRequest).GetAwaiter();
						if (setAwaiter.IsCompleted)
						{
							goto L11;
						}
						State = state = 3;
						this.IntAwaiter = setAwaiter;
						machine = this;
						(this).Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<int>, SftpSession2.SetFileAttributesStateMachine>(ref setAwaiter, ref machine);
						return;
L10:
						;
						setAwaiter = this.IntAwaiter;
						this.IntAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter<int>);
						State = state = -1;
L11:
						;
						this.Attempts = setAwaiter.GetResult();
						this.FlagValue = this.Attempts;
						Job.EnqueueRequestId(this.FlagValue);
						// Step 10 is the wait for the set reply, with the same flush-and-end rule
						// as step 4.
						Job.Retries = 10;
L12:
						;
						// No reply queued yet: flush and end the run with Retries at 10, so the
						// set request is not sent twice.
						if (Job.PacketCount() != 0)
						{
							goto L15;
						}
						setFlushAwaiter = ((IConnectionFlush)(Owner.GetTransport())).FlushAsync().GetAwaiter();
						if (setFlushAwaiter.IsCompleted)
						{
							goto L14;
						}
						State = state = 4;
						this.VoidAwaiter = setFlushAwaiter;
						machine = this;
						(this).Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.SetFileAttributesStateMachine>(ref setFlushAwaiter, ref machine);
						return;
L13:
						;
						setFlushAwaiter = this.VoidAwaiter;
						this.VoidAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
						State = state = -1;
L14:
						;
						setFlushAwaiter.GetResult();
						goto L28;
L15:
						;
						this.Size = Job.PeekRequestId();
						this.TimestampRequest = Job.PeekPacket();
						// The set reply is checked with 101 and 0 instead of the 102 used for the
						// open reply.
						setStatusAwaiter = Owner.WriteChunkAsync(this.TimestampRequest, 101, 0, this.Size, "Set file properties").GetAwaiter();
						if (setStatusAwaiter.IsCompleted)
						{
							goto L17;
						}
						State = state = 5;
						this.VoidAwaiter = setStatusAwaiter;
						machine = this;
						(this).Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.SetFileAttributesStateMachine>(ref setStatusAwaiter, ref machine);
						return;
L16:
						;
						setStatusAwaiter = this.VoidAwaiter;
						this.VoidAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
						State = state = -1;
L17:
						;
						setStatusAwaiter.GetResult();
						Job.RemoveRequestId();
						Job.RemovePacket();
						// Only a handle opened at step 3 needs closing, via step 7. Path-based
						// sets go straight to step 11 and finish.
						if (Job.SessionId != null)
						{
							Job.Retries = 7;
						}
						else
						{
							Job.Retries = 11;
							goto L27;
						}
L18:
						;
						// Packet type 4 carries the same handle bytes that the set request used.
						this.CleanupRequest = SftpPacketFactory.CreatePacket((byte)(4));
						this.CleanupRequest.WriteBytes(Job.SessionId);
						closeAwaiter = Owner.ReadBytesAsync(this.CleanupRequest).GetAwaiter();
						if (closeAwaiter.IsCompleted)
						{
							goto L20;
						}
						State = state = 6;
						this.IntAwaiter = closeAwaiter;
						machine = this;
						(this).Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<int>, SftpSession2.SetFileAttributesStateMachine>(ref closeAwaiter, ref machine);
						return;
L19:
						;
						closeAwaiter = this.IntAwaiter;
						this.IntAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter<int>);
						State = state = -1;
L20:
						;
						this.CloseResult = closeAwaiter.GetResult();
						this.CloseResultCode = this.CloseResult;
						Job.EnqueueRequestId(this.CloseResultCode);
						// Step 8 waits for the close reply across runs, like steps 4 and 10.
						Job.Retries = 8;
L21:
						;
						if (Job.PacketCount() != 0)
						{
							goto L24;
						}
						closeFlushAwaiter = ((IConnectionFlush)(Owner.GetTransport())).FlushAsync().GetAwaiter();
						if (closeFlushAwaiter.IsCompleted)
						{
							goto L23;
						}
						State = state = 7;
						this.VoidAwaiter = closeFlushAwaiter;
						machine = this;
						(this).Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.SetFileAttributesStateMachine>(ref closeFlushAwaiter, ref machine);
						return;
L22:
						;
						closeFlushAwaiter = this.VoidAwaiter;
						this.VoidAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
						State = state = -1;
L23:
						;
						closeFlushAwaiter.GetResult();
						goto L28;
L24:
						;
						this.CloseCode = Job.PeekRequestId();
						this.CloseRequest = Job.PeekPacket();
						closeStatusAwaiter = Owner.WriteChunkAsync(this.CloseRequest, 101, 0, this.CloseCode, "Close file handle").GetAwaiter();
						if (closeStatusAwaiter.IsCompleted)
						{
							goto L26;
						}
						State = state = 8;
						this.VoidAwaiter = closeStatusAwaiter;
						machine = this;
						(this).Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.SetFileAttributesStateMachine>(ref closeStatusAwaiter, ref machine);
						return;
L25:
						;
						closeStatusAwaiter = this.VoidAwaiter;
						this.VoidAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
						State = state = -1;
L26:
						;
						closeStatusAwaiter.GetResult();
						Job.RemoveRequestId();
						Job.RemovePacket();
						// After the close reply is consumed, step 11 falls through into the finish
						// block below.
						Job.Retries = 11;
L27:
						;
L28:
						;
					}
					catch (Exception ex)
					{
						error = ex;
						this.CapturedError = error;
						// A non-SshException is wrapped, so LastException always holds an
						// SshException whose GetCode and GetMessage the finish block can read.
						if (this.CapturedError is SshException) Job.LastException = (SshException)this.CapturedError; else Job.LastException = new SshException(this.CapturedError);
						// The failure is reported with the job's group name, local path and user
						// name, and then step 11 makes this same pass finish the job.
						Owner.serverEndpoint.ReportError(Job.GroupName, Job.LastException.GetCode(), Job.LastException.GetMessage(), Job.LocalPath, Job.UserName);
						Job.Retries = 11;
					}
					// Finish block, reached after success at step 11 or after any caught error. A
					// null LastException yields code 0 and an empty message.
					if (Job.Retries == 11) {
						this.ErrorCode = Job.LastException == null ? 0 : Job.LastException.GetCode();
						this.ErrorMessage = Job.LastException == null ? "" : Job.LastException.GetMessage();
						// The completion event fires only when GroupName is non-empty. Retries 99
						// then turns any later run into a no-op, and RemoveOperation drops the job
						// from Owner.
						if (!ArrayHelper.IsEmpty(Job.GroupName)) Owner.serverEndpoint.FireSetAttributesComplete(Job.GroupName, this.ErrorCode, this.ErrorMessage, Job.UserName, Job.HostName);
						Job.Retries = 99;
						Owner.RemoveOperation(Job);
						this.ErrorMessage = null;
					}
				}
				catch (Exception ex)
				{
					// Errors thrown outside the inner try, such as from ReportError in the catch
					// or from the finish block, fault the returned task.
					error = ex;
					State = -2;
					Builder.SetException(error);
					return;
				}
				State = -2;
				Builder.SetResult();
			}
			void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
			{
			}
		}
		/// <summary>
		/// Creates request kind 9 for Path. With UseCached, it returns the new request's GroupName
		/// without processing it. Otherwise it awaits ProcessRequestAsync and returns an empty
		/// string.
		/// </summary>
		private sealed class ResolvePathStateMachine3 : System.Runtime.CompilerServices.IAsyncStateMachine {
			public int State;
			public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<string> Builder;
			public string Path;
			public bool UseCached;
			public SftpSession2 Owner;
			private SftpSessionState Session;
			private System.Runtime.CompilerServices.TaskAwaiter Awaiter;
			void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
			{
				int state = State;
				string result;
				try {
					if (state != 0) {
					}
					else
						goto L0;
					// CreateRequest supplies a fresh SftpSessionState, and OwnerName carries Path
					// into the request.
					this.Session = Owner.CreateRequest(9);
					this.Session.OwnerName = Path;
					if (UseCached) {
						result = this.Session.GroupName;
						goto L2;
					}
					System.Runtime.CompilerServices.TaskAwaiter awaiter = Owner.ProcessRequestAsync(this.Session).GetAwaiter();
					if (awaiter.IsCompleted)
					{
						goto L1;
					}
					State = state = 0;
					this.Awaiter = awaiter;
					SftpSession2.ResolvePathStateMachine3 machine = this;
					(this).Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.ResolvePathStateMachine3>(ref awaiter, ref machine);
					return;
L0:
					;
					awaiter = this.Awaiter;
					this.Awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
					State = state = -1;
L1:
					;
					awaiter.GetResult();
					// Nothing is read back from the processed request, so callers get an empty
					// string on this path.
					result = "";
				}
				catch (Exception ex) {
					State = -2;
					// Session is cleared on both the fault and the success exit, so the finished
					// machine no longer refers to the request.
					this.Session = null;
					Builder.SetException(ex);
					return;
				}
L2:
				;
				State = -2;
				this.Session = null;
				Builder.SetResult(result);
			}
			void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
			{
			}
		}
		/// <summary>
		/// Creates the directories along Session.OwnerName one component at a time. Each component
		/// is queried first, and the make-directory request is sent only when the reply leads
		/// there. Progress lives in Session.Retries and the PendingRequests queue, so a run that
		/// ends while waiting can be resumed.
		/// </summary>
		private sealed class CreateDirectoryStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {
			public int State;
			public System.Runtime.CompilerServices.AsyncTaskMethodBuilder Builder;
			public SftpSessionState Session;
			public SftpSession2 Owner;
			/// <summary>
			/// Copy of Session.Retries taken at the start of each fresh pass.
			/// </summary>
			private int Step;
			private string BasePath;
			/// <summary>
			/// Components split from the requested path; they are moved into
			/// Session.PendingRequests so later runs can continue from the queue.
			/// </summary>
			private string[] PathParts;
			private int Stage;
			private SftpPacket EntryRequest;
			private int EntryResult;
			private int EntryCode;
			private int PropsCode;
			private SftpPacket PropsHandle;
			private SftpPacket FileRequest;
			/// <summary>
			/// Holds the request id returned for the make-directory packet.
			/// </summary>
			private int CurrentPath;
			private int CreateResult;
			private int MakeDirCode;
			private SftpPacket MakeDirRequest;
			private Exception Failure;
			private int ErrorCode;
			private string ErrorMessage;
			/// <summary>
			/// Keeps the pending int awaiter across a suspension; VoidAwaiter does the same for
			/// flushes and reply checks.
			/// </summary>
			private System.Runtime.CompilerServices.TaskAwaiter<int> ChildAwaiter;
			private System.Runtime.CompilerServices.TaskAwaiter VoidAwaiter;
			void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
			{
				int state = State;
				int stage, next;
				System.Runtime.CompilerServices.TaskAwaiter<int> entryAwaiter;
				SftpSession2.CreateDirectoryStateMachine machine;
				System.Runtime.CompilerServices.TaskAwaiter entryFlushAwaiter;
				System.Runtime.CompilerServices.TaskAwaiter entryStatusAwaiter;
				System.Runtime.CompilerServices.TaskAwaiter<int> createAwaiter;
				System.Runtime.CompilerServices.TaskAwaiter createFlushAwaiter;
				System.Runtime.CompilerServices.TaskAwaiter createStatusAwaiter;
				Exception error;
				try {
					if ((uint)(state) > 5u) {
					}
					else
						goto L0;
L0:
					;
					try {
						// States 0 to 5 resume at their awaits. Any other value starts a pass from
						// Session.Retries.
						switch (state) {
							case 0:
								goto L5;
							case 1:
								goto L8;
							case 2:
								goto L11;
							case 3:
								goto L14;
							case 4:
								goto L17;
							case 5:
								goto L20;
						}
						if (Session.LastException != null)
							throw Session.LastException;
						SftpSession2.CreateDirectoryStateMachine current = this;
						stage = Session.Retries;
						current.Step = stage;
						// Steps are 0 split the path, 1 take the next component, 2 await the query
						// reply, 5 send make-directory, 6 await its reply, 11 finish. Steps 3 and
						// 4 and any unlisted value end the run without doing anything.
						switch (this.Step) {
							case 0:
								goto L1;
							case 1:
								goto L4;
							case 2:
								goto L7;
							case 3:
								goto L23;
							case 4:
								goto L23;
							case 5:
								goto L13;
							case 6:
								goto L16;
							case 11:
								goto L22;
						}
						goto L23;
L1:
						;
						this.BasePath = "";
						// An absolute path starts from "/", and a relative one starts from
						// Session.HostName as the base.
						if (Session.OwnerName.StartsWith(AlgorithmNames.PathSeparator, System.StringComparison.Ordinal))
						{
							this.BasePath = "/";
						}
						else
						{
							this.BasePath = Session.HostName;
						}
						// Every component is queued and OwnerName is reset to the base, so
						// OwnerName grows by one component each time step 1 runs. For example, if
						// Split yields "a" and "b" for "/a/b", the first pass handles "/" combined
						// with "a" and the second adds "b" to that.
						this.PathParts = ArrayHelper.Split(Session.OwnerName, AlgorithmNames.PathSeparator);
						Session.OwnerName = this.BasePath;
						this.Stage = 0;
						for (; this.Stage < this.PathParts.Length; next = this.Stage, this.Stage = next + 1)
						{
							Session.PendingRequests.Add(this.PathParts[this.Stage]);
						}
						Session.Retries = 1;
L4:
						;
						// An empty queue means every component has been handled, so the job
						// finishes with no error.
						if (Session.PendingRequests.Count == 0)
						{
							Session.Retries = 11;
							goto L22;
						}
						// The front component is appended to the path built so far and removed
						// from the queue, so the same component is never handled twice.
						Session.OwnerName = SftpPacketFactory.CombinePath(Session.CompressionEnabled, Session.OwnerName, (string)(Session.PendingRequests[0]));
						Session.PendingRequests.RemoveAt(0);
						// A combined path that still does not start with the normalized separator
						// is relative, so HostName is prefixed again.
						if (!Session.OwnerName.StartsWith(SftpPacketFactory.NormalizeSeparator(Session.CompressionEnabled, "\\"), StringComparison.Ordinal))
						{
							Session.OwnerName = SftpPacketFactory.CombinePath(Session.CompressionEnabled, Session.HostName, Session.OwnerName);
						}
						// Builds the query for the current path. Protocol version 4 and later add
						// a 32-bit zero field that older versions omit.
						this.EntryRequest = SftpPacketFactory.CreatePacket((byte)(17));
						this.EntryRequest.WriteString(Session.OwnerName, ((ProtocolBase)(Owner.GetTransport())).GetCharset());
						if (!(Owner.protocolVersionNumber < 4))
						{
							this.EntryRequest.WriteUInt32(0);
						}
						entryAwaiter = Owner.ReadBytesAsync(this.EntryRequest).GetAwaiter();
						if (entryAwaiter.IsCompleted)
						{
							goto L6;
						}
						State = state = 0;
						this.ChildAwaiter = entryAwaiter;
						machine = this;
						(this).Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<int>, SftpSession2.CreateDirectoryStateMachine>(ref entryAwaiter, ref machine);
						return;
L5:
						;
						entryAwaiter = this.ChildAwaiter;
						this.ChildAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter<int>);
						State = state = -1;
L6:
						;
						this.EntryCode = entryAwaiter.GetResult();
						this.EntryResult = this.EntryCode;
						Session.EnqueueRequestId(this.EntryResult);
						Session.Retries = 2;
L7:
						;
						// No reply yet: flush and end the run with Retries at 2, so the next run
						// waits here for this component's reply.
						if (Session.PacketCount() != 0)
						{
							goto L10;
						}
						entryFlushAwaiter = ((IConnectionFlush)(Owner.GetTransport())).FlushAsync().GetAwaiter();
						if (entryFlushAwaiter.IsCompleted)
						{
							goto L9;
						}
						State = state = 1;
						this.VoidAwaiter = entryFlushAwaiter;
						machine = this;
						(this).Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.CreateDirectoryStateMachine>(ref entryFlushAwaiter, ref machine);
						return;
L8:
						;
						entryFlushAwaiter = this.VoidAwaiter;
						this.VoidAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
						State = state = -1;
L9:
						;
						entryFlushAwaiter.GetResult();
						goto L23;
L10:
						;
						this.PropsCode = Session.PeekRequestId();
						this.PropsHandle = Session.PeekPacket();
						// This reply check is given 105 and 2, unlike the 101 and 0 used for the
						// make-directory reply. The code below then branches on the reply type
						// itself.
						entryStatusAwaiter = Owner.WriteChunkAsync(this.PropsHandle, 105, 2, this.PropsCode, "Get file properties").GetAwaiter();
						if (entryStatusAwaiter.IsCompleted)
						{
							goto L12;
						}
						State = state = 2;
						this.VoidAwaiter = entryStatusAwaiter;
						machine = this;
						(this).Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.CreateDirectoryStateMachine>(ref entryStatusAwaiter, ref machine);
						return;
L11:
						;
						entryStatusAwaiter = this.VoidAwaiter;
						this.VoidAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
						State = state = -1;
L12:
						;
						entryStatusAwaiter.GetResult();
						Session.RemoveRequestId();
						Session.RemovePacket();
						// A 101 reply whose 32-bit value at offset 5 is 2 leads to make-directory
						// at step 5, and any other 101 value moves on to the next component. A 105
						// reply also moves on. Any other reply type leads to make-directory.
						if (Owner.PeekByte(this.PropsHandle) == 101) {
							if (!(this.PropsHandle.GetInt32At(5) == 2))
							{
								Session.Retries = 1;
								goto L4;
							}
							Session.Retries = 5;
						}
						else {
							if (Owner.PeekByte(this.PropsHandle) == 105)
							{
								Session.Retries = 1;
								goto L4;
							}
							Session.Retries = 5;
						}
L13:
						;
						// Make-directory packet type 14 carries the current path and a 32-bit zero
						// field, plus a byte of 2 for protocol version 4 and later.
						this.FileRequest = SftpPacketFactory.CreatePacket((byte)(14));
						this.FileRequest.WriteString(Session.OwnerName, ((ProtocolBase)(Owner.GetTransport())).GetCharset());
						this.FileRequest.WriteUInt32(0);
						if (!(Owner.protocolVersionNumber < 4))
						{
							this.FileRequest.WriteByte(2);
						}
						createAwaiter = Owner.ReadBytesAsync(this.FileRequest).GetAwaiter();
						if (createAwaiter.IsCompleted)
						{
							goto L15;
						}
						State = state = 3;
						this.ChildAwaiter = createAwaiter;
						machine = this;
						(this).Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<int>, SftpSession2.CreateDirectoryStateMachine>(ref createAwaiter, ref machine);
						return;
L14:
						;
						createAwaiter = this.ChildAwaiter;
						this.ChildAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter<int>);
						State = state = -1;
L15:
						;
						this.CreateResult = createAwaiter.GetResult();
						this.CurrentPath = this.CreateResult;
						Session.EnqueueRequestId(this.CurrentPath);
						Session.Retries = 6;
L16:
						;
						// Step 6 wait: with nothing queued, flush and end with Retries at 6, so
						// this request is not sent again.
						if (Session.PacketCount() != 0)
						{
							goto L19;
						}
						createFlushAwaiter = ((IConnectionFlush)(Owner.GetTransport())).FlushAsync().GetAwaiter();
						if (createFlushAwaiter.IsCompleted)
						{
							goto L18;
						}
						State = state = 4;
						this.VoidAwaiter = createFlushAwaiter;
						machine = this;
						(this).Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.CreateDirectoryStateMachine>(ref createFlushAwaiter, ref machine);
						return;
L17:
						;
						createFlushAwaiter = this.VoidAwaiter;
						this.VoidAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
						State = state = -1;
L18:
						;
						createFlushAwaiter.GetResult();
						goto L23;
L19:
						;
						this.MakeDirCode = Session.PeekRequestId();
						this.MakeDirRequest = Session.PeekPacket();
						createStatusAwaiter = Owner.WriteChunkAsync(this.MakeDirRequest, 101, 0, this.MakeDirCode, "Make directory").GetAwaiter();
						if (createStatusAwaiter.IsCompleted)
						{
							goto L21;
						}
						State = state = 5;
						this.VoidAwaiter = createStatusAwaiter;
						machine = this;
						(this).Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.CreateDirectoryStateMachine>(ref createStatusAwaiter, ref machine);
						return;
L20:
						;
						createStatusAwaiter = this.VoidAwaiter;
						this.VoidAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
						State = state = -1;
L21:
						;
						createStatusAwaiter.GetResult();
						Session.RemoveRequestId();
						Session.RemovePacket();
						// Goes back to step 1 for the next queued component; the loop ends when
						// the queue is empty.
						Session.Retries = 1;
						goto L4;
L22:
						;
L23:
						;
					}
					catch (Exception ex)
					{
						error = ex;
						this.Failure = error;
						// Same wrapping as the other machines, so the finish block always has a
						// code and message.
						if (this.Failure is SshException) Session.LastException = (SshException)this.Failure; else Session.LastException = new SshException(this.Failure);
						Owner.serverEndpoint.ReportError(Session.GroupName, Session.LastException.GetCode(), Session.LastException.GetMessage(), Session.LocalPath, Session.UserName);
						Session.Retries = 11;
					}
					if (Session.Retries == 11) {
						this.ErrorCode = Session.LastException == null ? 0 : Session.LastException.GetCode();
						this.ErrorMessage = Session.LastException == null ? "" : Session.LastException.GetMessage();
						// The event receives the final OwnerName. After a failure, that is the
						// path of the component being handled when it failed.
						if (!ArrayHelper.IsEmpty(Session.GroupName)) Owner.serverEndpoint.FireMakeDirectoryComplete(Session.GroupName, this.ErrorCode, this.ErrorMessage, Session.OwnerName);
						Session.Retries = 99;
						Owner.RemoveOperation(Session);
						this.ErrorMessage = null;
					}
				}
				catch (Exception ex)
				{
					error = ex;
					State = -2;
					Builder.SetException(error);
					return;
				}
				State = -2;
				Builder.SetResult();
			}
			void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
			{
			}
		}
		/// <summary>
		/// Same flow as ResolvePathStateMachine3, but creates request kind 10.
		/// </summary>
		private sealed class ResolveLocalPathStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {
			public int State;
			public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<string> Builder;
			public string Path;
			public bool UseCached;
			public SftpSession2 Owner;
			private SftpSessionState Session;
			private System.Runtime.CompilerServices.TaskAwaiter Awaiter;
			void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
			{
				int state = State;
				string result;
				try {
					if (state != 0) {
					}
					else
						goto L0;
					// Path is set before the UseCached check, so even the cached result comes from
					// a request that carries it.
					this.Session = Owner.CreateRequest(10);
					this.Session.OwnerName = Path;
					if (UseCached) {
						result = this.Session.GroupName;
						goto L2;
					}
					System.Runtime.CompilerServices.TaskAwaiter awaiter = Owner.ProcessRequestAsync(this.Session).GetAwaiter();
					if (awaiter.IsCompleted)
					{
						goto L1;
					}
					State = state = 0;
					this.Awaiter = awaiter;
					SftpSession2.ResolveLocalPathStateMachine machine = this;
					(this).Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.ResolveLocalPathStateMachine>(ref awaiter, ref machine);
					return;
L0:
					;
					awaiter = this.Awaiter;
					this.Awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
					State = state = -1;
L1:
					;
					awaiter.GetResult();
					result = "";
				}
				catch (Exception ex) {
					State = -2;
					this.Session = null;
					Builder.SetException(ex);
					return;
				}
L2:
				;
				State = -2;
				this.Session = null;
				Builder.SetResult(result);
			}
			void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
			{
			}
		}
		/// <summary>
		/// Removes one directory with a single request. It resolves the path, sends it, waits for
		/// the reply across runs if needed, then finishes and reports through
		/// FireRemoveDirectoryComplete.
		/// </summary>
		private sealed class RemoveDirectoryStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {
			public int State;
			public System.Runtime.CompilerServices.AsyncTaskMethodBuilder Builder;
			public SftpSessionState Session;
			public SftpSession2 Owner;
			private int Step;
			private SftpPacket OpenRequest, RemoveRequest;
			private string LocalPath;
			private int RemoveCode;
			private int OpenResult;
			private int OpenCode;
			private Exception Failure;
			private int ErrorCode;
			private string ErrorMessage;
			private System.Runtime.CompilerServices.TaskAwaiter<int> ChildAwaiter;
			private System.Runtime.CompilerServices.TaskAwaiter VoidAwaiter;
			void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
			{
				int state = this.State;
				int stage;
				System.Runtime.CompilerServices.TaskAwaiter<int> openAwaiter;
				SftpSession2.RemoveDirectoryStateMachine machine;
				System.Runtime.CompilerServices.TaskAwaiter flushAwaiter;
				System.Runtime.CompilerServices.TaskAwaiter statusAwaiter;
				Exception error;
				try {
					if ((uint)(state) > 2u) {
					}
					else
						goto L0;
L0:
					;
					try {
						switch (state) {
							case 0:
								break;
							case 1:
								goto L3;
							case 2:
								goto L6;
							default:
								if (Session.LastException != null)
									throw Session.LastException;
								SftpSession2.RemoveDirectoryStateMachine current = this;
								stage = Session.Retries;
								current.Step = stage;
								// Step 0 sends the request, 2 waits for its reply and 11 finishes.
								// Any other value ends the run without doing anything.
								switch (this.Step) {
									case 2:
										goto L2;
									case 11:
										goto L8;
									case 0:
										this.LocalPath = "";
										// An absolute OwnerName is used as given, and a relative
										// one is combined with Session.HostName. For example, "x"
										// with HostName "/home" sends the combination of "/home"
										// and "x".
										if (Session.OwnerName.StartsWith(AlgorithmNames.PathSeparator, System.StringComparison.Ordinal))
										{
											this.LocalPath = Session.OwnerName;
										}
										else
										{
											this.LocalPath = SftpPacketFactory.CombinePath(Session.CompressionEnabled, Session.HostName, Session.OwnerName);
										}
										// Packet type 15 carries only the resolved path string, in
										// the transport's charset.
										this.OpenRequest = SftpPacketFactory.CreatePacket((byte)(15));
										this.OpenRequest.WriteString(this.LocalPath, ((ProtocolBase)(Owner.GetTransport())).GetCharset());
										openAwaiter = Owner.ReadBytesAsync(this.OpenRequest).GetAwaiter();
										if (openAwaiter.IsCompleted)
										{
											goto L1;
										}
										this.State = state = 0;
										this.ChildAwaiter = openAwaiter;
										machine = this;
										(this).Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<int>, SftpSession2.RemoveDirectoryStateMachine>(ref openAwaiter, ref machine);
										return;
									default:
										goto L9;
								}
								break;
						}
						openAwaiter = this.ChildAwaiter;
						this.ChildAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter<int>);
						this.State = state = -1;
L1:
						;
						this.OpenCode = openAwaiter.GetResult();
						this.OpenResult = this.OpenCode;
						Session.EnqueueRequestId(this.OpenResult);
						Session.Retries = 2;
L2:
						;
						// Nothing queued: flush and end the run with Retries at 2, so the next run
						// checks for the reply again instead of resending.
						if (Session.PacketCount() != 0)
						{
							goto L5;
						}
						flushAwaiter = ((IConnectionFlush)(Owner.GetTransport())).FlushAsync().GetAwaiter();
						if (flushAwaiter.IsCompleted)
						{
							goto L4;
						}
						this.State = state = 1;
						this.VoidAwaiter = flushAwaiter;
						machine = this;
						(this).Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.RemoveDirectoryStateMachine>(ref flushAwaiter, ref machine);
						return;
L3:
						;
						flushAwaiter = this.VoidAwaiter;
						this.VoidAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
						this.State = state = -1;
L4:
						;
						flushAwaiter.GetResult();
						goto L9;
L5:
						;
						this.RemoveCode = Session.PeekRequestId();
						this.RemoveRequest = Session.PeekPacket();
						statusAwaiter = Owner.WriteChunkAsync(this.RemoveRequest, 101, 0, this.RemoveCode, "Remove directory").GetAwaiter();
						if (statusAwaiter.IsCompleted)
						{
							goto L7;
						}
						this.State = state = 2;
						this.VoidAwaiter = statusAwaiter;
						machine = this;
						(this).Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.RemoveDirectoryStateMachine>(ref statusAwaiter, ref machine);
						return;
L6:
						;
						statusAwaiter = this.VoidAwaiter;
						this.VoidAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
						this.State = state = -1;
L7:
						;
						statusAwaiter.GetResult();
						Session.RemoveRequestId();
						Session.RemovePacket();
						// Step 11 falls through into the finish block with no error recorded.
						Session.Retries = 11;
L8:
						;
L9:
						;
					}
					catch (Exception ex)
					{
						error = ex;
						this.Failure = error;
						if (this.Failure is SshException) Session.LastException = (SshException)this.Failure; else Session.LastException = new SshException(this.Failure);
						Owner.serverEndpoint.ReportError(Session.GroupName, Session.LastException.GetCode(), Session.LastException.GetMessage(), Session.LocalPath, Session.UserName);
						Session.Retries = 11;
					}
					if (Session.Retries == 11) {
						this.ErrorCode = Session.LastException == null ? 0 : Session.LastException.GetCode();
						this.ErrorMessage = Session.LastException == null ? "" : Session.LastException.GetMessage();
						// Completion passes OwnerName as given together with HostName, not the
						// resolved LocalPath.
						if (!ArrayHelper.IsEmpty(Session.GroupName)) Owner.serverEndpoint.FireRemoveDirectoryComplete(Session.GroupName, this.ErrorCode, this.ErrorMessage, Session.OwnerName, Session.HostName);
						Session.Retries = 99;
						Owner.RemoveOperation(Session);
						this.ErrorMessage = null;
					}
				}
				catch (Exception ex)
				{
					error = ex;
					this.State = -2;
					Builder.SetException(error);
					return;
				}
				this.State = -2;
				Builder.SetResult();
			}
			void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
			{
			}
		}
		/// <summary>
		/// Like the other resolve machines, but with request kind 8 and no Path, so OwnerName stays
		/// whatever CreateRequest set.
		/// </summary>
		private sealed class ResolveRemotePathStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {
			public int State;
			public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<string> Builder;
			public bool UseCached;
			public SftpSession2 Owner;
			private SftpSessionState Session;
			private System.Runtime.CompilerServices.TaskAwaiter Awaiter;
			void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
			{
				int state = this.State;
				string result;
				try {
					if (state != 0) {
					}
					else
						goto L0;
					this.Session = this.Owner.CreateRequest(8);
					if (this.UseCached) {
						result = this.Session.GroupName;
						goto L2;
					}
					System.Runtime.CompilerServices.TaskAwaiter awaiter = this.Owner.ProcessRequestAsync(this.Session).GetAwaiter();
					if (awaiter.IsCompleted)
					{
						goto L1;
					}
					this.State = state = 0;
					this.Awaiter = awaiter;
					SftpSession2.ResolveRemotePathStateMachine machine = this;
					(this).Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.ResolveRemotePathStateMachine>(ref awaiter, ref machine);
					return;
L0:
					;
					awaiter = this.Awaiter;
					this.Awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
					this.State = state = -1;
L1:
					;
					awaiter.GetResult();
					result = "";
				}
				catch (Exception ex) {
					this.State = -2;
					this.Session = null;
					Builder.SetException(ex);
					return;
				}
L2:
				;
				this.State = -2;
				this.Session = null;
				Builder.SetResult(result);
			}
			void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
			{
			}
		}
	}
}
