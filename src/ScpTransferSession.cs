/*
 * Runs an SCP transfer in either direction. BuildCommandLine turns the remote directory, the file
 * name and the flags into an "scp -f" (download) or "scp -t" (upload) command, which ExecuteAsync
 * hands to operation.u. ReceiveFilesAsync or SendFilesAsync then exchanges the protocol lines.
 * Both are resumable state machines: the current step lives in fjm, the first error in fjn, and O
 * records which direction is running so FinishAsync can continue it. Incoming bytes arrive through
 * WriteChunkAsync, which feeds either the file being received or receiveBuffer, and
 * ReadResponseAsync and CheckResponse parse that buffer.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace SshClient
{
    internal sealed class ScpTransferSession : ScpCommandBase
    {
        private bool overwrite = false;
        private bool recursive = false;
        private bool continueOnError = true;
        private bool preserveTime = false;
        /// <summary>
        /// True only when the receive loop opened outputStream itself through FileWriterStream; a
        /// caller-supplied sourceStream gets V at step 5 but is never closed by Bz there.
        /// </summary>
        private bool ownsOutputStream = false;
        /// <summary>
        /// Routes WriteChunkAsync: while true, incoming bytes are file content capped at fileSize;
        /// while false, they are appended to receiveBuffer as protocol text.
        /// </summary>
        private bool receivingData = false;

        /// <summary>
        /// Divided by 20 to get how many J passes SendFilesAsync runs after each C line: the
        /// default 20 gives one pass, 50 gives two, and anything below 20 gives none.
        /// </summary>
        private int windowSize = 20;

        /// <summary>
        /// Whole numbers that are multiplied by 1000 before going to FileTimeConverter or x. They
        /// are filled from a received T line or, for uploads, by UpdateFileTimes, and they survive
        /// the per-file reset.
        /// </summary>
        private int modifiedTime = 0;
        private int accessTime = 0;

        /// <summary>
        /// -1 between files. It is set from the C line size when receiving and from each queued
        /// item when sending, and it is the stop point for bytesTransferred.
        /// </summary>
        private long fileSize = -1;
        private long bytesTransferred = 0;
        /// <summary>
        /// Empty until BuildCommandLine runs; ExecuteAsync passes whatever is held here.
        /// </summary>
        private string commandLine = "";

        private string sourceDirectory = ""; //RemotePath
        private string sourceFileName = ""; //RemoteFile
        private string localPath = ""; //LocalPath
        private string fileMode = "0600";
        private string directoryMode = "0700";
        /// <summary>
        /// Per-file names for the current download; they are cleared each time the receive loop
        /// resets to read the next line.
        /// </summary>
        private string currentLocalFile = "";
        private string currentFileName = "";
        private string currentRemotePath = "";
        private string responseLine = "";

        /// <summary>
        /// When set, sourceStream replaces the local file as the target of every downloaded file,
        /// and inputStream replaces local files as the upload source.
        /// </summary>
        private IDataStream sourceStream = null;
        private IDataStream inputStream = null;
        private IDataStream outputStream = null;

        /// <summary>
        /// Holds protocol bytes that are not file data until ReadResponseAsync or CheckResponse
        /// consumes them.
        /// </summary>
        private ByteWriter receiveBuffer = new ByteWriter();
        /// <summary>
        /// Names from D lines that no E line has closed yet; JoinPath appends them in order to
        /// build nested local and remote paths.
        /// </summary>
        private ByteQueue directoryStack = new ByteQueue();
        /// <summary>
        /// Null until the first SendFilesAsync call builds the upload queue. It is set back to null
        /// when the upload ends, so the next call rebuilds it.
        /// </summary>
        private ByteQueue pendingItems = null;

        /// <summary>
        /// Shared one-element array, left at the zero that C# gives new arrays. In the SCP protocol
        /// a lone zero byte is the OK reply, and this array is passed to rq after each accepted
        /// line.
        /// </summary>
        private static byte[] ackBytes = new byte[1];
        /// <summary>
        /// Separator for local paths; EnsureTrailingSeparator and IsPlainName check it alongside
        /// '/'.
        /// </summary>
        private static char fileSeparator = FileInfoHelper.uI();

        public ScpTransferSession(string cfg) : base(cfg) { }

        public void SetOverwrite(bool value)
        {
            this.overwrite = value;
        }

        public void SetRecursive(bool value)
        {
            this.recursive = value;
        }

        public void SetContinueOnError(bool value)
        {
            this.continueOnError = value;
        }

        public void SetPreserveTime(bool value)
        {
            this.preserveTime = value;
        }

        public void SetWindowSize(int value)
        {
            this.windowSize = value;
        }

        public void SetSourceDirectory(string value)
        {
            this.sourceDirectory = value;
        }

        public void SetSourceFileName(string value)
        {
            this.sourceFileName = value;
        }

        public void SetLocalPath(string value)
        {
            this.localPath = value;
        }

        public void SetFileMode(string value)
        {
            this.fileMode = value;
        }

        public void SetDirectoryMode(string value)
        {
            this.directoryMode = value;
        }

        public void SetSourceStream(IDataStream value)
        {
            this.sourceStream = value;
        }

        public void SetInputStream(IDataStream value)
        {
            this.inputStream = value;
        }

        public bool IsOverwrite()
        {
            return this.overwrite;
        }

        public bool IsRecursive()
        {
            return this.recursive;
        }

        public bool GetContinueOnError()
        {
            return this.continueOnError;
        }

        public bool IsPreserveTime()
        {
            return this.preserveTime;
        }

        public int GetWindowSize()
        {
            return this.windowSize;
        }

        public string GetCommandLine()
        {
            return this.commandLine;
        }

        /// <summary>
        /// After Reset the value is 0, and it is still formatted like any other time.
        /// </summary>
        public string GetModifiedTime()
        {
            return this.FormatTimestamp(this.modifiedTime);
        }

        public string GetAccessTime()
        {
            return this.FormatTimestamp(this.accessTime);
        }

        public string GetSourceDirectory()
        {
            return this.sourceDirectory;
        }

        public string GetSourceFileName()
        {
            return this.sourceFileName;
        }

        public string GetLocalPath()
        {
            return this.localPath;
        }

        public string GetFileMode()
        {
            return this.fileMode;
        }

        public string GetDirectoryMode()
        {
            return this.directoryMode;
        }

        public IDataStream GetSourceStream()
        {
            return this.sourceStream;
        }

        public IDataStream GetInputStream()
        {
            return this.inputStream;
        }

        /// <summary>
        /// Sets commandLine only. For example, sourceDirectory "/data" and sourceFileName "f.txt",
        /// downloading with preserveTime on, give "scp -fp /data/f.txt".
        /// </summary>
        public void BuildCommandLine(bool download)
        {
            string text = EnsureTrailingSeparator(this.sourceDirectory, '/') + this.sourceFileName;
            // The flags become "-f" or "-t", then "p" for preserved times and "r" for recursion,
            // followed by a space; a recursive download with times gives "-fpr ".
            string text2 = download ? "-f" : "-t";
            text2 += this.preserveTime ? "p" : "";
            text2 += this.recursive ? "r " : " ";
            // An upload from local files is a set when localPath has wildcards or uS holds for it.
            // The remote target then drops the file name and keeps its directory, so "/data/f.txt"
            // becomes "/data/".
            if (!download && this.inputStream == null && (HasWildcards(this.localPath) || new FileInfoHelper(this.localPath).uS()))
            {
                text = EnsureTrailingSeparator(GetDirectoryName(text), '/');
            }
            // QuoteIfNeeded adds double quotes only when the path has a space or a backslash.
            this.commandLine = "scp " + text2 + QuoteIfNeeded(text);
        }

        /// <summary>
        /// Restores every setting and per-file field to its field default and replaces the buffer
        /// and the stack. pendingItems is left as it is, and streams are dropped without being
        /// closed.
        /// </summary>
        public override void Reset()
        {
            this.overwrite = false;
            this.recursive = false;
            this.continueOnError = true;

            this.preserveTime = false;
            this.ownsOutputStream = false;
            this.receivingData = false;
            this.windowSize = 20;
            this.modifiedTime = 0;
            this.accessTime = 0;

            this.fileSize = -1;
            this.bytesTransferred = 0;
            this.commandLine = "";
            this.sourceDirectory = "";
            this.sourceFileName = "";
            this.localPath = "";
            this.currentLocalFile = "";
            this.currentFileName = "";
            this.currentRemotePath = "";
            this.responseLine = "";
            this.fileMode = "0600";
            this.directoryMode = "0700";

            this.sourceStream = null;
            this.inputStream = null;
            this.outputStream = null;
            this.receiveBuffer = new ByteWriter();
            this.directoryStack = new ByteQueue();
        }

        /// <summary>
        /// Copies the settings, the command line and the three stream references, but not the
        /// per-file progress or the buffers. The cast throws InvalidCastException when provider is
        /// a different ScpCommandBase subclass.
        /// </summary>
        public override void CopyFrom(ScpCommandBase provider)
        {
            ScpTransferSession source = (ScpTransferSession)provider;

            this.overwrite = source.overwrite;
            this.recursive = source.recursive;
            this.continueOnError = source.continueOnError;
            this.preserveTime = source.preserveTime;
            this.windowSize = source.windowSize;
            this.commandLine = source.commandLine;
            this.sourceDirectory = source.sourceDirectory;
            this.sourceFileName = source.sourceFileName;
            this.localPath = source.localPath;
            this.directoryMode = source.directoryMode;
            this.fileMode = source.fileMode;
            this.sourceStream = source.sourceStream;
            this.inputStream = source.inputStream;
            this.outputStream = source.outputStream;
        }

        /// <summary>
        /// O is 1 while ReceiveFilesAsync runs and 2 while SendFilesAsync runs, so this continues
        /// whichever is active. It does nothing when h is false or O is 0. SendFilesAsync also
        /// calls it at 256 KiB points.
        /// </summary>
        public override async Task FinishAsync()
        {
            if (this.h)
            {
                if (this.O == 1)
                {
                    await this.ReceiveFilesAsync();
                }
                else if (this.O == 2)
                {
                    await this.SendFilesAsync();
                }
            }
        }

        private Task BaseExecuteAsync(ExecutionContext operation)
        {
            return base.ExecuteAsync(operation);
        }

        /// <summary>
        /// The base ExecuteAsync runs first, then the command is logged and passed to operation.u
        /// with "exec". BuildCommandLine must run before this, or the empty default is passed.
        /// </summary>
        public override async Task ExecuteAsync(ExecutionContext operation)
        {
            await this.BaseExecuteAsync(operation);

            this.V.RM("SCP command: " + this.GetCommandLine());
            await operation.u(this, "exec", this.GetCommandLine());
        }

        /// <summary>
        /// Downloads by reading SCP lines: T sets times, D enters a directory, C announces a file
        /// and E leaves a directory. Each line is answered in turn. fjm keeps the step across
        /// calls: 0 reset, 1 read a line, 2 act on it, 3 open the target, 4 wait for data, 5 finish
        /// the file. Within one pass the local state falls through the steps, so a single pass can
        /// go from reading a C line to waiting for its data.
        /// </summary>
        public async Task<string> ReceiveFilesAsync()
        {
            string remoteFile = EnsureTrailingSeparator(this.sourceDirectory, '/') + this.sourceFileName;
            // Recursion, or a wildcard in the combined remote path, makes several files expected.
            // Per-file failures are then reported and skipped instead of thrown.
            bool multiple = this.recursive || HasWildcards(remoteFile);

            // Only a call with O at 0 starts a run. It clears the stack and the stored error,
            // marks direction 1, and sends the zero byte that lets the remote scp begin.
            if (this.O == 0)
            {
                this.directoryStack.Clear();
                this.O = 1;
                this.fjn = null;

                if (this.h)
                {
                    this.I = this.V.lp();
                }

                await this.rq(ackBytes);
            }

            while ((this.V == null || this.V.Ml()) && !this.Lq() && !this.V.U())
            {
                // After an error is stored, no more lines are handled: Lh is awaited and J
                // repeated until Lq holds, then the loop ends.
                if (this.fjn != null)
                {
                    await this.Lh();
                    while (!this.Lq())
                    {
                        await ((IConnectionFlush)this.V).J();
                    }
                    break;
                }

                try
                {
                    // state copies fjm so one pass can run several steps. Each step sets it to -1
                    // on entry and to the next number only when it can go on now. Step 0 does
                    // nothing but the reset at the bottom.
                    int state = this.fjm;
                    bool resetState = state == 0;

                    if (state == 1)
                    {
                        state = -1;
                        try
                        {
                            this.responseLine = await this.ReadResponseAsync(false);
                        }
                        catch (SshException readError)
                        {
                            // A 1104, which ReadResponseAsync raises for status byte 1, is only
                            // reported and skipped when several files are expected and
                            // continueOnError is on. Any other failure is rethrown and ends the
                            // run through the outer catch.
                            if (this.continueOnError & multiple && readError.d() == 1104)
                            {
                                if (this.V != null)
                                {
                                    this.V.S(this.I, readError.d(), readError.a());
                                }
                            }
                            else
                            {
                                throw new SshException(readError.d(), readError.a());
                            }
                        }

                        // When jQ fails for the line it moves on to step 2, unless Lq already
                        // holds; in that case one more single-pass read is made under the same
                        // 1104 rule. When jQ holds, fjm stays 1 and the next pass reads again.
                        if (!ArrayHelper.jQ(this.responseLine))
                        {
                            if (this.Lq())
                            {
                                try
                                {
                                    await this.ReadResponseAsync(true);
                                }
                                catch (SshException readError)
                                {
                                    if (this.continueOnError & multiple && readError.d() == 1104)
                                    {
                                        this.V.S(this.I, readError.d(), readError.a());
                                    }
                                    else
                                    {
                                        throw new SshException(readError.d(), readError.a());
                                    }
                                }
                            }
                            else
                            {
                                this.fjm = 2;
                                state = 2;
                            }
                        }
                    }

                    if (state == 2)
                    {
                        state = -1;
                        if (this.responseLine.StartsWith("T", StringComparison.Ordinal))
                        {
                            // Tokens after the T are read in order. The first goes to modifiedTime
                            // while that is 0, and later ones to accessTime while that is 0, so
                            // "T100 0 200 0" gives 100 and 200. Unparsable tokens are skipped by
                            // the empty catch, and the loop stops once both are set.
                            StringTokenizer tokenizer = new StringTokenizer(ArrayHelper.WU(this.responseLine, 1), " ");
                            this.modifiedTime = 0;
                            this.accessTime = 0;
                            while (tokenizer.c())
                            {
                                string token = tokenizer.J();
                                if (token.Trim().Length != 0)
                                {
                                    try
                                    {
                                        if (this.modifiedTime == 0)
                                        {
                                            this.modifiedTime = int.Parse(token);
                                        }
                                        else if (this.accessTime == 0)
                                        {
                                            this.accessTime = int.Parse(token);
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                            // The T line is acknowledged and the loop resets. modifiedTime is not
                            // cleared, so it reaches UpdateFileTimes when the following file
                            // finishes.
                            await this.rq(ackBytes);
                            this.fjm = 0;
                            resetState = true;
                        }
                        else if (this.responseLine.StartsWith("E", StringComparison.Ordinal))
                        {
                            // Paths are built before the last name is popped, so K names the
                            // directory being left. localPath "dl" and stack [a, b] with '/' give
                            // "dl/a/b/", after which the stack is [a].
                            this.currentRemotePath = JoinPath(GetDirectoryName(remoteFile), this.directoryStack, '/');
                            this.currentLocalFile = JoinPath(this.localPath, this.directoryStack, fileSeparator);
                            this.V.K(this.I, 1, this.currentLocalFile, "", this.currentRemotePath);
                            this.directoryStack.RemoveAt(this.directoryStack.Count - 1);
                            await this.rq(ackBytes);
                            this.fjm = 0;
                            resetState = true;
                        }
                        else
                        {
                            // Splits a line such as "C0644 1500 a.txt" at its first two spaces
                            // into mode, size and name. The name is everything after the second
                            // space, so it can hold further spaces.
                            string text3 = this.responseLine.Trim();
                            int index = text3.IndexOf(' ');
                            string mode = ArrayHelper.a(text3, 1, index);
                            text3 = ArrayHelper.WU(text3, index + 1);
                            index = text3.IndexOf(' ');
                            long size = ArrayHelper.Wx(ArrayHelper.a(text3, 0, index), 10);
                            string name = ArrayHelper.WU(text3, index + 1);

                            // Names from D and C lines must be one path component: empty, ".",
                            // ".." or any '/', '\\' or fileSeparator stops the run with 1103. This
                            // keeps each name as one entry below localPath and the open
                            // directories.
                            if ((this.responseLine.StartsWith("D", StringComparison.Ordinal) || this.responseLine.StartsWith("C", StringComparison.Ordinal)) && !IsPlainName(name))
                            {
                                throw new SshException(1103, "SCP protocol error. Invalid file name: " + name);
                            }

                            if (this.responseLine.StartsWith("D", StringComparison.Ordinal))
                            {
                                // The name is pushed before the paths are built so they point into
                                // the new directory. Its mode replaces directoryMode, and uX is
                                // applied to the joined local path before the acknowledgement.
                                this.directoryStack.Add(name);
                                this.currentRemotePath = JoinPath(GetDirectoryName(remoteFile), this.directoryStack, '/');
                                this.currentLocalFile = JoinPath(this.localPath, this.directoryStack, fileSeparator);
                                this.directoryMode = mode;
                                this.V.M(this.I, 1, this.currentLocalFile, "", this.currentRemotePath, new string[] { mode });
                                FileInfoHelper directory = new FileInfoHelper(this.currentLocalFile);
                                directory.uX();
                                await this.rq(ackBytes);
                                this.fjm = 0;
                                resetState = true;
                            }
                            else
                            {
                                // Any other leading character ends the run with 1103, using the
                                // rest of the line as the text.
                                if (!this.responseLine.StartsWith("C", StringComparison.Ordinal))
                                {
                                    throw new SshException(1103, "SCP protocol error. " + ArrayHelper.WU(this.responseLine, 1));
                                }
                                this.currentRemotePath = JoinPath(GetDirectoryName(remoteFile), this.directoryStack, '/');
                                this.currentFileName = name;
                                // For a single expected file, localPath is the target unless uS
                                // holds for it. In that case, and always when several files are
                                // expected, the received name is appended: "dl" and "x.txt" with
                                // '/' give "dl/x.txt".
                                bool targetIsDirectory = false;
                                if (!multiple)
                                {
                                    this.currentLocalFile = this.localPath;
                                    targetIsDirectory = new FileInfoHelper(this.currentLocalFile).uS();
                                }
                                if (multiple | targetIsDirectory)
                                {
                                    this.currentLocalFile = JoinPath(this.localPath, this.directoryStack, fileSeparator) + this.currentFileName;
                                }
                                this.V.M(this.I, 1, this.currentLocalFile, this.currentFileName, this.currentRemotePath, new string[] { mode });
                                this.fileSize = size;
                                this.fileMode = mode;

                                // When V.U() holds, fjm stays 2, so a later call handles the same
                                // C line again.
                                if (!this.V.U())
                                {
                                    this.fjm = 3;
                                    state = 3;
                                }
                            }
                        }
                    }

                    if (state == 3)
                    {
                        state = -1;
                        // A caller-supplied sourceStream receives every downloaded file and is not
                        // opened here; a local file is opened only when it is null.
                        this.outputStream = this.sourceStream;
                        if (this.outputStream == null)
                        {
                            FileInfoHelper localFile = new FileInfoHelper(this.currentLocalFile);
                            // With overwrite off and q() true for the target, the file is refused.
                            // With several files expected, the error is reported, answered through
                            // SendErrorAsync and the loop resets; with a single file, the throw
                            // ends the run.
                            if (!this.overwrite && localFile.q())
                            {
                                string message = "Cannot download file: LocalFile exists and Overwrite is set to false.";
                                if (multiple)
                                {
                                    this.V.S(this.I, 1102, message);
                                }
                                else
                                {
                                    throw new SshException(1102, message);
                                }
                                await this.SendErrorAsync(message);
                                this.fjm = 0;
                                resetState = true;
                            }
                            else
                            {
                                IOException createError = null;
                                try
                                {
                                    // FileWriterStream gets !overwrite as its second argument. An
                                    // IOException is handled like the refusal above, with code
                                    // 306.
                                    this.outputStream = new FileWriterStream(this.currentLocalFile, !this.overwrite);
                                }
                                catch (IOException ioError)
                                {
                                    createError = ioError;
                                }
                                if (createError != null)
                                {
                                    string message = "Cannot create file: " + SshException.E(createError);
                                    if (multiple)
                                    {
                                        this.V.S(this.I, 306, message);
                                    }
                                    else
                                    {
                                        throw new SshException(306, message);
                                    }
                                    await this.SendErrorAsync(message);
                                    this.fjm = 0;
                                    resetState = true;
                                }
                                else
                                {
                                    // Marks the stream as opened here so that step 5 closes it
                                    // with Bz.
                                    this.ownsOutputStream = true;
                                }
                            }
                        }

                        // receivingData is set before the zero byte goes out, so any data the
                        // remote sends in reply is routed to the file by WriteChunkAsync.
                        if (!resetState)
                        {
                            this.receivingData = true;
                            await this.rq(ackBytes);
                            this.fjm = 4;
                            state = 4;
                        }
                    }

                    if (state == 4)
                    {
                        // Each pass awaits one J and checks Ml. WriteChunkAsync clears
                        // receivingData after fileSize bytes or after a write error; only then is
                        // the zero byte sent, K reported and step 5 entered. Until then fjm stays
                        // 4.
                        await ((IConnectionFlush)this.V).J();
                        if (!this.V.Ml())
                        {
                            throw new SshException(1001, "Encountered error while waiting for packet: server disconnected.");
                        }
                        if (!this.receivingData || this.fjn != null)
                        {
                            await this.rq(ackBytes);
                            this.V.K(this.I, 1, this.currentLocalFile, this.currentFileName, this.currentRemotePath);
                            this.fjm = 5;
                        }
                    }

                    // Clears the per-file fields and returns to reading lines. The times, both
                    // modes and the directory stack are kept.
                    if (resetState)
                    {
                        this.ownsOutputStream = false;
                        this.receivingData = false;
                        this.fileSize = -1;
                        this.bytesTransferred = 0;
                        this.currentLocalFile = "";
                        this.currentFileName = "";
                        this.currentRemotePath = "";
                        this.responseLine = "";
                        this.fjm = 1;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception becomes the stored fjn, wrapped when it is not an
                    // SshException, and is reported through V.S. It then forces step 5 so the
                    // current file is closed; the next pass sees fjn and leaves the loop.
                    if (ex is SshException)
                    {
                        this.fjn = (SshException)ex;
                    }
                    else
                    {
                        this.fjn = new SshException(ex);
                    }
                    this.V.S(this.I, this.fjn.d(), this.fjn.a());
                    this.fjm = 5;
                }

                // Step 5 awaits V on the stream and, only when the stream was opened here, calls
                // Bz; IOExceptions from both are ignored. UpdateFileTimes runs before the reset
                // clears currentLocalFile.
                if (this.fjm == 5)
                {
                    if (this.outputStream != null)
                    {
                        try
                        {
                            await this.outputStream.V();
                        }
                        catch (IOException)
                        {
                        }
                        if (this.ownsOutputStream)
                        {
                            try
                            {
                                this.outputStream.Bz();
                            }
                            catch (IOException)
                            {
                            }
                        }
                        this.outputStream = null;
                    }
                    this.UpdateFileTimes(this.currentLocalFile, false);
                    this.fjm = 0;
                }

                // With h set the loop stops after one pass, and fjm keeps the position for the
                // next call.
                if (this.h)
                {
                    break;
                }
            }

            // Captured before cleanup: flag2 chooses between reporting through V.I and throwing,
            // and kx is the first stored error.
            bool flag2 = this.h;
            SshException kx = this.fjn;
            if (this.Lq())
            {
                // An error line that came in with the channel close is still in the buffer.
                try
                {
                    this.CheckResponse();
                }
                catch (SshException readError)
                {
                    this.V.S(this.I, readError.d(), readError.a());
                    // An error found here becomes kx only when there is no earlier error and it is
                    // not a skippable 1104.
                    if (!(this.continueOnError & multiple && readError.d() == 1104) && kx == null) kx = readError;
                }
                // sourceStream gets Bz here only when V.MG() holds.
                if (this.sourceStream != null && this.V != null && this.V.MG())
                {
                    try
                    {
                        this.sourceStream.Bz();
                    }
                    catch (IOException)
                    {
                    }
                }

                // Setting O back to 0 lets the next call start a new run. With h set, V.I gets
                // code 0 and empty text when no error was stored.
                this.O = 0;
                if (flag2)
                {
                    int id;
                    if (kx != null)
                    {
                        id = kx.d();
                    }
                    else
                    {
                        id = 0;
                    }
                    string desc;
                    if (kx != null)
                    {
                        desc = kx.a();
                    }
                    else
                    {
                        desc = "";
                    }
                    this.V.I(this.I, id, desc, this.localPath, this.sourceFileName, this.sourceDirectory);
                }

                this.U();
            }

            // Without h, the stored error is thrown to the caller instead.
            if (!flag2 && kx != null)
            {
                throw kx;
            }

            return this.I;
        }

        /// <summary>
        /// Uploads by answering the remote "scp -t". The first call queues items; each pass then
        /// moves the head item through fjm steps 0 (load its size), 1 (send its D, E or T and C
        /// line), 4 (send data in 1024-byte chunks) and 5 (close and dequeue). A stored fjn and h
        /// decide, as on the receive side, whether errors are thrown or reported.
        /// </summary>
        public async Task<string> SendFilesAsync()
        {
            if (this.pendingItems == null)
            {
                string filter = EnsureTrailingSeparator(this.sourceDirectory, '/') + this.sourceFileName;
                bool flag = false;
                this.O = 2;
                this.fjn = null;

                if (this.h)
                {
                    this.I = this.V.lp();
                }

                this.pendingItems = new ByteQueue();
                // With inputStream set, only one item is queued. Its size comes from lR and stays
                // unset if that throws IOException; its times come from UpdateFileTimes with an
                // empty path. The remote name and directory are split from the combined path, and
                // closing follows V.MG().
                if (this.inputStream != null)
                {
                    TransferItem news = new TransferItem();
                    news.N = this.inputStream;
                    try
                    {
                        news.t = this.inputStream.lR();
                    }
                    catch (IOException)
                    {
                    }
                    this.UpdateFileTimes("", true);
                    news.C = "";
                    news.p = GetFileName(filter);
                    news.A = GetDirectoryName(filter);
                    news.d = this.V.MG();
                    this.pendingItems.Add(news);
                }
                else
                {
                    string text = "";
                    string filter2 = "*";
                    if (HasWildcards(this.localPath))
                    {
                        flag = true;
                        text = GetDirectoryName(this.localPath);
                        filter2 = GetFileName(this.localPath);
                    }
                    else
                    {
                        FileInfoHelper kFile = new FileInfoHelper(this.localPath);
                        if (kFile.uS())
                        {
                            flag = true;
                            text = this.localPath;
                        }
                        kFile = null;
                    }
                    if (flag)
                    {
                        filter = GetDirectoryName(filter);
                        this.AddDirectory(filter2, text, filter);
                    }
                    else
                    {
                        this.AddFile(this.localPath, filter);
                    }

                    text = null;
                    filter2 = null;
                }
            }

            // The head item stays at index 0 until step 5 removes it.
            while (this.pendingItems.Count != 0 && !this.V.U())
            {
                TransferItem news = (TransferItem)this.pendingItems[0];
                try
                {
                    // After a failure, each remaining item goes through the catch and step 5 in
                    // turn. The queue drains, streams marked d are closed, and the error is
                    // reported once per item.
                    if (this.fjn != null)
                    {
                        throw this.fjn;
                    }

                    int state = this.fjm;
                    // Step 0 only loads the size; because of the else-if, step 1 runs on the next
                    // pass.
                    if (state == 0)
                    {
                        this.fileSize = news.t;
                        this.bytesTransferred = 0;
                        this.fjm = 1;
                    }
                    else if (state == 1)
                    {
                        // Items with a non-empty U are directory markers. s true sends "D<mode> 0
                        // <name>", reading array[0] as it stands after M returns; s false sends
                        // "E". Neither waits for a reply before step 5.
                        if (news.U.Length > 0)
                        {
                            string text2 = "";
                            if (news.s)
                            {
                                string[] array = new string[]
                                {
                                    this.directoryMode
                                };
                                this.V.M(this.I, 0, news.C, "", news.p, array);
                                text2 = "D" + array[0] + " 0 " + news.U + ProtocolConstants.j;
                                await this.rq(ArrayHelper.jb(text2));
                            }
                            else
                            {
                                text2 = "E" + ProtocolConstants.j;
                                await this.rq(ArrayHelper.jb(text2));
                                this.V.K(this.I, 0, news.C, "", news.p);
                            }
                            this.fjm = 5;
                        }
                        else
                        {
                            // Times are refreshed from the local file first. With preserveTime on,
                            // a T line such as "T100 0 100 0" goes out; UpdateFileTimes makes both
                            // values equal. The T and C lines each need a reply for which jQ
                            // holds, or the item fails with 1103.
                            this.UpdateFileTimes(news.C, true);
                            string[] array2 = new string[]
                            {
                                this.fileMode
                            };
                            this.V.M(this.I, 0, news.C, news.p, news.A, array2);
                            if (this.preserveTime)
                            {
                                string text3 = string.Concat(new string[]
                                {
                                    "T",
                                    this.modifiedTime.ToString(),
                                    " 0 ",
                                    this.accessTime.ToString(),
                                    " 0\n"
                                });
                                await this.rq(ArrayHelper.jb(text3));
                                string text5 = await this.ReadResponseAsync(false);
                                if (!ArrayHelper.jQ(text5))
                                {
                                    throw new SshException(1103, "SCP protocol error. " + text5 + ".");
                                }
                            }
                            // The C line carries the mode as left in array2 after M, then the size
                            // and the remote name, for example "C0600 1500 a.txt".
                            string text6 = string.Concat(new string[]
                            {
                                "C",
                                array2[0],
                                " ",
                                news.t.ToString(),
                                " ",
                                news.p,
                                ProtocolConstants.j
                            });
                            await this.rq(ArrayHelper.jb(text6));
                            string text8 = await this.ReadResponseAsync(false);
                            if (!ArrayHelper.jQ(text8))
                            {
                                throw new SshException(1103, "SCP protocol error. " + text8 + ".");
                            }
                            for (int i = 0; i < this.windowSize / 20; i++)
                            {
                                await ((IConnectionFlush)this.V).J();
                            }
                            ((IConnectionFlush)this.V).i(0);
                            this.bytesTransferred = 0L;
                            this.fjm = 4;
                            state = 4;
                        }
                    }

                    if (state == 4)
                    {
                        // CheckResponse runs before every chunk, so a status 1 or 2 line already
                        // in receiveBuffer ends this item with 1104 or 1103.
                        if (!this.V.Ml())
                        {
                            throw new SshException(1001, "Encountered error while waiting for packet: server disconnected.");
                        }
                        try
                        {
                            this.CheckResponse();
                        }
                        catch (SshException responseError)
                        {
                            throw new SshException(responseError.d(), responseError.a());
                        }
                        if (!this.V.U())
                        {
                            byte[] source = new byte[1024];
                            // Read failures are raised and end this item through the handler
                            // below.
                            int num = await news.N.W(source, 0, source.Length);
                            if (num >= 0)
                            {
                                await this.g(source, 0, num);
                                ((IConnectionFlush)this.V).i(0);
                                this.bytesTransferred = this.bytesTransferred + num;
                                // FinishAsync is called each time the running total hits a
                                // multiple of 262144 bytes (256 KiB) while more than one chunk
                                // remains. For example, this happens at 262144 and 524288, but not
                                // at 300000.
                                if (this.bytesTransferred % 262144L == 0L && this.fileSize - this.bytesTransferred > source.Length)
                                {
                                    await this.FinishAsync();
                                }
                                byte[] data = ArrayHelper.L(source, 0, num);
                                int num2;
                                if (this.fileSize != 0L)
                                {
                                    // Truncated percent: 1024 of 4096 gives 25. A zero-size item
                                    // reports -1.
                                    num2 = (int)((double)this.bytesTransferred / (double)this.fileSize * 100.0);
                                }
                                else
                                {
                                    num2 = -1;
                                }
                                this.V.i(this.I, 0, news.C, news.p, news.A, this.bytesTransferred, num2, data);
                                // Once the count reaches the queued size, K is reported, a zero
                                // byte marks the end of data, and one reply is read before step 5.
                                // An empty file finishes on its first read, when num is 0.
                                if (this.bytesTransferred >= this.fileSize)
                                {
                                    this.V.K(this.I, 0, news.C, news.p, news.A);
                                    await this.rq(ackBytes);
                                    await this.ReadResponseAsync(false);
                                    this.fjm = 5;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (ex is SshException)
                    {
                        this.fjn = (SshException)ex;
                    }
                    else
                    {
                        this.fjn = new SshException(ex);
                    }
                    this.V.S(this.I, this.fjn.d(), this.fjn.a());
                    this.fjm = 5;
                }

                if (this.fjm == 5)
                {
                    // Only streams marked d are closed: AddFile always sets d, and inputStream has
                    // it only when V.MG() held.
                    if (news.d)
                    {
                        try
                        {
                            news.N.Bz();
                        }
                        catch (IOException)
                        {
                        }
                    }

                    // The item leaves the queue only after cleanup.
                    this.pendingItems.RemoveAt(0);
                    this.fjm = 0;
                }

                if (this.h)
                {
                    break;
                }
            }

            // After the last item, or with nothing queued (a wildcard that matches no file), the
            // remote side is signalled and drained until it reports done.
            if (this.pendingItems.Count == 0 && !this.Lq())
            {
                await this.Lh();
                while (!this.Lq())
                {
                    await ((IConnectionFlush)this.V).J();
                }
            }

            // Same ending as the receive side, reporting through V.B. pendingItems is set to null
            // so the next call queues afresh.
            bool flag2 = this.h;
            SshException kx = this.fjn;
            if (this.Lq())
            {
                this.O = 0;
                this.pendingItems = null;

                if (flag2)
                {
                    int id;
                    if (kx != null)
                    {
                        id = kx.d();
                    }
                    else
                    {
                        id = 0;
                    }

                    string desc;
                    if (kx != null)
                    {
                        desc = kx.a();
                    }
                    else
                    {
                        desc = "";
                    }

                    this.V.B(this.I, id, desc, this.localPath, this.sourceFileName, this.sourceDirectory);
                }
                this.U();
            }
            if (!flag2 && kx != null)
            {
                throw kx;
            }

            string text9 = this.I;
            return text9;
        }

        /// <summary>
        /// Queues the contents of one local directory. Matching files go through AddFile. With
        /// recursive on, each subdirectory becomes an opening marker, then its contents by
        /// recursion, then a closing marker, which SendFilesAsync turns into D and E lines. A tree
        /// src/a/x.txt queues [a open, x.txt, a close]. Directories are not matched against filter
        /// and are skipped when recursion is off.
        /// </summary>
        private void AddDirectory(string filter, string localDirectory, string remoteDirectory)
        {
            // An empty directory part, as from a bare "*.log", means ".".
            if (localDirectory.Equals(""))
            {
                localDirectory = ".";
            }
            FileInfoHelper directory = null;
            string[] names;
            try
            {
                // If V() fails, 303 is reported and the directory is skipped; a null list from uG
                // also skips it.
                directory = new FileInfoHelper(localDirectory).V();
            }
            catch (IOException ex)
            {
                string message = "Cannot open LocalFile: " + SshException.E(ex);
                this.V.S(this.I, 303, message);
            }
            if (directory == null)
            {
                return;
            }
            names = directory.uG();
            if (names == null)
            {
                return;
            }
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                string localFile = EnsureTrailingSeparator(localDirectory, fileSeparator) + name;
                string remoteFile = EnsureTrailingSeparator(remoteDirectory, '/') + name;
                try
                {
                    FileInfoHelper file = new FileInfoHelper(localFile);
                    if (file.uS())
                    {
                        if (this.recursive)
                        {
                            TransferItem item = new TransferItem();
                            item.C = localFile;
                            item.p = remoteFile;
                            item.U = name;
                            item.s = true;
                            this.pendingItems.Add(item);
                            this.AddDirectory(filter, localFile, remoteFile);
                            item = new TransferItem();
                            item.C = localFile;
                            item.p = remoteFile;
                            item.U = name;
                            item.s = false;
                            this.pendingItems.Add(item);
                        }
                    }
                    else if (WildcardMatcher.y(name, filter, !('/' == fileSeparator)))
                    {
                        this.AddFile(localFile, remoteFile);
                    }
                }
                catch (SshException ex)
                {
                    // A 1001 error propagates and ends the whole listing; any other SshException
                    // is reported and the next entry is tried.
                    if (ex.d() == 1001)
                    {
                        throw ex;
                    }
                    this.V.S(this.I, ex.d(), ex.a());
                }
            }
        }

        /// <summary>
        /// Opens the file now and queues it with its size from H(), its remote name and directory
        /// split from remotePath, and d set so step 5 closes the stream. A false q() reports 305
        /// and an open failure reports 303. In both cases nothing is queued and the listing goes
        /// on.
        /// </summary>
        private void AddFile(string localFile, string remotePath)
        {
            FileInfoHelper file = new FileInfoHelper(localFile);
            if (!file.q())
            {
                this.V.S(this.I, 305, "Could not open file \"" + localFile + "\".");
            }
            else
            {
                IDataStream stream = null;
                try
                {
                    stream = new FileReaderStream(localFile);
                }
                catch (IOException ex)
                {
                    string message = "Cannot open LocalFile: " + SshException.E(ex);
                    this.V.S(this.I, 303, message);
                    return;
                }
                TransferItem item = new TransferItem();
                item.N = stream;
                item.C = localFile;
                item.p = GetFileName(remotePath);
                item.A = GetDirectoryName(remotePath);
                item.t = file.H();
                item.d = true;
                this.pendingItems.Add(item);
            }
        }

        /// <summary>
        /// Builds a reply from 1 (through d), the text and ProtocolConstants.c. A leading 1 is the
        /// status ReadResponseAsync turns into 1104, the non-fatal error kind.
        /// </summary>
        private async Task SendErrorAsync(string commandText)
        {
            ByteWriter writer = new ByteWriter();
            writer.d(1);
            writer.P(commandText);
            writer.E(ProtocolConstants.c);
            await this.rq(writer.c());
        }

        /// <summary>
        /// Waits for one reply in receiveBuffer, with one J pass each time. A leading 0 is consumed
        /// and gives "". A complete line starting with 1 or 2 is consumed and thrown as 1104 or
        /// 1103. Any other complete line is consumed and returned. Incomplete data stays for the
        /// next pass. singleLine makes one pass only; otherwise the loop ends when Lq holds, or
        /// fails with 1001 when Ml is false.
        /// </summary>
        private async Task<string> ReadResponseAsync(bool singleLine)
        {
            string line = "";
            while (!this.Lq() || singleLine)
            {
                await ((IConnectionFlush)this.V).J();

                if (this.receiveBuffer.J() > 0)
                {
                    int num;
                    if (this.receiveBuffer.T(0) == 0)
                    {
                        this.receiveBuffer.r(0, 1);
                        break;
                    }
                    if (this.receiveBuffer.T(0) == 1 || this.receiveBuffer.T(0) == 2)
                    {
                        num = this.receiveBuffer.r(ProtocolConstants.c);
                        if (num > 0)
                        {
                            string desc = ArrayHelper.jI(this.receiveBuffer.U(1, num));
                            int id = (this.receiveBuffer.T(0) == 1) ? 1104 : 1103;
                            // The line and its terminator are removed before the throw so the same
                            // error is not read twice.
                            this.receiveBuffer.r(0, num + 1);
                            throw new SshException(id, desc);
                        }
                    }
                    else
                    {
                        num = this.receiveBuffer.r(ProtocolConstants.c);
                        if (num > 0)
                        {
                            line = ArrayHelper.jI(this.receiveBuffer.U(0, num));
                            this.receiveBuffer.r(0, num + 1);
                            break;
                        }
                    }
                }
                if (singleLine)
                {
                    return line;
                }
                if (this.V != null && !this.V.Ml())
                {
                    throw new SshException(1001, "Encountered error while waiting for packet: server disconnected.");
                }
            }

            return line;
        }

        /// <summary>
        /// Like ReadResponseAsync but without waiting: it consumes a leading 0, throws 1104 or 1103
        /// for a complete status line, drops any other complete line, and leaves incomplete data
        /// alone.
        /// </summary>
        private void CheckResponse()
        {
            if (this.receiveBuffer.J() > 0)
            {
                int num = -1;
                if (this.receiveBuffer.T(0) == 0)
                {
                    this.receiveBuffer.r(0, 1);
                }
                else if (this.receiveBuffer.T(0) == 1 || this.receiveBuffer.T(0) == 2)
                {
                    num = this.receiveBuffer.r(ProtocolConstants.c);
                    if (num > 0)
                    {
                        string desc = ArrayHelper.jI(this.receiveBuffer.U(1, num));
                        int id = (this.receiveBuffer.T(0) == 1) ? 1104 : 1103;
                        this.receiveBuffer.r(0, num + 1);
                        throw new SshException(id, desc);
                    }
                }
                else
                {
                    num = this.receiveBuffer.r(ProtocolConstants.c);
                    if (num > 0)
                    {
                        this.receiveBuffer.r(0, num + 1);
                    }
                }
            }
        }

        /// <summary>
        /// With read true, times are loaded for an upload. Both are zeroed and, with preserveTime
        /// on, set from o() of the file when q() holds for it, or else from
        /// FileTimeConverter().k(); either value is divided by 1000 and accessTime copies it. With
        /// read false, modifiedTime times 1000 goes to x. accessTime is not applied, and a failure
        /// is only reported as 1105.
        /// </summary>
        private void UpdateFileTimes(string text, bool read)
        {
            if (read)
            {
                this.modifiedTime = (this.accessTime = 0);
                if (this.preserveTime)
                {
                    if (new FileInfoHelper(text).q())
                    {
                        FileInfoHelper kFile = new FileInfoHelper(text);
                        this.modifiedTime = (int)(kFile.o() / 1000L);
                        this.accessTime = this.modifiedTime;
                    }
                    else
                    {
                        this.modifiedTime = (int)(new FileTimeConverter().k() / 1000L);
                        this.accessTime = this.modifiedTime;
                    }
                }
            }
            else
            {
                try
                {
                    if (this.preserveTime)
                    {
                        long num = this.modifiedTime * 1000L;
                        new FileInfoHelper(text).x(num);
                    }
                }
                catch (Exception)
                {
                    this.V.S(this.I, 1105, "Failed to set the file time.(file:" + text + ")");
                }
            }
        }

        /// <summary>
        /// Every incoming chunk lands here. Outside a download's data phase the bytes join
        /// receiveBuffer. During it, only the bytes still owed are taken: with fileSize 1500 and
        /// 1024 done, a 1024-byte chunk gives 476, which are written, counted and reported.
        /// Reaching fileSize clears receivingData.
        /// </summary>
        public override async Task WriteChunkAsync(SftpPacket os)
        {
            byte[] buf = os.pH();
            if (this.O != 1 || !this.receivingData)
            {
                if (buf.Length != 0)
                {
                    this.receiveBuffer.E(buf);
                }
                return;
            }
            try
            {
                int num = (int)Math.Min(this.fileSize - this.bytesTransferred, (long)buf.Length);
                this.bytesTransferred += num;
                if (this.outputStream != null)
                {
                    await this.outputStream.c(buf, 0, num);
                }
                buf = ArrayHelper.L(buf, 0, num);
                int num2;
                if (this.fileSize != 0L)
                {
                    num2 = (int)((double)this.bytesTransferred / (double)this.fileSize * 100.0);
                }
                else
                {
                    num2 = -1;
                }
                this.V.i(this.I, 1, this.currentLocalFile, this.currentFileName, this.currentRemotePath, this.bytesTransferred, num2, buf);
                if (this.bytesTransferred >= this.fileSize)
                {
                    this.receivingData = false;
                }
            }
            catch (IOException ex)
            {
                // A write failure stores 304 in fjn and ends the data phase, so step 4 finishes
                // the file and the next pass stops the loop.
                string desc = "Cannot write LocalFile: " + SshException.E(ex);
                this.V.S(this.I, 304, desc);
                this.fjn = new SshException(304, desc);
                this.receivingData = false;
            }
        }

        private string FormatTimestamp(int seconds)
        {
            // Scaling by 1000 undoes the division by 1000 in UpdateFileTimes.
            return new FileTimeConverter(seconds * 1000L).r("MM/dd/yyyy HH:mm:ss");
        }

        /// <summary>
        /// Appends each stack entry followed by c: "dl" with [a, b] and '/' gives "dl/a/b/", and
        /// "dl" with an empty stack gives "dl/".
        /// </summary>
        private static string JoinPath(string text1, ByteQueue parts, char c)
        {
            text1 = EnsureTrailingSeparator(text1, c);
            for (int i = 0; i < parts.Count; i++)
            {
                text1 = text1 + (string)parts[i] + c;
            }
            return text1;
        }

        /// <summary>
        /// Text that already ends in fileSeparator or '/' is left alone whatever c is: ("dir", '/')
        /// gives "dir/", and ("dir/", '\\') stays "dir/". When jQ holds, "" is returned.
        /// </summary>
        private static string EnsureTrailingSeparator(string text, char c)
        {
            if (ArrayHelper.jQ(text))
            {
                return "";
            }
            char c2 = text[text.Length - 1];
            if (c2 != fileSeparator && c2 != '/')
            {
                return text + c;
            }
            return text;
        }

        /// <summary>
        /// "my file" becomes "\"my file\"", and "a\\b" is quoted too. "x" and text already in
        /// quotes are returned unchanged.
        /// </summary>
        private static string QuoteIfNeeded(string text)
        {
            if (ArrayHelper.jQ(text))
            {
                return text;
            }
            if (text[0] == '"' && text[text.Length - 1] == '"')
            {
                return text;
            }
            if (text.IndexOf(' ') < 0 && text.IndexOf('\\') < 0)
            {
                return text;
            }
            return "\"" + text + "\"";
        }

        private static bool IsPlainName(string name)
        {
            // "a.txt" passes; "..", "a/b" and "a\\b" fail.
            if (string.IsNullOrEmpty(name) || name == "." || name == "..")
            {
                return false;
            }
            return name.IndexOf('/') < 0 && name.IndexOf('\\') < 0 && name.IndexOf(fileSeparator) < 0;
        }

        private static bool HasWildcards(string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // '<' counts alongside '?' and '*', so "*.log" and "a<b" both return true.
                if (c == '?' || c == '*' || c == '<')
                {
                    return true;
                }
            }
            return false;
        }

        private static int LastSeparatorIndex(string text)
        {
            // Whichever separator comes later wins: "a/b\\c" gives 3, and "abc" gives -1.
            int num = text.LastIndexOf('\\');
            int num2 = text.LastIndexOf('/');
            if (num > num2)
            {
                num2 = num;
            }
            return num2;
        }

        private static string GetDirectoryName(string text)
        {
            // Cases by the last separator index: 0 passes end 1 to ArrayHelper.a, -1 returns "". A
            // ':' just before the separator, at an index above 1 as in "C:\\x", passes index+1 so
            // the separator is kept; otherwise the end is the index itself.
            int num = LastSeparatorIndex(text);
            if (num == 0)
            {
                return ArrayHelper.a(text, 0, 1);
            }
            if (num == -1)
            {
                return "";
            }
            if (num > 1 && text[num - 1] == ':')
            {
                return ArrayHelper.a(text, 0, num + 1);
            }
            return ArrayHelper.a(text, 0, num);
        }

        private static string GetFileName(string text)
        {
            // With no separator the whole text is the name; otherwise the rest after the last
            // separator is returned.
            int num = LastSeparatorIndex(text);
            if (num == -1)
            {
                return text;
            }
            return ArrayHelper.WU(text, num + 1);
        }
    }
}
