/*
 * Runs individual SFTP-style requests for a session as async state machines, each implementing
 * IAsyncStateMachine and completing its task through an AsyncTaskMethodBuilder. The delete,
 * rename, get-properties and load-info machines build a request packet from the job's path and
 * send it through ReadBytesAsync. They queue the returned id on the job, wait for a queued reply
 * packet, hand it to WriteChunkAsync, and then close out and remove the job. The smaller machines
 * create a job with CreateRequest, pass it to ProcessRequestAsync and return a job field that the
 * larger machines fill, such as Connected or SessionInfo. Job.Retries carries progress between
 * invocations: 0 start, 2 awaiting reply, 11 finishing, 99 done.
 */
using System;
using System.IO;
using System.Security;

namespace SshClient {
  internal sealed partial class SftpSession2 : ScpCommandBase {
    /// <summary>
    /// Creates a job with request code 6 and, unless UseCachedOutput is set, awaits
    /// ProcessRequestAsync on it. The task's result is the new job's GroupName on the cached path
    /// and an empty string after processing.
    /// </summary>
    private sealed class GetJobOutputStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {
      /// <summary>
      /// Must be -1 before the first MoveNext, because 0 means resume at L0 with the stored
      /// awaiter. -2 marks the machine as finished.
      /// </summary>
      public int State;

      /// <summary>
      /// Completes the caller's Task&lt;string&gt;; each run ends in exactly one SetResult or
      /// SetException.
      /// </summary>
      public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<string> Builder;

      /// <summary>
      /// When true, the job is created but never processed, and GroupName is returned at once.
      /// </summary>
      public bool UseCachedOutput;

      public SftpSession2 Owner;

      /// <summary>
      /// Cleared to null on both completion paths so the finished machine no longer references the
      /// job.
      /// </summary>
      private SftpSessionState Job;

      /// <summary>
      /// Holds the pending ProcessRequestAsync awaiter while suspended; reset to default on resume.
      /// </summary>
      private System.Runtime.CompilerServices.TaskAwaiter Awaiter;

      public GetJobOutputStateMachine() {
      }

      /// <summary>
      /// A fresh run creates the job and either returns early or starts processing. If the awaited
      /// task is already complete, it continues inline at L1. Otherwise it stores the awaiter, sets
      /// State to 0 and returns, and the builder calls MoveNext again, which jumps to L0.
      /// </summary>
      void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
        int currentState = State;

        string result;

        try {
          // Only State 0 resumes at L0; any other value, including -1, starts from the beginning.
          if (currentState != 0) {
          } else

            goto L0;

          Job = Owner.CreateRequest(6);

          if (UseCachedOutput) {
            result = Job.GroupName;

            goto L2;
          }

          System.Runtime.CompilerServices.TaskAwaiter awaiter = Owner.ProcessRequestAsync(Job).GetAwaiter();

          if (awaiter.IsCompleted) {
            goto L1;
          }

          // State and Awaiter are stored before AwaitUnsafeOnCompleted, because the continuation
          // may run MoveNext before that call returns.
          State = currentState = 0;

          Awaiter = awaiter;

          SftpSession2.GetJobOutputStateMachine machine = this;

          // Passing the machine by ref lets the builder schedule MoveNext as the continuation. The
          // return below leaves without completing the task.
          Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.GetJobOutputStateMachine>(ref awaiter, ref machine);

          return;

          L0:;

          awaiter = Awaiter;

          Awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);

          State = currentState = -1;

          L1:;

          // GetResult rethrows any exception from ProcessRequestAsync, and the catch turns it into
          // a faulted task.
          awaiter.GetResult();

          // The processed path yields an empty string, not GroupName.
          result = "";

        } catch (System.Exception error) {
          // -2 marks the machine finished so it is not resumed.
          State = -2;

          Job = null;

          Builder.SetException(error);

          return;
        }

        L2:;

        State = -2;

        Job = null;

        Builder.SetResult(result);
      }

