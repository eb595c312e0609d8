/*
 * Holds the state of one file transfer: its name, local path, data buffer, position and counters,
 * plus the local stream it reads from or writes to. The local side is opened with OpenUploadSource
 * and SetUploadStream for uploads, or with SetLocalFile or SetDownloadStream for downloads. Each
 * of those setters clears the idle flag, and CloseAsync releases the streams and sets it again.
 * Failures while opening local files are raised as SshException with a numeric code.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace SshClient {
#region Constructors and Destructors
internal sealed class TransferRequest {
  internal TransferRequest(string fileName, byte[] initialData) {
    this.name = fileName;
    this.data = initialData;
  }
  
  /// <summary>
  /// Each request gets its own IntQueue, so its queued ids and flags are not shared with other
  /// transfers.
  /// </summary>
  public IntQueue Queue = new IntQueue();

  public long Reserved = 0;
  #endregion
  #region Properties
  public void SetData(byte[] value) {
    this.data = value;
  }

  public byte[] GetData() {
    return data;
  }

  public long GetOffset() {
    return this.offset;
  }

  public void SetOffset(long value) {
    this.offset = value;
  }

  public long GetProgress() {
    return this.progress;
  }

  public void SetProgress(long value) {
    this.progress = value;
  }

  public long GetTotal() {
    return this.total;
  }

  public void SetTotal(long value) {
    this.total = value;
  }

  /// <summary>
  /// This pair stores its value in chunkSize; the CreationTime pair uses length and the
  /// ModifiedTime pair uses startByte.
  /// </summary>
  public long GetAccessTime() {
    return this.chunkSize;
  }

  public void SetAccessTime(long value) {
    this.chunkSize = value;
  }

  public long GetCreationTime() {
    return this.length;
  }

  public void SetCreationTime(long value) {
    this.length = value;
  }

  public long GetModifiedTime() {
    return this.startByte;
  }

  public void SetModifiedTime(long value) {
    this.startByte = value;
  }

  public IDataStream GetFileStream() {
    return this.fileStream;
  }

  public IDataStream GetUploadStream() {
    return this.uploadStream;
  }

  public bool IsIdle() {
    return idle;
  }

  public FileTimeConverter GetListener() {
    return this.listener;
  }
  public void SetListener(FileTimeConverter value) {
    this.listener = value;
  }

  public long GetBytesReceived() {
    return this.bytesReceived;
  }

  /// <summary>
  /// Adds to the running total rather than replacing it, so a negative value lowers it.
  /// </summary>
  public void AddBytesReceived(long value) {
    bytesReceived += value;
  }

  public long GetPending() {
    return this.pending;
  }

  public void AddPending(long value) {
    pending += value;
  }

  public void SetName(string value) {
    this.name = value;
  }

  public string GetName() {
    return this.name;
  }

  public void SetPath(string value) {
    this.path = value;
  }
  public string GetPath() {
    return this.path;
  }
  #endregion
  #region Fields
  private byte[] data = null;
  private long offset = 0;
  private long progress = 0;
  private long total = 0;
  private long bytesReceived = 0;
  private long pending = 0;
  private long startByte = 0;
  private long chunkSize = 0;
  private long length = 0;
  private bool idle = true;
  private IDataStream fileStream = null;
  private IDataStream uploadStream = null;
  /// <summary>
  /// A single flag decides whether CloseAsync closes both the download and the upload stream;
  /// whichever Set call ran last determines it.
  /// </summary>
  private bool ownsStream = true;
  private FileTimeConverter listener = null;
  private string name = "";
  private string path = "";
  #endregion
  #region Methods

  /// <summary>
  /// Opens localFile for reading and, when startAt is positive, moves it forward through lB.
  /// fileSize must have at least one element, and element 0 receives info.H() before the stream is
  /// opened. An empty path throws code 1107 without touching the file system, and a missing file
  /// also throws 1107. IOExceptions from opening or seeking become code 303.
  /// </summary>
  public static IDataStream OpenUploadSource(string localFile, long[] fileSize, long startAt) {
    IDataStream stream = null;
    FileInfoHelper info;
    // Open source file
    if (localFile.Length == 0) {
      string message = "You must set LocalFile or UploadStream before attempting to upload.";
      throw new SshException(1107, message);
    } 

    info = new FileInfoHelper(localFile);
    if (!info.q()) {
      string missing = "Cannot upload file: LocalFile does not exist.";
      throw new SshException(1107, missing);
    }
    fileSize[0] = info.H();
    try {
      stream = new FileReaderStream(localFile);
    } catch (IOException exception2) {
      string openError = "Cannot open LocalFile: " + SshException.E(exception2);
      throw new SshException(303, openError);
    }

    if (startAt > 0) {
      try {
        stream.lB(startAt);
      } catch (IOException exception3) {
        string seekError = "Cannot seek into LocalFile: " + SshException.E(exception3);
        throw new SshException(303, seekError);
      }
    }

    return stream;
  }

  public void SetDownloadStream(IDataStream stream, bool closeStream) {
    idle = false;
    fileStream = stream;
    ownsStream = closeStream;
  }

  /// <summary>
  /// Resets progress to 0 so counting starts over for the new source; the download variant leaves
  /// progress unchanged.
  /// </summary>
  public void SetUploadStream(String localFile, IDataStream stream, bool closeStream) {
    path = localFile;
    idle = false;
    uploadStream = stream;
    ownsStream = closeStream;

    progress = 0;
  }

  /// <summary>
  /// Checks use the offset already set. With overwrite false, an existing file is rejected only
  /// when offset is 0, and any offset above 0 requires the file to exist. The second
  /// FileWriterStream argument is true unless overwrite is true and offset is 0; for example,
  /// overwrite true with offset 100 passes true. An empty localFile skips every check and opens no
  /// stream, yet still clears idle.
  /// </summary>
  public void SetLocalFile(string localFile, bool overwrite) {
    if (localFile.Length > 0) {
      FileInfoHelper file = new FileInfoHelper(localFile);
      if ((overwrite == false) && (file.q()) && (offset == 0)) {
        string existsError = "Cannot download file: LocalFile exists and Overwrite is set to false.";
        throw new SshException(1108, existsError);
      }
      if ((offset > 0) && (!file.q())) {
        string missingError = "Cannot download file: LocalFile does not exist and StartByte > 0";
        throw new SshException(1107, missingError);
      }
      try {
        fileStream = new FileWriterStream(localFile, (overwrite == false) || (offset > 0));
      } catch (IOException exception2) {
        string createError = "Cannot create file: " + SshException.E(exception2);
        throw new SshException(306, createError);
      }
    }

    path = localFile;
    ownsStream = true;

    idle = false;

  }


  // cleanup - cleanup our file and stream
  public async Task CloseAsync() {    

    // V is awaited before the stream is closed, and an IOException from either step is ignored so
    // cleanup still reaches the end. The upload stream gets no V call.
    if (fileStream != null) {
      try {
        await fileStream.V();
      } catch (IOException) { }
      if (ownsStream){
        try {
          fileStream.Bz();
        } catch (IOException) { }
      }
      fileStream = null;
    } 
    if (uploadStream != null) {
      if (ownsStream){
        try {
          uploadStream.Bz();
        } catch (IOException) { }
      }
      uploadStream = null;
    }

    // Clearing both fields and setting idle lets the same request be given a new stream later.
    idle = true;
  }
  #endregion
}
}