      void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
      }
    }

    /// <summary>
    /// Deletes the remote file named by Job.UserName in steps keyed by Job.Retries, so one job can
    /// be driven through several invocations. Each invocation either advances the job or, when no
    /// reply is queued yet, flushes the connection and returns with the stage unchanged.
    /// </summary>
    private sealed class DeleteFileStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {
      /// <summary>
      /// Which await is pending within one invocation: 0 ReadBytesAsync, 1 FlushAsync, 2
      /// WriteChunkAsync, -1 running, -2 done. Any value above 2 as unsigned, such as -1, starts
      /// from Job.Retries.
      /// </summary>
      public int State;

      public System.Runtime.CompilerServices.AsyncTaskMethodBuilder Builder;

      /// <summary>
      /// Its Retries, request-id queue, packet queue and LastException carry the operation's
      /// progress between invocations.
      /// </summary>
      public SftpSessionState Job;

      public SftpSession2 Owner;

      /// <summary>
      /// Copy of Job.Retries taken at the start of a fresh invocation; it picks the entry point and
      /// is not updated afterwards.
      /// </summary>
      private int Stage;

      /// <summary>
      /// The path actually sent: Job.UserName, or that name combined with Job.HostName when it
      /// lacks the prefix.
      /// </summary>
      private string SourcePath;

      private SftpPacket Request;

      /// <summary>
      /// Both this and Result hold the int returned by ReadBytesAsync, which is queued on the job
      /// and later passed to WriteChunkAsync.
      /// </summary>
      private int ResultCode;

      private int Result;

      /// <summary>
      /// Holds the id peeked from the head of the job's queue, not a count.
      /// </summary>
      private int EntryCount;

      /// <summary>
      /// The reply packet at the head of the job's queue; it is peeked, not removed, until
      /// WriteChunkAsync succeeds.
      /// </summary>
      private SftpPacket DeleteHandle;

      private System.Exception CapturedError;

      /// <summary>
      /// ErrorCode and ErrorMessage are passed to ReportDelete: 0 and an empty string when the job
      /// has no LastException.
      /// </summary>
      private int ErrorCode;

      private string ErrorMessage;

      /// <summary>
      /// IntAwaiter holds the ReadBytesAsync wait (State 0), and VoidAwaiter holds either the flush
      /// (State 1) or the write (State 2).
      /// </summary>
      private System.Runtime.CompilerServices.TaskAwaiter<int> IntAwaiter;

      private System.Runtime.CompilerServices.TaskAwaiter VoidAwaiter;

      public DeleteFileStateMachine() {
      }

      /// <summary>
      /// A fresh invocation reads Job.Retries and jumps to the matching stage. Resumed invocations
      /// jump to the label after their await. The inner try records operation failures on the job,
      /// and the outer try faults the task only for failures in the finishing steps.
      /// </summary>
      void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
        int currentState = this.State;

        int stage;

        System.Runtime.CompilerServices.TaskAwaiter<int> intAwaiter;

        SftpSession2.DeleteFileStateMachine machine;

        System.Runtime.CompilerServices.TaskAwaiter flushAwaiter, writeAwaiter;

        System.Exception error;

        try {
          // Both branches reach L0; the switch below chooses between resuming an await (0, 1, 2)
          // and a fresh start.
          if ((uint)currentState > 2u) {
          } else

            goto L0;

          L0:;

          try {
            switch (currentState) {
            case 0:

              break;

            case 1:

              goto L3;

            case 2:

              goto L6;

            default:

              // A job that already failed is not sent again. Rethrowing sends it straight to the
              // inner catch, which reports the error and moves the job to stage 11, so
              // ReportDelete still runs with that error.
              if (this.Job.LastException != null) throw this.Job.LastException;

              SftpSession2.DeleteFileStateMachine self = this;

              // Retries doubles as the stage number. 0 builds and sends the request, 2 waits for
              // the reply, and 11 only finishes. Any other value, such as 99 after completion,
              // jumps to L9 and does nothing.
              stage = this.Job.Retries;

              self.Stage = stage;

              switch (this.Stage) {
              case 2:

                goto L2;

              case 11:

                goto L8;

              case 0:
                this.SourcePath = this.Job.UserName;

                // A name already starting with the prefix from GetPathPrefix is sent unchanged.
                // Otherwise CombinePath joins it with Job.HostName, so a bare file name becomes a
                // path under that base.
                if (!this.Job.UserName.StartsWith(SftpPacketFactory.GetPathPrefix(this.Job.CompressionEnabled, "\\"), System.StringComparison.Ordinal)) {
                  this.SourcePath = SftpPacketFactory.CombinePath(this.Job.CompressionEnabled, this.Job.HostName, this.Job.UserName);
                }

                // Packet type 13 carries the single path string, encoded in the connection's
                // charset.
                this.Request = SftpPacketFactory.Create(13);

                this.Request.WriteString(this.SourcePath, ((ProtocolBase) this.Owner.GetConnection()).GetCharset());

                // The int from ReadBytesAsync is queued on the job, and the reply is handled later
                // at stage 2.
                intAwaiter = this.Owner.ReadBytesAsync(this.Request).GetAwaiter();

                if (intAwaiter.IsCompleted) {
                  goto L1;
                }

                this.State = currentState = 0;

                this.IntAwaiter = intAwaiter;

                machine = this;

                this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<int>, SftpSession2.DeleteFileStateMachine>(ref intAwaiter, ref machine);

                return;

              default:

                goto L9;
              }

            }

            intAwaiter = this.IntAwaiter;

            this.IntAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter<int>);

            this.State = currentState = -1;

            L1:;

            this.Result = intAwaiter.GetResult();

            this.ResultCode = this.Result;

            // Queueing the id and then setting Retries to 2 means a later invocation resumes at L2
            // instead of sending the request again.
            this.Job.EnqueueRequestId(this.ResultCode);

            this.Job.Retries = 2;

            L2:;

            // With no reply packet queued yet, the connection is flushed and the invocation ends
            // at L9 with Retries still 2. The job stays registered and the finishing block is
            // skipped.
            if (this.Job.PacketCount() != 0) {
              goto L5;
            }

            flushAwaiter = ((IConnectionFlush) this.Owner.GetConnection()).FlushAsync().GetAwaiter();

            if (flushAwaiter.IsCompleted) {
              goto L4;
            }

            this.State = currentState = 1;

            this.VoidAwaiter = flushAwaiter;

            machine = this;

            this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.DeleteFileStateMachine>(ref flushAwaiter, ref machine);

            return;

            L3:;

            flushAwaiter = this.VoidAwaiter;

            this.VoidAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);

            this.State = currentState = -1;

            L4:;

            flushAwaiter.GetResult();

            // Skips L5, so no reply is consumed on this pass.
            goto L9;

            L5:;

            this.EntryCount = this.Job.PeekRequestId();

            this.DeleteHandle = this.Job.PeekPacket();

            // The reply goes to WriteChunkAsync with 101, 0 and the queued id. If that throws, the
            // packet and id stay queued and the catch below records the error.
            writeAwaiter = this.Owner.WriteChunkAsync(this.DeleteHandle, 101, 0, this.EntryCount, "File delete").GetAwaiter();

            if (writeAwaiter.IsCompleted) {
              goto L7;
            }

            this.State = currentState = 2;

            this.VoidAwaiter = writeAwaiter;

            machine = this;

            this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.DeleteFileStateMachine>(ref writeAwaiter, ref machine);

            return;

            L6:;

            writeAwaiter = this.VoidAwaiter;

            this.VoidAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);

            this.State = currentState = -1;

            L7:;

            writeAwaiter.GetResult();

            // The id and packet are dequeued only after WriteChunkAsync succeeds. Stage 11 then
            // triggers the finishing block below.
            this.Job.RemoveRequestId();

            this.Job.RemovePacket();

            this.Job.Retries = 11;

            L8:;

            L9:;
          } catch (System.Exception caught) {
            // Any failure from the steps, including the rethrown LastException, becomes an
            // SshException, with other exceptions wrapped. It is reported through ReportError with
            // GroupName, LocalPath and UserName and forces stage 11, so the job is still closed
            // out.
            error = caught;

            this.CapturedError = error;

            if (this.CapturedError is SshException) this.Job.LastException = (SshException) this.CapturedError; else this.Job.LastException = new SshException(this.CapturedError);

            this.Owner.serverEndpoint.ReportError(this.Job.GroupName, this.Job.LastException.GetCode(), this.Job.LastException.GetMessage(), this.Job.LocalPath, this.Job.UserName);

            this.Job.Retries = 11;
          }

          // Runs on success and on failure alike; a job left at stage 2 skips it.
          if (this.Job.Retries == 11) {
            this.ErrorCode = this.Job.LastException == null ? 0 : this.Job.LastException.GetCode();

            this.ErrorMessage = this.Job.LastException == null ? "" : this.Job.LastException.GetMessage();

            // ReportDelete is called only when ArrayHelper.IsNullOrEmpty is false for GroupName,
            // and it also receives UserName and HostName.
            if (!ArrayHelper.IsNullOrEmpty(this.Job.GroupName)) this.Owner.serverEndpoint.ReportDelete(this.Job.GroupName, this.ErrorCode, this.ErrorMessage, this.Job.UserName, this.Job.HostName);

            // Retries 99 makes any later invocation fall through the stage switch's default case;
            // RemoveOperation then unregisters the job.
            this.Job.Retries = 99;

            this.Owner.RemoveOperation(this.Job);

            this.ErrorMessage = null;
          }
        } catch (System.Exception caught) {
          // Only failures outside the inner try reach here, such as from ReportDelete or
          // RemoveOperation. They fault the task instead of being reported through ReportError.
          error = caught;

          this.State = -2;

          this.Builder.SetException(error);

          return;
        }

        this.State = -2;

        this.Builder.SetResult();
      }

      void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
      }
    }

    /// <summary>
    /// Follows the same flow as GetJobOutputStateMachine with request code 7. It first stores Path
    /// in the new job's ServerVersion, the field RenameFileStateMachine reads as its source path.
    /// </summary>
    private sealed class GetJobOutputWithPathStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {
      public int State;

      public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<string> Builder;

      /// <summary>
      /// Copied into Job.ServerVersion before the cached check, so it is set even when the job is
      /// not processed.
      /// </summary>
      public string Path;

      public bool UseCachedOutput;

      public SftpSession2 Owner;

      private SftpSessionState Job;

      private System.Runtime.CompilerServices.TaskAwaiter Awaiter;

      public GetJobOutputWithPathStateMachine() {
      }

      void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
        int currentState = this.State;

        string result;

        try {

          if (currentState != 0) {
          } else

            goto L0;

          this.Job = this.Owner.CreateRequest(7);

          this.Job.ServerVersion = this.Path;

          // The cached path returns GroupName without awaiting ProcessRequestAsync.
          if (this.UseCachedOutput) {
            result = this.Job.GroupName;
            goto L2;
          }

          System.Runtime.CompilerServices.TaskAwaiter awaiter = this.Owner.ProcessRequestAsync(this.Job).GetAwaiter();

          if (awaiter.IsCompleted) {
            goto L1;
          }

          this.State = currentState = 0;

          this.Awaiter = awaiter;

          SftpSession2.GetJobOutputWithPathStateMachine machine = this;

          this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.GetJobOutputWithPathStateMachine>(ref awaiter, ref machine);

          return;

          L0:;

          awaiter = this.Awaiter;

          this.Awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);

          this.State = currentState = -1;

          L1:;

          awaiter.GetResult();

          // The processed path yields an empty string, as in GetJobOutputStateMachine.
          result = "";

        } catch (System.Exception error) {
          this.State = -2;

          this.Job = null;

          this.Builder.SetException(error);

          return;
        }

        L2:;

        this.State = -2;

        this.Job = null;

        this.Builder.SetResult(result);
      }

      void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
      }
    }

    /// <summary>
    /// Renames using a type-18 packet built from two paths, with the same Retries stages,
    /// flush-and-return and error handling as DeleteFileStateMachine. Job.ServerVersion is the
    /// source path and Job.UserName the target.
    /// </summary>
    private sealed class RenameFileStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {
      public int State;

      public System.Runtime.CompilerServices.AsyncTaskMethodBuilder Builder;

      public SftpSessionState Job;

      public SftpSession2 Owner;

      private int Stage;

      private string SourcePath;

      /// <summary>
      /// Job.UserName, combined with Job.HostName when it lacks the prefix.
      /// </summary>
      private string TargetPath;

      /// <summary>
      /// Carries both strings, target first, then source.
      /// </summary>
      private SftpPacket SourceRequest;

      private int ResultCode;

      private int RequestResult;

      private int EntryCount;

      private SftpPacket TargetHandle;

      private System.Exception CapturedError;

      private int ErrorCode;

      private string ErrorMessage;

      private System.Runtime.CompilerServices.TaskAwaiter<int> IntAwaiter;

      private System.Runtime.CompilerServices.TaskAwaiter VoidAwaiter;

      public RenameFileStateMachine() {
      }

      void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
        int currentState = this.State;

        int stage;

        System.Runtime.CompilerServices.TaskAwaiter<int> intAwaiter;

        SftpSession2.RenameFileStateMachine machine;

        System.Runtime.CompilerServices.TaskAwaiter flushAwaiter, writeAwaiter;

        System.Exception error;

        try {
          if ((uint)currentState > 2u) {
          } else

            goto L0;

          L0:;

          try {
            switch (currentState) {
            case 0:

              break;

            case 1:

              goto L3;

            case 2:

              goto L6;

            default:

              if (this.Job.LastException != null) throw this.Job.LastException;

              SftpSession2.RenameFileStateMachine self = this;

              stage = this.Job.Retries;

              self.Stage = stage;

              switch (this.Stage) {
              case 2:

                goto L2;

              case 11:

                goto L8;

              case 0:
                // ServerVersion supplies the source path and is combined with HostName when it
                // lacks the prefix.
                this.SourcePath = this.Job.ServerVersion;

                if (!this.Job.ServerVersion.StartsWith(SftpPacketFactory.GetPathPrefix(this.Job.CompressionEnabled, "\\"), System.StringComparison.Ordinal)) {
                  this.SourcePath = SftpPacketFactory.CombinePath(this.Job.CompressionEnabled, this.Job.HostName, this.Job.ServerVersion);
                }

                // The target gets the same prefix check as the source.
                this.TargetPath = this.Job.UserName;

                if (!this.Job.UserName.StartsWith(SftpPacketFactory.GetPathPrefix(this.Job.CompressionEnabled, "\\"), System.StringComparison.Ordinal)) {
                  this.TargetPath = SftpPacketFactory.CombinePath(this.Job.CompressionEnabled, this.Job.HostName, this.Job.UserName);
                }

                this.SourceRequest = SftpPacketFactory.Create(18);

                // The write order is TargetPath, then SourcePath, each in the connection charset;
                // swapping these two lines changes the packet layout.
                this.SourceRequest.WriteString(this.TargetPath, ((ProtocolBase) this.Owner.GetConnection()).GetCharset());

                this.SourceRequest.WriteString(this.SourcePath, ((ProtocolBase) this.Owner.GetConnection()).GetCharset());

                intAwaiter = this.Owner.ReadBytesAsync(this.SourceRequest).GetAwaiter();

                if (intAwaiter.IsCompleted) {
                  goto L1;
                }

                this.State = currentState = 0;

                this.IntAwaiter = intAwaiter;

                machine = this;

                this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<int>, SftpSession2.RenameFileStateMachine>(ref intAwaiter, ref machine);

                return;

              default:

                goto L9;
              }

            }

            intAwaiter = this.IntAwaiter;

            this.IntAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter<int>);

            this.State = currentState = -1;

            L1:;

            this.RequestResult = intAwaiter.GetResult();

            this.ResultCode = this.RequestResult;

            // From here on, the stage handling matches the delete machine: queue the id, set stage
            // 2, then wait for a reply packet.
            this.Job.EnqueueRequestId(this.ResultCode);

            this.Job.Retries = 2;

            L2:;

            if (this.Job.PacketCount() != 0) {
              goto L5;
            }

            flushAwaiter = ((IConnectionFlush) this.Owner.GetConnection()).FlushAsync().GetAwaiter();

            if (flushAwaiter.IsCompleted) {
              goto L4;
            }

            this.State = currentState = 1;

            this.VoidAwaiter = flushAwaiter;

            machine = this;

            this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.RenameFileStateMachine>(ref flushAwaiter, ref machine);

            return;

            L3:;

            flushAwaiter = this.VoidAwaiter;

            this.VoidAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);

            this.State = currentState = -1;

            L4:;

            flushAwaiter.GetResult();

            goto L9;

            L5:;

            this.EntryCount = this.Job.PeekRequestId();

            this.TargetHandle = this.Job.PeekPacket();

            // The reply is handled as in delete, with 101 and 0, but labelled "File rename".
            writeAwaiter = this.Owner.WriteChunkAsync(this.TargetHandle, 101, 0, this.EntryCount, "File rename").GetAwaiter();

            if (writeAwaiter.IsCompleted) {
              goto L7;
            }

            this.State = currentState = 2;

            this.VoidAwaiter = writeAwaiter;

            machine = this;

            this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.RenameFileStateMachine>(ref writeAwaiter, ref machine);

            return;

            L6:;

            writeAwaiter = this.VoidAwaiter;

            this.VoidAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);

            this.State = currentState = -1;

            L7:;

            writeAwaiter.GetResult();

            this.Job.RemoveRequestId();

            this.Job.RemovePacket();

            this.Job.Retries = 11;

            L8:;

            L9:;
          } catch (System.Exception caught) {
            error = caught;

            this.CapturedError = error;

            if (this.CapturedError is SshException) this.Job.LastException = (SshException) this.CapturedError; else this.Job.LastException = new SshException(this.CapturedError);

            this.Owner.serverEndpoint.ReportError(this.Job.GroupName, this.Job.LastException.GetCode(), this.Job.LastException.GetMessage(), this.Job.LocalPath, this.Job.UserName);

            this.Job.Retries = 11;
          }

          if (this.Job.Retries == 11) {
            this.ErrorCode = this.Job.LastException == null ? 0 : this.Job.LastException.GetCode();

            this.ErrorMessage = this.Job.LastException == null ? "" : this.Job.LastException.GetMessage();

            // ReportRename also receives ServerVersion, so the report carries the source path
            // along with UserName and HostName.
            if (!ArrayHelper.IsNullOrEmpty(this.Job.GroupName)) this.Owner.serverEndpoint.ReportRename(this.Job.GroupName, this.ErrorCode, this.ErrorMessage, this.Job.UserName, this.Job.HostName, this.Job.ServerVersion);

            this.Job.Retries = 99;

            this.Owner.RemoveOperation(this.Job);

            this.ErrorMessage = null;
          }
        } catch (System.Exception caught) {
          error = caught;

          this.State = -2;

          this.Builder.SetException(error);

          return;
        }

        this.State = -2;

        this.Builder.SetResult();
      }

      void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
      }
    }

    /// <summary>
    /// Creates a job with request code 20. Unless UseCachedResult is set, it processes the job and
    /// returns its Connected flag; the cached path returns false without processing.
    /// </summary>
    private sealed class IsJobCompleteStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {
      public int State;

      public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<bool> Builder;

      public bool UseCachedResult;

      public SftpSession2 Owner;

      private SftpSessionState Job;

      private System.Runtime.CompilerServices.TaskAwaiter Awaiter;

      public IsJobCompleteStateMachine() {
      }

      void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
        int currentState = this.State;

        bool result;

        try {

          if (currentState != 0) {
          } else

            goto L0;

          Job = this.Owner.CreateRequest(20);

          // false here does not mean the job failed; no request was processed.
          if (this.UseCachedResult) {
            result = false;

            goto L2;
          }

          System.Runtime.CompilerServices.TaskAwaiter awaiter = this.Owner.ProcessRequestAsync(Job).GetAwaiter();

          if (awaiter.IsCompleted) {
            goto L1;
          }

          this.State = currentState = 0;

          this.Awaiter = awaiter;

          SftpSession2.IsJobCompleteStateMachine machine = this;

          this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.IsJobCompleteStateMachine>(ref awaiter, ref machine);

          return;

          L0:;

          awaiter = this.Awaiter;

          this.Awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);

          this.State = currentState = -1;

          L1:;

          awaiter.GetResult();

          // Connected is the flag that GetFilePropertiesStateMachine sets from the reply's type
          // and status.
          result = Job.Connected;

        } catch (System.Exception error) {
          this.State = -2;

          Job = null;

          this.Builder.SetException(error);

          return;
        }

        L2:;

        this.State = -2;

        Job = null;

        this.Builder.SetResult(result);
      }

      void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
      }
    }

    /// <summary>
    /// Sends a type-17 packet for the path in Job.UserName, with the same Retries stages as the
    /// delete machine, and turns the reply into Job.Connected instead of a completion report.
    /// </summary>
    private sealed class GetFilePropertiesStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {
      public int State;

      public System.Runtime.CompilerServices.AsyncTaskMethodBuilder Builder;

      public SftpSessionState Job;

      public SftpSession2 Owner;

      private int Stage;

      private string FilePath;

      private SftpPacket Request;

      private int ResultCode;

      private int RequestResult;

      private int EntryCount;

      private SftpPacket TargetHandle;

      private System.Exception CapturedError;

      private System.Runtime.CompilerServices.TaskAwaiter<int> IntAwaiter;

      private System.Runtime.CompilerServices.TaskAwaiter VoidAwaiter;

      public GetFilePropertiesStateMachine() {
      }

      void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
        int currentState = this.State;

        int stage;

        System.Runtime.CompilerServices.TaskAwaiter<int> intAwaiter;

        SftpSession2.GetFilePropertiesStateMachine machine;

        System.Runtime.CompilerServices.TaskAwaiter flushAwaiter, writeAwaiter;

        System.Exception error;

        try {
          if ((uint)currentState > 2u) {
          } else

            goto L0;

          L0:;

          try {
            switch (currentState) {
            case 0:

              break;

            case 1:

              goto L3;

            case 2:

              goto L6;

            default:

              // Unlike delete and rename, no LastException check comes before the stage switch.
              SftpSession2.GetFilePropertiesStateMachine self = this;

              stage = this.Job.Retries;

              self.Stage = stage;

              switch (this.Stage) {
              case 2:

                goto L2;

              case 11:

                goto L8;

              case 0:
                this.FilePath = this.Job.UserName;

                if (!this.FilePath.StartsWith(SftpPacketFactory.GetPathPrefix(this.Job.CompressionEnabled, "\\"), System.StringComparison.Ordinal)) {
                  this.FilePath = SftpPacketFactory.CombinePath(this.Job.CompressionEnabled, this.Job.HostName, this.FilePath);
                }

                this.Request = SftpPacketFactory.Create(17);

                this.Request.WriteString(this.FilePath, ((ProtocolBase) this.Owner.GetConnection()).GetCharset());

                // At protocol version 4 or later, a uint32 of 0 follows the path; below 4, the
                // path alone is sent.
                if (!(this.Owner.protocolVersionNumber < 4)) {
                  this.Request.WriteUInt32(0);
                }

                intAwaiter = this.Owner.ReadBytesAsync(this.Request).GetAwaiter();

                if (intAwaiter.IsCompleted) {
                  goto L1;
                }

                this.State = currentState = 0;

                this.IntAwaiter = intAwaiter;

                machine = this;

                this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<int>, SftpSession2.GetFilePropertiesStateMachine>(ref intAwaiter, ref machine);

                return;

              default:

                goto L9;
              }

            }

            intAwaiter = this.IntAwaiter;

            this.IntAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter<int>);

            this.State = currentState = -1;

            L1:;

            this.RequestResult = intAwaiter.GetResult();

            this.ResultCode = this.RequestResult;

            this.Job.EnqueueRequestId(this.ResultCode);

            this.Job.Retries = 2;

            L2:;

            if (this.Job.PacketCount() != 0) {
              goto L5;
            }

            flushAwaiter = ((IConnectionFlush) this.Owner.GetConnection()).FlushAsync().GetAwaiter();

            if (flushAwaiter.IsCompleted) {
              goto L4;
            }

            this.State = currentState = 1;

            this.VoidAwaiter = flushAwaiter;

            machine = this;

            this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.GetFilePropertiesStateMachine>(ref flushAwaiter, ref machine);

            return;

            L3:;

            flushAwaiter = this.VoidAwaiter;

            this.VoidAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);

            this.State = currentState = -1;

            L4:;

            flushAwaiter.GetResult();

            goto L9;

            L5:;

            this.EntryCount = this.Job.PeekRequestId();

            this.TargetHandle = this.Job.PeekPacket();

            // Passes 105 and 2, where delete and rename pass 101 and 0.
            writeAwaiter = this.Owner.WriteChunkAsync(this.TargetHandle, 105, 2, this.EntryCount, "Get file properties").GetAwaiter();

            if (writeAwaiter.IsCompleted) {
              goto L7;
            }

            this.State = currentState = 2;

            this.VoidAwaiter = writeAwaiter;

            machine = this;

            this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.GetFilePropertiesStateMachine>(ref writeAwaiter, ref machine);

            return;

            L6:;

            writeAwaiter = this.VoidAwaiter;

            this.VoidAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);

            this.State = currentState = -1;

            L7:;

            writeAwaiter.GetResult();

            // The reply is inspected before RemovePacket drops it. If its first byte is 101,
            // Connected is false only when its status (the word at 5) is 2. Otherwise, Connected is
            // true only when the first byte is 105. For example, a reply starting with 101 whose
            // status is 0 gives true.
            if (this.Owner.PeekByte(this.TargetHandle) == 101) {
              this.Job.Connected = !(this.TargetHandle.ReadIntAt(5) == 2);
            }

            else {
              this.Job.Connected = this.Owner.PeekByte(this.TargetHandle) == 105;
            }

            // The reply is dequeued only after Connected has been read from it.
            this.Job.RemoveRequestId();

            this.Job.RemovePacket();

            this.Job.Retries = 11;

            L8:;

            L9:;
          } catch (System.Exception caught) {
            error = caught;

            this.CapturedError = error;

            if (this.CapturedError is SshException) this.Job.LastException = (SshException) this.CapturedError; else this.Job.LastException = new SshException(this.CapturedError);

            this.Owner.serverEndpoint.ReportError(this.Job.GroupName, this.Job.LastException.GetCode(), this.Job.LastException.GetMessage(), this.Job.LocalPath, this.Job.UserName);

            this.Job.Retries = 11;
          }

          // Completion only marks the job 99 and removes it. No success report is made, and any
          // error was already reported in the catch.
          if (this.Job.Retries == 11) {
            this.Job.Retries = 99;

            this.Owner.RemoveOperation(this.Job);
          }
        } catch (System.Exception caught) {
          error = caught;

          this.State = -2;

          this.Builder.SetException(error);

          return;
        }

        this.State = -2;

        this.Builder.SetResult();
      }

      void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
      }
    }

    /// <summary>
    /// Returns Owner.readerCache when it is non-null, without creating a job. Otherwise it creates
    /// a job with request code 13 and returns null on the cached path or the job's SessionInfo
    /// after processing.
    /// </summary>
    private sealed class GetJobInfoStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {
      public int State;

      public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<RemoteFileInfo> Builder;

      public bool UseCachedResult;

      public SftpSession2 Owner;

      private SftpSessionState Job;

      private System.Runtime.CompilerServices.TaskAwaiter Awaiter;

      public GetJobInfoStateMachine() {
      }

      void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
        int currentState = State;

        RemoteFileInfo result;

        try {
          if (currentState != 0) {
          } else

            goto L0;

          // Checked before CreateRequest, so a non-null readerCache skips job creation entirely.
          if (Owner.readerCache != null) {
            result = Owner.readerCache;

            goto L2;
          }

          Job = Owner.CreateRequest(13);

          if (UseCachedResult) {
            // null here means nothing was fetched, not that the file has no info.
            result = null;

            goto L2;
          }

          System.Runtime.CompilerServices.TaskAwaiter awaiter = Owner.ProcessRequestAsync(Job).GetAwaiter();

          if (awaiter.IsCompleted) {
            goto L1;
          }

          State = currentState = 0;

          Awaiter = awaiter;

          SftpSession2.GetJobInfoStateMachine machine = this;

          Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.GetJobInfoStateMachine>(ref awaiter, ref machine);

          return;

          L0:;

          awaiter = Awaiter;

          Awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);

          State = currentState = -1;

          L1:;

          awaiter.GetResult();

          // SessionInfo is what LoadFileInfoStateMachine builds from the reply packet.
          result = Job.SessionInfo;

        } catch (System.Exception error) {
          State = -2;

          Job = null;

          Builder.SetException(error);

          return;
        }

        L2:;

        State = -2;

        Job = null;

        Builder.SetResult(result);
      }

      void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
      }
    }

    /// <summary>
    /// Fetches attributes for Job.UserName with the Retries stages and stores the parsed reply as a
    /// RemoteFileInfo in Job.SessionInfo.
    /// </summary>
    private sealed class LoadFileInfoStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {
      public int State;

      public System.Runtime.CompilerServices.AsyncTaskMethodBuilder Builder;

      public SftpSessionState Job;

      public SftpSession2 Owner;

      private int Stage;

      private string FilePath;

      private SftpPacket Request;

      private int ResultCode;

      private int RequestResult;

      private int EntryCount;

      private SftpPacket TargetHandle;

      private System.Exception CapturedError;

      private System.Runtime.CompilerServices.TaskAwaiter<int> IntAwaiter;

      private System.Runtime.CompilerServices.TaskAwaiter VoidAwaiter;

      public LoadFileInfoStateMachine() {
      }

      void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
        int currentState = this.State;

        int stage;

        System.Runtime.CompilerServices.TaskAwaiter<int> intAwaiter;

        SftpSession2.LoadFileInfoStateMachine machine;

        System.Runtime.CompilerServices.TaskAwaiter flushAwaiter, writeAwaiter;

        System.Exception error;

        try {
          if ((uint)currentState > 2u) {
          } else

            goto L0;

          L0:;

          try {
            switch (currentState) {
            case 0:

              break;

            case 1:

              goto L3;

            case 2:

              goto L6;

            default:

              SftpSession2.LoadFileInfoStateMachine self = this;

              stage = this.Job.Retries;

              self.Stage = stage;

              switch (this.Stage) {
              case 2:

                goto L2;

              case 11:

                goto L8;

              case 0:
                this.FilePath = this.Job.UserName;

                // The same prefix rule as the other machines: combine with HostName only when the
                // prefix is missing.
                if (!this.FilePath.StartsWith(SftpPacketFactory.GetPathPrefix(this.Job.CompressionEnabled, "\\"), System.StringComparison.Ordinal)) {
                  this.FilePath = SftpPacketFactory.CombinePath(this.Job.CompressionEnabled, this.Job.HostName, this.FilePath);
                }

                // KeepAlive selects packet type 7 instead of 17; the path and trailing field are
                // the same for both.
                this.Request = SftpPacketFactory.Create(this.Job.KeepAlive ? (byte) 7 : (byte) 17);

                this.Request.WriteString(this.FilePath, ((ProtocolBase) this.Owner.GetConnection()).GetCharset());

                if (!(this.Owner.protocolVersionNumber < 4)) {
                  // At version 4 or later, 65535 follows the path, where
                  // GetFilePropertiesStateMachine sends 0.
                  this.Request.WriteUInt32(65535);
                }

                intAwaiter = this.Owner.ReadBytesAsync(this.Request).GetAwaiter();

                if (intAwaiter.IsCompleted) {
                  goto L1;
                }

                this.State = currentState = 0;

                this.IntAwaiter = intAwaiter;

                machine = this;

                this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter<int>, SftpSession2.LoadFileInfoStateMachine>(ref intAwaiter, ref machine);

                return;

              default:

                goto L9;
              }

            }

            intAwaiter = this.IntAwaiter;

            this.IntAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter<int>);

            this.State = currentState = -1;

            L1:;

            this.RequestResult = intAwaiter.GetResult();

            this.ResultCode = this.RequestResult;

            this.Job.EnqueueRequestId(this.ResultCode);

            this.Job.Retries = 2;

            L2:;

            // No reply yet: flush and return with stage 2, as in the delete machine.
            if (this.Job.PacketCount() != 0) {
              goto L5;
            }

            flushAwaiter = ((IConnectionFlush) this.Owner.GetConnection()).FlushAsync().GetAwaiter();

            if (flushAwaiter.IsCompleted) {
              goto L4;
            }

            this.State = currentState = 1;

            this.VoidAwaiter = flushAwaiter;

            machine = this;

            this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.LoadFileInfoStateMachine>(ref flushAwaiter, ref machine);

            return;

            L3:;

            flushAwaiter = this.VoidAwaiter;

            this.VoidAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);

            this.State = currentState = -1;

            L4:;

            flushAwaiter.GetResult();

            goto L9;

            L5:;

            this.EntryCount = this.Job.PeekRequestId();

            this.TargetHandle = this.Job.PeekPacket();

            // Passes 105 and 0 with the same label as the properties machine.
            writeAwaiter = this.Owner.WriteChunkAsync(this.TargetHandle, 105, 0, this.EntryCount, "Get file properties").GetAwaiter();

            if (writeAwaiter.IsCompleted) {
              goto L7;
            }

            this.State = currentState = 2;

            this.VoidAwaiter = writeAwaiter;

            machine = this;

            this.Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.LoadFileInfoStateMachine>(ref writeAwaiter, ref machine);

            return;

            L6:;

            writeAwaiter = this.VoidAwaiter;

            this.VoidAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);

            this.State = currentState = -1;

            L7:;

            writeAwaiter.GetResult();

            // The reply is parsed with the protocol version before RemovePacket drops it from the
            // queue.
            this.Job.SessionInfo = new RemoteFileInfo(this.TargetHandle, this.Owner.protocolVersionNumber);

            this.Job.RemoveRequestId();

            this.Job.RemovePacket();

            this.Job.Retries = 11;

            L8:;

            L9:;
          } catch (System.Exception caught) {
            error = caught;

            this.CapturedError = error;

            if (this.CapturedError is SshException) this.Job.LastException = (SshException) this.CapturedError; else this.Job.LastException = new SshException(this.CapturedError);

            this.Owner.serverEndpoint.ReportError(this.Job.GroupName, this.Job.LastException.GetCode(), this.Job.LastException.GetMessage(), this.Job.LocalPath, this.Job.UserName);

            this.Job.Retries = 11;
          }

          // As in the properties machine, completion only sets 99 and unregisters the job.
          if (this.Job.Retries == 11) {
            this.Job.Retries = 99;

            this.Owner.RemoveOperation(this.Job);
          }
        } catch (System.Exception caught) {
          error = caught;

          this.State = -2;

          this.Builder.SetException(error);

          return;
        }

        this.State = -2;

        this.Builder.SetResult();
      }

      void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
      }
    }

    /// <summary>
    /// Creates a job with request code 12 that carries FileInfo in SessionInfo and, unless
    /// UseCachedOutput is set, processes it. It returns GroupName on the cached path and an empty
    /// string otherwise.
    /// </summary>
    private sealed class SetJobInfoStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {
      public int State;

      public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<string> Builder;

      /// <summary>
      /// Stored in Job.SessionInfo, the same field LoadFileInfoStateMachine fills and
      /// GetJobInfoStateMachine reads.
      /// </summary>
      public RemoteFileInfo FileInfo;

      public bool UseCachedOutput;

      public SftpSession2 Owner;

      private SftpSessionState Job;

      private System.Runtime.CompilerServices.TaskAwaiter Awaiter;

      public SetJobInfoStateMachine() {
      }

      void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
        int currentState = State;

        string result;

        try {
          if (currentState != 0) {
          } else

            goto L0;

          Job = Owner.CreateRequest(12);

          // Assigned before the cached check, so the job holds the info even if it is never
          // processed.
          Job.SessionInfo = FileInfo;

          if (UseCachedOutput) {
            result = Job.GroupName;

            goto L2;
          }

          System.Runtime.CompilerServices.TaskAwaiter awaiter = Owner.ProcessRequestAsync(Job).GetAwaiter();

          if (awaiter.IsCompleted) {
            goto L1;
          }

          State = currentState = 0;

          Awaiter = awaiter;

          SftpSession2.SetJobInfoStateMachine machine = this;

          Builder.AwaitUnsafeOnCompleted<System.Runtime.CompilerServices.TaskAwaiter, SftpSession2.SetJobInfoStateMachine>(ref awaiter, ref machine);

          return;

          L0:;

          awaiter = Awaiter;

          Awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);

          State = currentState = -1;

          L1:;

          awaiter.GetResult();

          // An empty string after processing, matching the other output machines.
          result = "";

        } catch (System.Exception error) {
          State = -2;

          Job = null;

          Builder.SetException(error);

          return;
        }

        L2:;

        State = -2;

        Job = null;

        Builder.SetResult(result);
      }

      void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
      }
    }

    private sealed partial class SetFileAttributesStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {
      /// <summary>
      /// Uses the same convention as the other machines: -1 for a fresh run, -2 when finished.
      /// </summary>
      public int State;

      public System.Runtime.CompilerServices.AsyncTaskMethodBuilder Builder;

      /// <summary>
      /// Job and Owner are public and are not assigned in the code here, so they must be set before
      /// the machine starts.
      /// </summary>
      public SftpSessionState Job;

      public SftpSession2 Owner;

      /// <summary>
      /// Receives the copy of Job.Retries, as in the other staged machines.
      /// </summary>
      private int Stage;

      private SftpPacket OpenRequest;

      private int OpenResult;

      private int OpenCode;

      private int Attributes;

      private SftpPacket TargetHandle;

      private SftpPacket ReadRequest;

      private int FlagValue;

      private string PendingPath;

      private int Attempts;

      private int Size;

      private SftpPacket TimestampRequest;

      private SftpPacket CleanupRequest;

      private int CloseResultCode;

      private int CloseResult;

      private int CloseCode;

      private SftpPacket CloseRequest;

      private System.Exception CapturedError;

      private int ErrorCode;

      private string ErrorMessage;

      /// <summary>
      /// IntAwaiter holds int-returning waits and VoidAwaiter holds waits with no result, each
      /// reset after resuming.
      /// </summary>
      private System.Runtime.CompilerServices.TaskAwaiter<int> IntAwaiter;

      private System.Runtime.CompilerServices.TaskAwaiter VoidAwaiter;

      public SetFileAttributesStateMachine() {
      }
    }
  }
}
