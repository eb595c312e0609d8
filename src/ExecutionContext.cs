/*
 * Coordinates one SSH connection's four template channels, one each for shell (0), exec (1), SCP
 * (2) and SFTP (3), and sends each caller request to the template that channelType selects.
 * Setters and getters forward to that template, and XO maps configuration names onto the same
 * settings or onto the public actions. Every action funnels into RunOperation, which under the ikg
 * lock may open the SFTP channel, runs a numbered case, and records asynchronous work in
 * pendingOperations under an id from pX. The channels report back through the callback methods at
 * the end, which remove the pending entry and raise the owner's events, while Xv pumps data and
 * lets asynchronous channels finish. CloseAsync and Disconnect cancel pending work and pump until
 * it is gone before the base teardown runs.
 */
using System;
using System.Collections;
using System.Globalization;
using nsoftware.RaldaRix;
using SshClient;
namespace SshClient {
	internal sealed class ExecutionContext: IAuthSettings, ISftpSession {
		private bool scpClosed = false;
		/// <summary>
		/// Selects the template the public methods act on: 0 shell, 1 exec, 2 SCP, 3 SFTP, as
		/// GetChannelTypeName names them. W stores any value unchecked; methods guarded by
		/// RequireChannelType then throw 1039 for a kind they do not serve, and most unguarded
		/// setters ignore such a kind.
		/// </summary>
		private int channelType = 0;
		 /// <summary>
		 /// Running asynchronous operations keyed by id, each a SettingEntry holding the id and the
		 /// channel doing the work. RunOperation adds entries; the completion callbacks d, s, v, O,
		 /// Mf, MA, MB, Ml, Me, K and MQ remove them, and EndPendingOperations waits for the table
		 /// to empty.
		 /// </summary>
		 private Hashtable pendingOperations = new Hashtable();
		/// <summary>
		/// Counts the ids handed out by pX; nothing in this class resets it, so ids from one
		/// context differ by their suffix.
		/// </summary>
		private int operationCounter = 0;
		/// <summary>
		/// Templates created in the constructor. Synchronous operations run on them directly;
		/// asynchronous shell, exec and SCP operations run on a fresh channel from OpenChannel that
		/// first copies a template's settings with CopyFrom, while SFTP work of both kinds stays on
		/// the SFTP template.
		/// </summary>
		private ShellChannel shellChannel = null;
		private ExecChannel execChannel = null;
		private ScpTransferSession scpChannel = null;
		private SftpSession2 sftpChannel = null;
		/// <summary>
		/// Result of the last FileExistsAsync, written by operation 16 inside RunOperation and read
		/// back by sg once RunOperation returns.
		/// </summary>
		private bool checkResult = false;
		/// <summary>
		/// Attributes from operation 17 or from k(RemoteFileInfo). Operations 18 and 19 send this
		/// object, so sE and sd refuse to run while it is null.
		/// </summary>
		private RemoteFileInfo fileAttributes = null;
		/// <summary>
		/// Listing entries kept by IX. RunOperation clears it when a listing starts (24, 25) and
		/// when the remote path changes (9), so earlier entries do not mix with a new listing's.
		/// </summary>
		private ByteQueue directoryEntries = new ByteQueue();
		/// <summary>
		/// Names IX drops from listings, filled from the comma-separated IgnoreEntries setting; the
		/// empty array drops nothing.
		/// </summary>
		private string[] ignoredEntries = new string[0];
		/// <summary>
		/// Receives all events; each Fire call is guarded by a null check, so a component that is
		/// not an IRaldaRixCore gets no events while operations still run.
		/// </summary>
		private IRaldaRixCore owner = null;
		// Operations run under this lock, so the channel state, lazy connect and pending table change together.
		private readonly object ikg = new object();
/// <summary>
/// The component becomes owner only if it implements IRaldaRixCore. The four templates are then
/// opened in kind order 0 to 3; since OpenChannel registers each in the channel table, every later
/// call skips the numbers already taken.
/// </summary>
public ExecutionContext(object component, object settings): base(component, settings) {
	if (component is IRaldaRixCore) {
	owner = (IRaldaRixCore)component;
	}
	shellChannel = (ShellChannel)OpenChannel(0);
	execChannel = (ExecChannel)OpenChannel(1);
	scpChannel = (ScpTransferSession)OpenChannel(2);
	sftpChannel = (SftpSession2)OpenChannel(3);
	}
/// <summary>
/// Only the kind is stored; no channel opens or closes, and settings given to another template stay
/// on it for when that kind is selected again.
/// </summary>
public void W(int type) {
	channelType = type;
}
/// <summary>
/// The SCP mode is stored whatever channelType is, unlike the overwrite and path setters below.
/// </summary>
public void c(string mode) {
	scpChannel.SetFileMode(mode);
}
/// <summary>
/// The SFTP start offset is likewise stored whatever channelType is.
/// </summary>
public void n(long offset) {
	sftpChannel.SetStartByte(offset);
}
public bool U() {
	return scpClosed;
}
public int g() {
	return channelType;
}
/// <summary>
/// Joins this object's hash code and the incremented counter with a dot, e.g. hash code 5 with the
/// counter at 2 before the call gives "5.3".
/// </summary>
public string pX() {
	operationCounter++;
	return GetHashCode().ToString() + "." + operationCounter.ToString();
}
public long c() {
	return sftpChannel.GetStartByte();
}
public string x() {
	return scpChannel.GetFileMode();
}
public string a() {
	return shellChannel.GetCommand();
}
/// <summary>
/// Runs the command synchronously through cx; the kind check and the handling of empty commands
/// happen there.
/// </summary>
public void d(string command) {
	cx(command);
}
/// <summary>
/// Same as d, one call further removed.
/// </summary>
public void L(string command) {
	d(command);
}
/// <summary>
/// Overwrite exists only for SCP and SFTP; with shell or exec selected the call changes nothing.
/// </summary>
public void x(bool overwrite) {
	if (channelType == 2) {
		scpChannel.SetOverwrite(overwrite);
	}
	if (channelType == 3) {
		sftpChannel.SetOverwrite(overwrite);
	}
}
/// <summary>
/// SCP takes the path through SetLocalPath, SFTP through SetLocalFile; shell and exec ignore it.
/// </summary>
public void y(string localPath) {
	if (channelType == 2) {
		scpChannel.SetLocalPath(localPath);
	}
	if (channelType == 3) {
		sftpChannel.SetLocalFile(localPath);
	}
}
public void g(string remotePath) {
	S(remotePath);
}
/// <summary>
/// For SCP only the source directory is stored. For SFTP operation 9 runs at once on the server,
/// and it is the one operation for which RunOperation skips its uf(true) call.
/// </summary>
public void S(string remotePath) {
	if (channelType == 2) {
		scpChannel.SetSourceDirectory(remotePath);
	}
	if (channelType == 3) {
		RunOperation(9, remotePath);
	}
}
public string E() {
	return k();
}
/// <summary>
/// The name goes to the SCP source name or the SFTP remote file; other kinds drop it.
/// </summary>
public void V(string fileName) {
	if (channelType == 2) {
		scpChannel.SetSourceFileName(fileName);
	}
	if (channelType == 3) {
		sftpChannel.SetRemoteFile(fileName);
	}
}
/// <summary>
/// Gives false for shell and exec, which keep no overwrite setting.
/// </summary>
public bool d() {
	if (channelType == 2) {
		return scpChannel.IsOverwrite();
	}
	else if (channelType == 3) {
		return sftpChannel.IsOverwrite();
	}
	return false;
}
/// <summary>
/// Shell and exec give the empty string, as they do in k and sh below.
/// </summary>
public string y() {
	if (channelType == 2) {
		return scpChannel.GetLocalPath();
	}
	else if (channelType == 3) {
		return sftpChannel.GetLocalFile();
	}
	return "";
}
/// <summary>
/// For SFTP, when uY() is true and the channel is not open yet, it is opened first and the remote
/// path is then read from it; when uY() is false the stored path is returned without any traffic.
/// </summary>
public string k() {
	if (channelType == 2) {
		return scpChannel.GetSourceDirectory();
	}
	else if (channelType == 3) {
		if(uY() && !sftpChannel.IsOpen()) Run(sftpChannel.ExecuteAsync(this));
		return sftpChannel.GetRemotePath();
	}
	return "";
}
public string sh() {
	if (channelType == 2) {
		return scpChannel.GetSourceFileName();
	}
	else if (channelType == 3) {
		return sftpChannel.GetRemoteFile();
	}
	return "";
}
/// <summary>
/// With shell selected the shell template is opened first if needed, so the bytes reach a live
/// shell. Every other kind, SCP and SFTP included, writes to the exec template, which is not opened
/// here.
/// </summary>
public void P(byte[] data) {
	if (channelType == 0 && !shellChannel.IsOpen()) {
		Run(shellChannel.ExecuteAsync(this));
	}
	Tw selected;
	if (channelType != 0) selected = execChannel; else selected = shellChannel;
	Tw channel = selected;
	// An open channel receives the bytes directly. Otherwise SetStdin holds them for the channel to use
	// once it is opened.
	if (channel.IsOpen()) {
		
		Run(channel.g(data, 0, data.Length));
	}
	else {
		channel.SetStdin(data);
	}
}
public void T(byte[] data) {
	P(data);
}
/// <summary>
/// The text is turned into bytes by StringEncoder.o with the value of IEngineBase.H(), then sent
/// through P like raw data.
/// </summary>
public void q(string text) {
	P(StringEncoder.o(text, ((IEngineBase)this).H()));
}
/// <summary>
/// Returns the live table, not a copy, so the caller sees entries come and go as operations start
/// and complete.
/// </summary>
public Hashtable ss() {
	return pendingOperations;
}
/// <summary>
/// Sets the attributes that sE and sd send; st later replaces them with what the server reports.
/// </summary>
public void k(RemoteFileInfo attributes) {
	fileAttributes = attributes;
}
/// <summary>
/// Requires SFTP; operation 17 stores the server's answer in fileAttributes, overwriting any value
/// set through k(RemoteFileInfo).
/// </summary>
public void st() {
	RequireChannelType(3);
	RunOperation(17, null);
}
/// <summary>
/// Queries first, so the result is the server's current answer rather than the last value set.
/// </summary>
public RemoteFileInfo sU() {
	st();
	return fileAttributes;
}
/// <summary>
/// With uY() false it returns false without running anything; otherwise operation 16 fills
/// checkResult, which is read after RunOperation has released its lock.
/// </summary>
public bool sg() {
	RequireChannelType(3);
	if (!uY()) return false;
	RunOperation(16, null);
	return checkResult;
}
public bool sN() {
	return sg();
}
public ByteQueue sl() {
	return directoryEntries;
}
/// <summary>
/// Base state is reset first, then each template in turn; the template objects remain the same
/// instances.
/// </summary>
public override void Xz() {
	base.Xz();
	shellChannel.Reset();
	execChannel.Reset();
	scpChannel.Reset();
	sftpChannel.Reset();
}
/// <summary>
/// Wraps the string in a jSN and hands it to the private overload.
/// </summary>
public override string XO(string configurationString) {
	return XO(new jSN(configurationString));
}
/// <summary>
/// Each branch tests the name with setting.E. When setting.c() is true the branch returns the
/// current value; otherwise it stores a value from setting.m(), b(), x(), J() or k() and falls to
/// the empty return at the end. Branches that test setting.c() in their own condition serve only
/// one of the two cases; the other case, like any unknown name, ends at HandleRequestAsync.
/// </summary>
private string XO(jSN setting) {
	// Prompt and response bytes pass through ArrayHelper.jC when read and jw when written, as in
	// the extra user and password branches below; all of these go to the shell template only.
	if (setting.E("ShellPrompt")) {
		if (setting.c()) {
			return ArrayHelper.jC(shellChannel.GetFallbackPrompt());
		}
		shellChannel.SetFallbackPrompt(ArrayHelper.jw(setting.m()));
	}
	else if (setting.E("ShellPromptExpression")) {
		if (setting.c()) {
			return shellChannel.GetFallbackPattern();
		}
		shellChannel.SetFallbackPattern(setting.m());
	}
	else if (setting.E("UseTerminal")) {
		if (setting.c()) {
			return shellChannel.GetPtyRequested().ToString();
		}
		shellChannel.SetPtyRequested(setting.b());
	}
	else if (setting.E("TerminalType")) {
		if (setting.c()) {
			return shellChannel.GetTerminalType();
		}
		shellChannel.SetTerminalType(setting.J());
	}
	else if (setting.E("ExtraUserPrompt")) {
		if (setting.c()) {
			return ArrayHelper.jC(shellChannel.GetFirstPrompt());
		}
		shellChannel.SetFirstPrompt(ArrayHelper.jw(setting.m()));
	}
	else if (setting.E("ExtraUser")) {
		if (setting.c()) {
			return ArrayHelper.jC(shellChannel.GetFirstResponse());
		}
		shellChannel.SetFirstResponse(ArrayHelper.jw(setting.m()));
	}
	else if (setting.E("ExtraPasswordPrompt")) {
		if (setting.c()) {
			return ArrayHelper.jC(shellChannel.GetSecondPrompt());
		}
		shellChannel.SetSecondPrompt(ArrayHelper.jw(setting.m()));
	}
	else if (setting.E("ExtraPassword")) {
		if (setting.c()) {
			return ArrayHelper.jC(shellChannel.GetSecondResponse());
		}
		shellChannel.SetSecondResponse(ArrayHelper.jw(setting.m()));
	}
	else if (setting.E("UpdateTerminalSize") && setting.c()) {
		// Acts only when setting.c() is true and a terminal is requested; the shell is opened
		// first if needed and then resized to the stored width and height with the
		// TerminalUsePixel flag. Without a terminal nothing is sent and the empty string is
		// returned.
		if (shellChannel.GetPtyRequested()) {
			if (!shellChannel.IsOpen()) Run(shellChannel.ExecuteAsync(this));
			Run(ResizeTerminalAsync(shellChannel, shellChannel.GetTerminalWidth(), shellChannel.GetTerminalHeight(), shellChannel.GetForceNewline()));
		}
	}
	else if (setting.E("StripANSI")) {
		if (setting.c()) {
			// A read reports True whenever any filter is set; a true write installs a new TV, a
			// false one removes the filter.
			return shellChannel.GetDataFilter() != null ? "True" : "False";
		}
		if(setting.b()) shellChannel.SetDataFilter(new TV()); else shellChannel.SetDataFilter(null);
	}
	else if (setting.E("CommandEOL")) {
		Tw selected;
		// As in P, every kind except the shell uses the exec template.
		if (channelType != 0) selected = execChannel; else selected = shellChannel;
		Tw channel = selected;
		if (setting.c()) {
			return channel.H();
		}
		channel.SetCommandEOL(setting.m());
	}
	else if (setting.E("TerminalModes")) {

		if (setting.c()) {
			// Reads the stored modes as pairs, the opcode through modes.k() and the value through
			// modes.i(), until an opcode of 0; e.g. opcode 3 with value 127 followed by 0 gives
			// "3=127", and further pairs are joined with commas.
			SftpPacket modes = new SftpPacket(shellChannel.GetTerminalModes());
			byte opcode = 0;
			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			while ((opcode = modes.k()) != 0) {
				if (builder.Length > 0) {
					builder.Append(",");
				}
				builder.Append(opcode.ToString() + "=" + modes.i().ToString());
			}

			return builder.ToString();
		}
		// Parses comma-separated opcode=value pairs such as "3=127,4=21" and writes each with Z
		// and uX. An opcode of 0 ends the list early, so later pairs are ignored. byte.Parse
		// throws for an opcode above 255 or text that is not a number, and int.Parse does likewise
		// for the value.
		string[] pairs = ArrayHelper.U(setting.m(), ",", true);
		SftpPacket encoded = new SftpPacket();
			for (int i = 0; i < pairs.Length; i++) {
			string[] pair = ArrayHelper.U(pairs[i], "=", true);
			byte mode = byte.Parse(pair[0]);
			if (mode == ((byte) 0)) {
				break;
			}
			encoded.Z(mode);
			encoded.uX(int.Parse(pair[1]));
		}
		// V(0) follows the last pair whether the loop ended at the end of the list or at an opcode
		// of 0, so the stored bytes always close the same way.
		encoded.V(0);
		shellChannel.SetTerminalModes(encoded.V());
	}
	else if (setting.E("EncodedTerminalModes")) {
		// Holds the same stored bytes as TerminalModes, read and written without decoding through
		// jC and jw.
		if (setting.c()) {
			return ArrayHelper.jC(shellChannel.GetTerminalModes());
		}
		shellChannel.SetTerminalModes(ArrayHelper.jw(setting.m()));
	}
	else if (setting.E("TerminalWidth")) {
		// Width and height are only stored here; UpdateTerminalSize sends them to the shell.
		if (setting.c()) {
			return shellChannel.GetTerminalWidth().ToString();
		}
		shellChannel.SetTerminalWidth(setting.x());
	}
	else if (setting.E("TerminalHeight")) {
		if (setting.c()) {
			return shellChannel.GetTerminalHeight().ToString();
		}
		shellChannel.SetTerminalHeight(setting.x());
	}
	else if (setting.E("TerminalUsePixel")) {
		if (setting.c()) {
			return shellChannel.GetForceNewline().ToString();
		}
		shellChannel.SetForceNewline(setting.b());
	}
	else if (setting.E("StdInFile") && !setting.c()) {
		// Write-only: as in P, the exec template is used unless the shell is selected. A read
		// falls through to HandleRequestAsync.
		Tw selected;
		if (channelType != 0) selected = execChannel; else selected = shellChannel;
		Tw channel = selected;
		channel.SetStdinFile(setting.m());
	}
	else if (setting.E("CommandHasExited") && setting.c()) {
		// Reads the exec template only, so the own channel of an asynchronous command is not
		// consulted.
		return execChannel.HasExited().ToString();
	}
	else if (setting.E("CloseStdIn")) {
		// Lh is called on each pending exec channel and on the template when it is open; walking a
		// copy of the table's values lets callbacks change the table during the loop. Xv runs in
		// finally, even when one of the calls throws.
		try {
			// Asynchronous commands run on their own channels; the template one is open only
			// during a synchronous command.
			foreach (SettingEntry item in new ArrayList(pendingOperations.Values)) if (item.Config is ExecChannel) Run(item.Config.Lh());
			if (execChannel.IsOpen()) Run(execChannel.Lh());
		}
		finally {
			Xv();
		}
	}
	else if (setting.E("RecursiveMode")) {
		// From here through LastAccessedTime the settings go to the SCP template whatever
		// channelType is.
		if (setting.c()) {
			return scpChannel.IsRecursive().ToString();
		}
		scpChannel.SetRecursive(setting.b());
	}
	else if (setting.E("DirectoryPermissions")) {
		if (setting.c()) {
			return scpChannel.GetDirectoryMode();
		}
		scpChannel.SetDirectoryMode(setting.m());
	}
	else if (setting.E("IgnoreWarning")) {
		if (setting.c()) {
			return scpChannel.GetContinueOnError().ToString();
		}
		scpChannel.SetContinueOnError(setting.b());
	}
	else if (setting.E("ServerResponseWindow")) {
		if (setting.c()) {
			return scpChannel.GetWindowSize().ToString();
		}
		scpChannel.SetWindowSize(setting.x());
	}
	else if (setting.E("LastModifiedTime") && setting.c()) {
		return scpChannel.GetModifiedTime();
	}
	else if (setting.E("LastAccessedTime") && setting.c()) {
		return scpChannel.GetAccessTime();
	}
	else if (setting.E("PreserveFileTime")) {
		if (setting.c()) {
			// Only SCP and SFTP keep this flag. With another kind a read falls past both ifs, a
			// write matches no setter, and the empty string is returned.
			if (channelType == 2) return scpChannel.IsPreserveTime().ToString();
			if (channelType == 3) return sftpChannel.IsPreserveFileTime().ToString();
		}
		if (channelType == 2) scpChannel.SetPreserveTime(setting.b());
		if (channelType == 3) sftpChannel.SetPreserveFileTime(setting.b());
	}
	else if (setting.E("FileTimeFormat")) {
		if (setting.c()) {
			// Most settings from here on go to the SFTP template whatever channelType is.
			return sftpChannel.GetFileTimeFormat();
		}
		sftpChannel.SetFileTimeFormat(setting.J());
	}
	else if (setting.E("TransferMode")) {
		if (setting.c()) {
			return sftpChannel.GetTransferMode().ToString();
		}
		sftpChannel.SetTransferMode(setting.x());
	}
	else if (setting.E("DisableRealPath")) {
		if (setting.c()) {
			// Stored inverted: a true DisableRealPath calls SetRealPathEnabled(false), and a read
			// reports the negation of the stored flag.
			return (!sftpChannel.IsRealPathEnabled()).ToString();
		}
		sftpChannel.SetRealPathEnabled(!setting.b());
	}
	else if (setting.E("MaxFileData")) {
		if (setting.c()) {
			return sftpChannel.GetMaxFileData().ToString();
		}
		sftpChannel.SetMaxFileData(setting.x());
	}
	else if (setting.E("ProtocolVersion")) {
		if (setting.c()) {
			return sftpChannel.GetProtocolVersion().ToString();
		}
		sftpChannel.SetProtocolVersion(setting.x());
	}
	else if (setting.E("IgnoreFileMaskCasing")) {
		if (setting.c()) {
			return sftpChannel.IsIgnoreFileMaskCasing().ToString();
		}
		sftpChannel.SetIgnoreFileMaskCasing(setting.b());
	}
	else if (setting.E("TransferredDataLimit")) {
		if (setting.c()) {
			return sftpChannel.GetTransferredDataLimit().ToString();
		}
		sftpChannel.SetTransferredDataLimit(setting.k());
	}
	else if (setting.E("ResetRemotePath")) {
		if (setting.c()) {
			// Sets the remote path on the template without any request, unlike S, which runs
			// operation 9 on the server.
			return sftpChannel.GetRemotePath();
		}
		sftpChannel.SetRemotePath(setting.m());
	}
	else if (setting.E("LocalEOL")) {
		if (setting.c()) {
			return sftpChannel.GetLocalEOL();
		}
		sftpChannel.SetLocalEOL(setting.J());
	}
	else if (setting.E("ServerEOL")) {
		if (setting.c()) {
			return sftpChannel.GetServerEOL();
		}
		sftpChannel.SetServerEOL(setting.J());
	}
	else if (setting.E("RealTimeUpload")) {
		if (setting.c()) {
			return sftpChannel.IsRealTimeUpload().ToString();
		}
		sftpChannel.SetRealTimeUpload(setting.b());
	}
	else if (setting.E("RealTimeUploadAgeLimit")) {
		if (setting.c()) {
			return sftpChannel.GetRealTimeUploadAgeLimit().ToString();
		}
		sftpChannel.SetRealTimeUploadAgeLimit(setting.x());
	}
	else if (setting.E("IgnoreEntries")) {
		if (setting.c()) {
			// A read joins the list with commas; a write replaces the whole list rather than
			// adding to it.
			return ArrayHelper.WA(",", ignoredEntries);
		}
		ignoredEntries = ArrayHelper.U(setting.m(), ",", true);
	}
	else if (setting.E("NegotiatedProtocolVersion") && setting.c()) {
		return sftpChannel.GetNegotiatedProtocolVersion().ToString();
	}
	else if (setting.E("AllowBackslashInName")) {
		if (setting.c()) {
			return sftpChannel.IsAllowBackslash().ToString();
		}
		sftpChannel.SetAllowBackslash(setting.b());
	}
	else if (setting.E("ReadLink") && !setting.c()) {
		// Write-only: setting.m() is passed to ReadLinkAsync and its result is returned as the
		// value.
		return Run(sftpChannel.ReadLinkAsync(setting.m()));
	}
	else if (setting.E("MaxOutstandingPackets")) {
		if (setting.c()) {
			return sftpChannel.GetMaxOutstandingPackets().ToString();
		}
		sftpChannel.SetMaxOutstandingPackets(setting.x());
	}
	else if (setting.E("FileMaskDelimiter")) {
		if (setting.c()) {
			return sftpChannel.GetFileMaskDelimiter();
		}
		sftpChannel.SetFileMaskDelimiter(setting.J());
	}
	else if (setting.E("GetSymLinkAttrs")) {
		if (setting.c()) {
			return sftpChannel.IsGetSymLinkAttrs().ToString();
		}
		// The cache is cleared only when the flag actually changes; writing the value already set
		// keeps any cached attributes.
		if (!(sftpChannel.IsGetSymLinkAttrs() == setting.b())) {
			sftpChannel.SetGetSymLinkAttrs(setting.b());
			sftpChannel.ClearCachedAttributes();
		}
	}
	else if (setting.E("AttrAccessTime") && setting.c()) {
		// With no cached attributes the time, group and owner reads give the empty string, while
		// the file type, link count and permission reads below give -1.
		return sftpChannel.GetCachedAttributes() == null ? "" : sftpChannel.FormatFileTime(sftpChannel.GetCachedAttributes().AccessTime);
	}
	else if (setting.E("AttrCreationTime") && setting.c()) {
		return sftpChannel.GetCachedAttributes() == null ? "" : sftpChannel.FormatFileTime(sftpChannel.GetCachedAttributes().CreationTime);
	}
	else if (setting.E("AttrFileType") && setting.c()) {
		string result;
		if (sftpChannel.GetCachedAttributes() != null) result = sftpChannel.GetCachedAttributes().FileType.ToString(); else result = "-1";
		return result;
	}
	else if (setting.E("AttrGroupId") && setting.c()) {
		return sftpChannel.GetCachedAttributes() == null ? "" : sftpChannel.GetCachedAttributes().GroupId;
	}
	else if (setting.E("AttrLinkCount") && setting.c()) {
		string result;
		if (sftpChannel.GetCachedAttributes() != null) result = sftpChannel.GetCachedAttributes().LinkCount.ToString(); else result = "-1";
		return result;
	}
	else if (setting.E("AttrOwnerId") && setting.c()) {
		return sftpChannel.GetCachedAttributes() == null ? "" : sftpChannel.GetCachedAttributes().OwnerId;
	}
	else if (setting.E("AttrPermission") && setting.c()) {
		string result;
		if (sftpChannel.GetCachedAttributes() != null) result = sftpChannel.GetCachedAttributes().Permissions.ToString(); else result = "-1";
		return result;
	}
	else if (setting.E("SftpServerExec")) {
		if (setting.c()) return sftpChannel.GetAuthToken();
		sftpChannel.SetAuthToken(setting.J());
	}
	else if (setting.E("Append") && setting.c()) {
		// The action names from Append through Upload call the public methods. Those taking an
		// argument (CreateFile, DeleteFile, Execute, MakeDirectory, RemoveDirectory, RenameFile)
		// match only when setting.c() is false and pass setting.m(); the rest match only when it
		// is true. Each returns the empty string, not an operation id.
		sQ();
	}
	else if (setting.E("CreateFile") && !setting.c()) {
		a(setting.m());
	}
	else if (setting.E("DeleteFile") && !setting.c()) {
		E(setting.m());
	}
	else if (setting.E("Download") && setting.c()) {
		sx();
	}
	else if (setting.E("Execute") && !setting.c()) {
		cx(setting.m());
	}
	else if (setting.E("ListDirectory") && setting.c()) {
		sv();
	}
	else if (setting.E("MakeDirectory") && !setting.c()) {
		Z(setting.m());
	}
	else if (setting.E("RemoveDirectory") && !setting.c()) {
		cc(setting.m());
	}
	else if (setting.E("RenameFile") && !setting.c()) {
		cu(setting.m());
	}
	else if (setting.E("UpdateFileAttributes") && setting.c()) {
		sE();
	}
	else if (setting.E("Upload") && setting.c()) {
		sf();
	}
	else {
		// Unmatched names, including read-only or action names used in the other case, go to
		// HandleRequestAsync, whose result is returned.
		return Run(HandleRequestAsync(setting));
	}
	return "";
}
/// <summary>
/// Asynchronous form of sQ: operation 31 differs from 30 only in UploadAsync's second argument, and
/// its id is returned.
/// </summary>
public string sc() {
	RequireChannelType(3);
	return RunOperation(31, null);
}
public void sQ() {
	RequireChannelType(3);
		RunOperation(30, null);
}
/// <summary>
/// An empty name throws 1107 before any request is made; a null one throws NullReferenceException
/// at Length.
/// </summary>
public void a(string fileName) {
	RequireChannelType(3);
	if (fileName.Length == 0) {
		string message = "You must set RemoteFile before attempting a download or upload.";
		throw new EngineException(1107, message);
	}
		RunOperation(10, fileName);
}
/// <summary>
/// Same checks as a, but operation 11 passes true to CreateFileAsync and its id is returned.
/// </summary>
public string i(string fileName) {
	RequireChannelType(3);
	if (fileName.Length == 0) {
		string message = "You must set RemoteFile before attempting a download or upload.";
		throw new EngineException(1107, message);
	}
		return RunOperation(11, fileName);
}
/// <summary>
/// No empty-name check here, unlike a and i; the name goes straight to operation 12, and r does the
/// same with operation 13.
/// </summary>
public void E(string fileName) {
	RequireChannelType(3);
		RunOperation(12, fileName);
}
public string r(string fileName) {
	RequireChannelType(3);
	return RunOperation(13, fileName);
}
public void sx() {
	// For SCP a missing local side (no stream and no path) or a missing remote side (no name and
	// no directory) is reported through MA, which raises the owner's Error event instead of
	// throwing, and no transfer runs. For SFTP an empty RemoteFile throws 1107.
	RequireChannelType(2, 3);
	if (channelType == 2) {
		if (scpChannel.GetSourceStream() == null && ArrayHelper.jQ(scpChannel.GetLocalPath())) {
			MA(1101, "You must set LocalFile or DownloadStream before attempting to download.");
		}
		else if (ArrayHelper.jQ(scpChannel.GetSourceFileName()) && ArrayHelper.jQ(scpChannel.GetSourceDirectory())) {
			MA(1101, "You must set RemoteFile or RemotePath before attempting a download or upload.");
		}
		else RunOperation(5, null);
	}
	else if (channelType == 3) {
		if (ArrayHelper.jQ(sftpChannel.GetRemoteFile())) {
			string message = "You must set RemoteFile before attempting a download or upload.";
			throw new EngineException(1107, message);
		}
		RunOperation(26, null);
	}
}
/// <summary>
/// Asynchronous form of sx with the same checks, running operation 6 or 27 and returning its id, or
/// the empty string when a check failed.
/// </summary>
public string sB() {
	RequireChannelType(2, 3);
	if (channelType == 2) {
		if (scpChannel.GetSourceStream() == null && ArrayHelper.jQ(scpChannel.GetLocalPath())) {
			MA(1101, "You must set LocalFile or DownloadStream before attempting to download.");
			return "";
		}
		else if (ArrayHelper.jQ(scpChannel.GetSourceFileName()) && ArrayHelper.jQ(scpChannel.GetSourceDirectory())) {
			MA(1101, "You must set RemoteFile or RemotePath before attempting a download or upload.");
			return "";
		}
		else return RunOperation(6, null);
	}
	else if (channelType == 3) {
		if (ArrayHelper.jQ(sftpChannel.GetRemoteFile())) {
			string message = "You must set RemoteFile before attempting a download or upload.";
			throw new EngineException(1107, message);
		}
		return RunOperation(27, null);
	}
	return "";
}
public void sv() {
	// The empty-path check applies only once the SFTP channel is open. Before that RunOperation
	// may open it (when uY() is true) and the listing runs with whatever path results.
	RequireChannelType(3);
	if (sftpChannel.IsOpen() && sftpChannel.GetRemotePath().Length == 0) {
		throw new EngineException(1106, "You must set RemotePath before attempting to list the directory.");
	}
	RunOperation(24, null);
}
public string sa() {
	RequireChannelType(3);
	if (sftpChannel.IsOpen() && sftpChannel.GetRemotePath().Length == 0) {
		throw new EngineException(1106, "You must set RemotePath before attempting to list the directory.");
	}
	return RunOperation(25, null);
}
/// <summary>
/// The directory and rename methods come in pairs: the void one runs the even-numbered operation,
/// the string one the next odd number, which passes true to the channel call and returns the
/// operation id.
/// </summary>
public void Z(string directory) {
	RequireChannelType(3);
		RunOperation(20, directory);
}
public string cW(string directory) {
	RequireChannelType(3);
	return RunOperation(21, directory);
}
public void cc(string directory) {
	RequireChannelType(3);
		RunOperation(22, directory);
}
public string cn(string directory) {
	RequireChannelType(3);
	return RunOperation(23, directory);
}
public void cu(string newName) {
	RequireChannelType(3);
		RunOperation(14, newName);
}
public string cd(string newName) {
	RequireChannelType(3);
	return RunOperation(15, newName);
}
public void cj(StreamHandle stream) {
	// SCP keeps the stream as its source stream, SFTP as its download stream; other kinds drop it.
	if (channelType == 2) {
		scpChannel.SetSourceStream(stream);
	}
	else if (channelType == 3) {
		sftpChannel.SetDownloadStream(stream);
	}
}
public void sE() {
	// Throws 1100 while fileAttributes is null, so st, sU or k(RemoteFileInfo) must have filled it
	// first.
	RequireChannelType(3);
	if (fileAttributes == null) {
		string message = "FileAttributes must be set to a valid value before attempting to update remote file properties.";
		throw new EngineException(1100, message);
	}
		RunOperation(18, null);
}
public string sd() {
	RequireChannelType(3);
	if (fileAttributes == null) {
		string message = "FileAttributes must be set to a valid value before attempting to update remote file properties.";
		throw new EngineException(1100, message);
	}
		return RunOperation(19, null);
}
public void sf() {
	// The checks run in the reverse order of sx: remote side first, then the local side, which
	// needs an input stream or a local path. A failed check is reported through MA and nothing
	// runs.
	RequireChannelType(2, 3);
	if (channelType == 2) {
		if (ArrayHelper.jQ(scpChannel.GetSourceFileName()) && ArrayHelper.jQ(scpChannel.GetSourceDirectory())) {
			MA(1101, "You must set RemoteFile or RemotePath before attempting a download or upload.");
		}
		else if (scpChannel.GetInputStream() == null && ArrayHelper.jQ(scpChannel.GetLocalPath())) {
			MA(1101, "You must set LocalFile or DownloadStream before attempting to download.");
		}
		else RunOperation(7, null);
	}
	else if (channelType == 3) {
		if (ArrayHelper.jQ(sftpChannel.GetRemoteFile())) {
			string message = "You must set RemoteFile before attempting a download or upload.";
			throw new EngineException(1107, message);
		}
		RunOperation(28, null);
	}
}
/// <summary>
/// Asynchronous form of sf, returning the id of operation 8 or 29, or the empty string when a check
/// failed.
/// </summary>
public string sI() {
	RequireChannelType(2, 3);
	if (channelType == 2) {
		if (ArrayHelper.jQ(scpChannel.GetSourceFileName()) && ArrayHelper.jQ(scpChannel.GetSourceDirectory())) {
			MA(1101, "You must set RemoteFile or RemotePath before attempting a download or upload.");
			return "";
		}
		else if (scpChannel.GetInputStream() == null && ArrayHelper.jQ(scpChannel.GetLocalPath())) {
			MA(1101, "You must set LocalFile or DownloadStream before attempting to download.");
			return "";
		}
		else return RunOperation(8, null);
	}
	else if (channelType == 3) {
		if (ArrayHelper.jQ(sftpChannel.GetRemoteFile())) {
			string message = "You must set RemoteFile before attempting a download or upload.";
			throw new EngineException(1107, message);
		}
		return RunOperation(29, null);
	}
	return "";
}
public void cL(StreamHandle stream) {
	// SCP keeps the stream as its input stream, SFTP as its upload stream; other kinds drop it.
	if (channelType == 2) {
		scpChannel.SetInputStream(stream);
	}
	else if (channelType == 3) {
		sftpChannel.SetUploadStream(stream);
	}
}
public void cx(string command) {
	// Shell runs operation 1 and exec operation 3, both on the template, so no id is produced or
	// tracked. When ArrayHelper.jQ(command) is true the call returns without running anything.
	RequireChannelType(0, 1);
	if (ArrayHelper.jQ(command)) return;
	if (channelType == 0) {
			RunOperation(1, command);
	}
	if (channelType == 1) {
			RunOperation(3, command);
	}
}
public string cy(string command) {
	// Asynchronous form of cx. For exec, once the command has its own channel, the template's
	// stdin file and stdin bytes are cleared, so input given before this call is not copied into
	// the next command's channel.
	RequireChannelType(0, 1);
	if (ArrayHelper.jQ(command)) return "";
	else if (channelType == 0) {
		return RunOperation(2, command);
	}
	else if (channelType == 1) {
		string operationId = RunOperation(4, command);
		execChannel.SetStdinFile("");
		execChannel.SetStdin(null);
		return operationId;
	}
	return "";
}
/// <summary>
/// Cases 1 to 8 pair a synchronous case on a template with an asynchronous case on a new channel
/// copied from it: 1 and 2 shell, 3 and 4 exec, 5 and 6 SCP receive, 7 and 8 SCP send. From 9 on
/// every case uses the SFTP template, and in each even and odd pair up to 27 the odd one passes
/// true. Cases 1, 3, 5, 7, 9, 16 and 17 return the empty id; the others return what the channel
/// call gives.
/// </summary>
private string RunOperation(int operation, object argument) {
	ShellChannel shell = null;
	ExecChannel exec = null;
	ScpTransferSession scp = null;
	SftpSession2 sftp = null;
	string operationId = "";
	ScpCommandBase channel = null;
	lock(ikg) {

 
	// Operation 9 alone skips uf(true) when uY() is false. Running this before the next line means
	// the open check there sees uY() as uf(true) leaves it.
	if (operation != 9 && !uY()) uf(true);
	// SFTP operations open the SFTP channel here when it is not open and uY() is true, so callers
	// never open it themselves.
	if (operation >= 9 && operation <= 31 && !sftpChannel.IsOpen() && uY()) Run(sftpChannel.ExecuteAsync(this));
	switch(operation) {
		case 1:
            shell = shellChannel;
            shell.U((string)argument);
            // The command is stored on the template with U; the template is opened on first use
            // and is not closed here, so later commands reuse it.
            if (!shell.IsOpen()) Run(shell.ExecuteAsync(this));
			Run(shell.ReadInputAsync()); break;
		case 2:
			// A new channel takes a free number from OpenChannel, copies the template's settings
			// and is marked async, so Xv later runs FinishAsync on it.
			shell = (ShellChannel)OpenChannel(0);
			shell.CopyFrom(shellChannel);
			shell.U((string)argument);
			shell.SetAsync(true);
			if (!shell.IsOpen()) Run(shell.ExecuteAsync(this));
			operationId = Run(shell.ReadInputAsync());
			channel = shell;
		break;
		case 3:
			exec = execChannel;
			exec.U((string)argument);
			if (!exec.IsOpen()) Run(exec.ExecuteAsync(this));
			Run(exec.RunAsync()); break;
		case 4:
			exec = (ExecChannel)OpenChannel(1);
			exec.CopyFrom(execChannel);
			exec.U((string)argument);
			exec.SetAsync(true);
			if (!exec.IsOpen()) Run(exec.ExecuteAsync(this));
			operationId = Run(exec.RunAsync());
			channel = exec;
		break;
		case 5:
			scp = scpChannel;
			// BuildCommandLine gets true for receiving (5, 6) and false for sending (7, 8).
			scp.BuildCommandLine(true);
			if (!scp.IsOpen()) Run(scp.ExecuteAsync(this));
			Run(scp.ReceiveFilesAsync()); break;
		case 6:
			scp = (ScpTransferSession)OpenChannel(2);
			scp.CopyFrom(scpChannel);
			scp.BuildCommandLine(true);
			scp.SetAsync(true);
			if (!scp.IsOpen()) Run(scp.ExecuteAsync(this));
			operationId = Run(scp.ReceiveFilesAsync());
			channel = scp;
		break;
		case 7:
			scp = scpChannel;
			scp.BuildCommandLine(false);
			if (!scp.IsOpen()) Run(scp.ExecuteAsync(this));
			Run(scp.SendFilesAsync()); break;
		case 8:
			scp = (ScpTransferSession)OpenChannel(2);
			scp.CopyFrom(scpChannel);
			scp.BuildCommandLine(false);
			scp.SetAsync(true);
			if (!scp.IsOpen()) Run(scp.ExecuteAsync(this));
			operationId = Run(scp.SendFilesAsync());
			channel = scp;
		break;
		case 9:
			sftp = sftpChannel;
			// The path changes on the server and the collected entries are dropped, so entries of
			// the old directory do not remain.
			Run(sftp.ChangeRemotePathAsync((string)argument));
			directoryEntries.Clear(); break;
		case 10:
		case 11:
            sftp = sftpChannel;
            // The name is stored on the template before the call and stays set as RemoteFile
            // afterwards, where sh reads it back.
            sftp.SetRemoteFile((string)argument);
            operationId = Run(sftp.CreateFileAsync(operation == 11));
            channel = sftp;
			break;
		case 12:
		case 13:
            sftp = sftpChannel;
            sftp.SetRemoteFile((string)argument);
            operationId = Run(sftp.DeleteFileAsync(operation == 13));
            channel = sftp;
			break;
		case 14:
		case 15:
            sftp = sftpChannel;
            operationId = Run(sftp.RenameFileAsync((string)argument, operation == 15));
            channel = sftp;
			break;
		case 16:
			sftp = sftpChannel;
			// Cases 16 and 17 keep no id; their results go to checkResult and fileAttributes for
			// sg and st to read.
			checkResult = Run(sftp.FileExistsAsync(false));
			break;
		case 17:
			sftp = sftpChannel;
			fileAttributes = Run(sftp.QueryAttributesAsync(false));
			break;
		case 18:
		case 19:
            sftp = sftpChannel;
            operationId = Run(sftp.UpdateAttributesAsync(fileAttributes, operation == 19));
            channel = sftp;
			break;
		case 20:
		case 21:
            sftp = sftpChannel;
            operationId = Run(sftp.MakeDirectoryAsync((string)argument, operation == 21));
            channel = sftp;
			break;
		case 22:
		case 23:
            sftp = sftpChannel;
            operationId = Run(sftp.RemoveDirectoryAsync((string)argument, operation == 23));
            channel = sftp;
			break;
		case 24:
		case 25:
			sftp = sftpChannel;
			// Cleared before the listing starts, so IX fills the list with this listing's entries.
			directoryEntries.Clear();
            operationId = Run(sftp.ListDirectoryAsync(operation == 25));
            channel = sftp; 
			break;
		case 26:
		case 27:
            sftp = sftpChannel;
            operationId = Run(sftp.DownloadAsync(operation == 27));
            channel = sftp;
			break;
		case 28:
		case 29:
		case 30:
		case 31:
            sftp = sftpChannel;
            // The first flag is true for upload (28, 29) and false for append (30, 31); the second
            // is true for the id-returning forms 29 and 31. E.g. 29 passes (true, true) and 30
            // passes (false, false).
            operationId = Run(sftp.UploadAsync(operation == 28 || operation == 29, operation == 31 || operation == 29));
            channel = sftp;
			break;
	}
	// Synchronous shell, exec and SCP cases leave channel null, so only their asynchronous forms
	// and SFTP calls that return a non-empty id are recorded.
	if (channel != null && !ArrayHelper.jQ(operationId)) {
		SettingEntry item = new SettingEntry(operationId, channel);
		// An exec command may have ended already (within RunAsync, or on the receive thread) and
		// fired ExecuteComplete, and so may an SCP transfer (within its first step); its channel is
		// then closed, and it is not tracked. For exec, the check and the completion's removal
		// share a lock.
		lock (pendingOperations) if ((exec == null || exec.IsOpen()) && (scp == null || scp.IsOpen())) BufferPool.j(pendingOperations, operationId, item);
	}
	}
 
	return operationId;
}
public void cg(string operationId) {
	// Looks the id up without removing it; the entry stays until the completion callback removes
	// it. SFTP entries all hold the SFTP template, so they are canceled there by id; other kinds
	// are canceled on their own channel, both with code 1040. An unknown id does nothing.
	SettingEntry item = (SettingEntry) BufferPool.w(pendingOperations, operationId);
	if (item != null) {
		if (item.Config is SftpSession2) {
			sftpChannel.CancelOperation(operationId, 1040, "Operation has been canceled.");
		}
		else {
			item.Config.S(1040, "Operation has been canceled.");
		}
	}
}
private string GetChannelTypeName(int type) {
	switch(type) {
	case 1:
		return "SExec";
	case 0:
		return "SShell";
	case 2:
		return "SCP";
	case 3:
		return "Sftp";
	default:
		return "Unknown";
	}
}
private void RequireChannelType(int type) {
	RequireChannelType(type, -1);
}
/// <summary>
/// Returns when channelType equals either value; -1 as the alternative is left out of the message.
/// Otherwise 1039 is thrown naming the required kinds, e.g. (2, 3) with the shell selected names
/// 'SCP' or 'Sftp'.
/// </summary>
private void RequireChannelType(int type, int alternative) {
	if (type == channelType || alternative == channelType)
		return;
	string message = "This operation cannot be completed with the selected ChannelType. A channel of type '";
	message += GetChannelTypeName(type);
	if (alternative != -1) {
		message += "' or '";
		message += GetChannelTypeName(alternative);
	}
	message += "' is required but does not exist. Set ChannelType and try again.";
	throw new EngineException(1039, message);
}
/// <summary>
/// Packets are logged only when GetWindowSize() is above 1; GetWindowSize() &gt; 2 is
/// FormatPacket's third argument, so level 2 passes false and 3 or more pass true.
/// </summary>
public void n(SftpPacket packet, bool outgoing) {
	if (GetWindowSize() > 1) {
		OnSessionEnded(GetWindowSize(), TransferSession.FormatPacket(packet, outgoing, GetWindowSize() > 2, IsAuthenticated()), "Info");
	}
}
protected internal override async System.Threading.Tasks.Task NegotiateAsync() {
	await base.NegotiateAsync();
	// Once base negotiation is done, the four templates are put into the channel table under their
	// F() keys.
	BufferPool.j(channels, shellChannel.F(), shellChannel);
	BufferPool.j(channels, execChannel.F(), execChannel);
	BufferPool.j(channels, scpChannel.F(), scpChannel);
	BufferPool.j(channels, sftpChannel.F(), sftpChannel);
}
/// <summary>
/// Logoff closes the open channels. The template channels keep their ids in the channel table while
/// they are not open, and a channel never opened is left out rather than closed on the server.
/// </summary>
public override async System.Threading.Tasks.Task CloseAsync() {
	// Running operations end first, as on Disconnect.
	EndPendingOperations();
	IEnumerator keys = BufferPool.g(channels);
	while (keys.MoveNext()) {
		ScpCommandBase channel = BufferPool.w(channels, keys.Current) as ScpCommandBase;
		if (channel != null && !channel.IsOpen()) channels.Remove(keys.Current);
	}
	await base.CloseAsync();
}
/// <summary>
/// Running SCP transfers (the asynchronous ones and a synchronous one on the template channel) end
/// at their next step as CancelOperation ends them, with the interrupt's code. So do the running
/// SFTP requests (the asynchronous operations' and a synchronous one, which has the empty id).
/// </summary>
public void XQ() {
	if (channelType == 2) {
		foreach (SettingEntry item in new ArrayList(pendingOperations.Values)) if (item.Config is ScpTransferSession) item.Config.S(301, "Interrupted.");
		scpChannel.S(301, "Interrupted.");
		Run(((IConnectionFlush)this).J());
	}
	else if (channelType == 3) {
		// Nothing is interrupted when not connected.
		if (!uY()) return;
		foreach (SettingEntry item in new ArrayList(pendingOperations.Values)) if (item.Config is SftpSession2) sftpChannel.CancelOperation(item.Key, 301, "Interrupted.");
		sftpChannel.CancelOperation("", 301, "Interrupted.");
		Run(ReenterAsync());
	}
	else {
		// Shell and exec only run ReenterAsync; their pending operations are left alone here.
		Run(ReenterAsync());
	}
}
/// <summary>
/// Pumps incoming data once. A failure of the pump is not thrown here; it is passed to every channel so
/// each can report it.
/// </summary>
public override void Xv() {
	EngineException error = null;
	try {
		base.Xv();
	}
	catch (EngineException ex) {
		error = ex;
	}
	// The table from GetEnvironment() is walked here; SendChannelCloseAsync also writes closed SCP
	// channels into it.
	Hashtable channels = GetEnvironment();
	ByteQueue finished = new ByteQueue();
	IEnumerator keys = BufferPool.g(channels);

	while (keys.MoveNext()) {
		string key = (string)keys.Current;
		ScpCommandBase channel = BufferPool.w(channels, key) as ScpCommandBase;
		// When the pump failed, every channel in the table receives the error's code and text
		// through S, templates included, before the finishing checks below.
		if (error != null && channel != null)
			channel.S(error.i(), error.c());
		if (channel is ExecChannel) {
			// Exec channels finish only when async with a non-zero fjm; shell and SCP channels
			// need only be async, while SFTP channels finish whenever Lq() is false, async or not.
			if (channel != null && channel.IsAsync() && channel.fjm != 0) {
				Run(channel.FinishAsync());
			}
		}
		else if (channel is ShellChannel) {
			if (channel != null && channel.IsAsync()) {
				Run(channel.FinishAsync());
			}
		}
		else if (channel is ScpTransferSession) {
			if (channel != null && channel.IsAsync()) {
				Run(channel.FinishAsync());
				// A finished SCP channel that is no longer open is collected. It is removed from
				// the channel table only after the loop, so the table is not changed while it is being
				// enumerated.
				if (channel.Lq() && !channel.IsOpen())
					finished.Add(channel.F());
			}
		}
		else if (channel is SftpSession2) {
			if (channel != null && !channel.Lq()) {
				Run(channel.FinishAsync());
			}
		}
	}
	for (int i = finished.Count - 1; i >= 0; i--) {
		channels.Remove(finished[i]);
	}
}
/// <summary>
/// Running operations end first, and only then does the base close run.
/// </summary>
public override void Disconnect(bool immediate) {
	EndPendingOperations();
	base.Disconnect(immediate);
}
/// <summary>
/// Every pending operation is canceled first. Events are then pumped until each completion callback
/// has removed its entry or the connection is gone. If a callback never fires while the connection
/// stays up, this loop does not end.
/// </summary>
private void EndPendingOperations() {
	// With nothing pending neither step runs, so Disconnect and CloseAsync go straight on to their
	// own work.
	if (BufferPool.c(pendingOperations) > 0) {
		IEnumerator keys = BufferPool.g(pendingOperations);
		while (keys.MoveNext()) {
			string operationId = (string)keys.Current;
			cg(operationId);
		}

		while (BufferPool.c(pendingOperations) > 0 && uY())
			Xv();
	}
}
protected internal override async System.Threading.Tasks.Task SendChannelCloseAsync(Channel channel) {
	// An SCP channel stays in the table until DoEvents collects it, unless its id already names a
	// channel opened since DoEvents collected it.
	if (channel is ScpTransferSession)
 lock (GetEnvironment().SyncRoot) if (BufferPool.w(GetEnvironment(), channel.F()) == null) BufferPool.j(GetEnvironment(), channel.F(), channel);
	((ScpCommandBase)channel).OnClosed();
}
/// <summary>
/// These overrides hand channel traffic to the channel itself: data to WriteChunkAsync, extended
/// data to HandleExtendedDataAsync, and requests with their reply flags to OnChannelRequest.
/// </summary>
protected internal override async System.Threading.Tasks.Task SendChannelDataAsync(Channel channel, SftpPacket data) {
	await ((ScpCommandBase)channel).WriteChunkAsync(data);
}
protected internal override async System.Threading.Tasks.Task OnChannelRequestAsync(Channel channel, SftpPacket data) {
	await ((ScpCommandBase)channel).HandleExtendedDataAsync(data);
}
protected internal override void SendChannelRequest(Channel channel, string request, SftpPacket data, bool[] reply) {
	((ScpCommandBase)channel).OnChannelRequest(request, data, reply);
}
/// <summary>
/// Searches for a free channel number. It starts at nextChannelId and wraps modulo GetReceiveWindow(). Example with a window of
/// 4 and nextChannelId 3: it tries 3, 0, 1, 2. After a full cycle with every number in use it throws 1020.
/// </summary>
private ScpCommandBase OpenChannel(int kind) {
	int channelId = nextChannelId;
	while (BufferPool.w(channels, channelId.ToString()) != null) {
		channelId = (channelId + 1) % GetReceiveWindow();
		if (channelId == nextChannelId) {
			throw new EngineException(1020, "No channels available.");
		}
	}
	// The counter stays on the number just taken, not the next one; the following call finds that
	// number registered and moves on. E.g. with nextChannelId 0 and an empty table, the four
	// templates get 0, 1, 2 and 3.
	nextChannelId = channelId;
	LogInfo("Attempting to open \"session\" channel [" + channelId.ToString() + "].");
	ScpCommandBase channel = null;
	switch(kind) {
		case 0: channel = new ShellChannel(channelId.ToString()); break;
		case 1: channel = new ExecChannel(channelId.ToString()); break;
		case 2: channel = new ScpTransferSession(channelId.ToString()); break;
		case 3: channel = new SftpSession2(channelId.ToString()); break;
	}
	// The channel is registered in the channel table under its number as a string, which is the same key the
	// free-number search looks up.
	channel.Reopen(this);
	channel.d(channelId, GetMaxWindowSize(), GetMaxPacketSize());
	BufferPool.j(channels, channelId.ToString(), channel);
	return channel;
}
/// <summary>
/// After the base handling the owner's Connected event receives the status code and description.
/// </summary>
public override async System.Threading.Tasks.Task SendErrorAsync(int statusCode, string description) {
	await base.SendErrorAsync(statusCode, description);
	if (owner != null) {
		owner.FireConnected(statusCode, description);
	}
}
/// <summary>
/// The detail argument is not passed on to the owner.
/// </summary>
public override void NotifyReply(string connectionEvent, int statusCode, string description, string detail) {
	if (owner != null) {
		owner.FireConnectionStatus(connectionEvent, statusCode, description);
	}
}
/// <summary>
/// With SFTP selected the SFTP template gets OnDisconnected and U() before the owner's Disconnected
/// event fires.
/// </summary>
public override async System.Threading.Tasks.Task ForwardAsync(int statusCode, string description) {
	await base.ForwardAsync(statusCode, description);
	if (channelType == 3) {
		sftpChannel.OnDisconnected();
		sftpChannel.U();
	}
	if (owner != null) {
		owner.FireDisconnected(statusCode, description);
	}
}
/// <summary>
/// Reported as an error with an empty operation id and empty file names.
/// </summary>
public override void NotifyStatus(int errorCode, string description) {
	if (owner != null) {
		owner.FireError("", errorCode, description, "", "");
	}
}
public void r(string operationId, int errorCode, string description) {
	if (owner != null) {
		owner.FireError(operationId, errorCode, description, "", "");
	}
}
public void MA(int errorCode, string description) { NotifyStatus(errorCode, description); }
public void MN(string operationId, int errorCode, string description, string localFile, string remoteFile) {
	if (owner != null) {
		owner.FireError(operationId, errorCode, description, localFile, remoteFile);
	}
}
/// <summary>
/// The channel argument is not used; only the id and bytes reach the owner, as in W below.
/// </summary>
public void b(string channelId, ScpCommandBase channel, byte[] data) {
	if (owner != null) {
		owner.FireStderr(channelId, data);
	}
}
public void W(string channelId, ScpCommandBase channel, byte[] data) {
	if (owner != null) {
		owner.FireStdout(channelId, data);
	}
}
/// <summary>
/// Each ignored name is lowercased with the invariant culture and compared with string.Equals,
/// which is ordinal, to entry.d() as it stands. E.g. with "TMP" in the list, an entry whose d() is
/// "tmp" is neither stored nor reported, while one whose d() is "TMP" is kept.
/// </summary>
public void IX(string operationId, FtpListItem entry) {
	for (int i = 0; i < ignoredEntries.Length; i++) {
		if (entry.d().Equals(ignoredEntries[i].ToLower(CultureInfo.InvariantCulture))) {
			return;
		}
	}
	// Stored before the event, so a handler reading sl() already sees this entry.
	directoryEntries.Add(entry);
	if (owner != null) {
		owner.FireDirList(operationId, entry.W(), entry.d(), entry.J(), entry.T(), entry.m(), entry.x());
	}
}
public void MC(string operationId, int direction, string localFile, string remoteFile, string fileName) {
	if (owner != null) {
		owner.FireEndTransfer(operationId, direction, localFile, remoteFile, fileName);
	}
}
public void Q(string operationId, int direction, string localFile, string remoteFile, string fileName, string[] skip) {
	if (owner != null) {
		owner.FireStartTransfer(operationId, direction, localFile, remoteFile, fileName, skip);
	}
}
/// <summary>
/// The cancel array is new and not read afterwards; u passes the caller's array instead, so its
/// channel can see what the handler sets.
/// </summary>
public void T(string operationId, int direction, string localFile, string remoteFile, string fileName, long bytesTransferred, int percentDone, byte[] text) {
	if (owner != null) {
		bool[] cancel = new bool[1];
		owner.FireTransfer(operationId, direction, localFile, remoteFile, fileName, bytesTransferred, percentDone, text, cancel);
	}
}
public void u(string operationId, int direction, string localFile, string remoteFile, string fileName, long bytesTransferred, int percentDone, byte[] text, bool[] cancel) {
	if (owner != null) {
		owner.FireTransfer(operationId, direction, localFile, remoteFile, fileName, bytesTransferred, percentDone, text, cancel);
	}
}
public void d(string operationId, int statusCode, string description, int exitStatus) {
	// Removal runs under the table lock, the one RunOperation holds while it checks and adds an
	// exec entry, and before the event, so a handler no longer finds the id in ss().
	lock (pendingOperations) pendingOperations.Remove(operationId);
	if (owner != null) {
		owner.FireExecuteComplete(operationId, statusCode, description, exitStatus);
	}
}
public void s(string operationId, int statusCode, string description, string localFile, string remoteFile, string fileName) {
	// Every completion callback from here removes the entry before firing, so the handler no
	// longer finds the id in ss(); Hashtable.Remove of an id that is not present changes nothing.
	pendingOperations.Remove(operationId);
	if (owner != null) {
		owner.FireDownloadComplete(operationId, statusCode, description, localFile, remoteFile, fileName);
	}
}
public void v(string operationId, int statusCode, string description, string localFile, string remoteFile, string fileName) {
	pendingOperations.Remove(operationId);
	if (owner != null) {
		owner.FireUploadComplete(operationId, statusCode, description, localFile, remoteFile, fileName);
	}
}
public void O(string operationId, int statusCode, string description, string localFile, string remoteFile, string fileName) {
	pendingOperations.Remove(operationId);
	if (owner != null) {
		owner.FireAppendComplete(operationId, statusCode, description, localFile, remoteFile, fileName);
	}
}
public void Mf(string operationId, int statusCode, string description, string remoteFile, string fileName) {
	pendingOperations.Remove(operationId);
	if (owner != null) {
		owner.FireCreateFileComplete(operationId, statusCode, description, remoteFile, fileName);
	}
}
public void MA(string operationId, int statusCode, string description, string remoteFile, string fileName) {
	pendingOperations.Remove(operationId);
	if (owner != null) {
		owner.FireDeleteFileComplete(operationId, statusCode, description, remoteFile, fileName);
	}
}
public void MB(string operationId, int statusCode, string description, string remotePath) {
	pendingOperations.Remove(operationId);
	if (owner != null) {
		owner.FireListDirectoryComplete(operationId, statusCode, description, remotePath);
	}
}
public void Ml(string operationId, int statusCode, string description, string directory) {
	pendingOperations.Remove(operationId);
	if (owner != null) {
		owner.FireMakeDirectoryComplete(operationId, statusCode, description, directory);
	}
}
public void Me(string operationId, int statusCode, string description, string remotePath, string directory) {
	pendingOperations.Remove(operationId);
	if (owner != null) {
		owner.FireRemoveDirectoryComplete(operationId, statusCode, description, remotePath, directory);
	}
}
public void K(string operationId, int statusCode, string description, string remotePath, string oldName, string newName) {
	pendingOperations.Remove(operationId);
	if (owner != null) {
		owner.FireRenameFileComplete(operationId, statusCode, description, remotePath, oldName, newName);
	}
}
public void MQ(string operationId, int statusCode, string description, string remotePath, string fileName) {
	pendingOperations.Remove(operationId);
	if (owner != null) {
		owner.FireUpdateFileAttributesComplete(operationId, statusCode, description, remotePath, fileName);
	}
}
// The names the channels (ScpTransferSession, ShellChannel, ExecChannel, SftpSession2) call.
public string lp() { return pX(); }
public bool Ml() { return uY(); }
public void RM(string message) { LogInfo(message); }
// CloseStreamAfterTransfer: whether a stream the caller handed in is closed after its transfer.
public bool MG() { return isSecure; }
public bool ShouldCloseStream() { return MG(); }
public System.Threading.Tasks.Task u(ScpCommandBase channel, string service, string parameter) { return StartServiceAsync(channel, service, parameter); }
public System.Threading.Tasks.Task c(ScpCommandBase channel, string terminalType, int width, int height, bool usePixels, string modes) { return RequestTerminalAsync(channel, terminalType, width, height, usePixels, modes); }
public void J(SftpPacket packet, bool outgoing) { n(packet, outgoing); }
public void R(int errorCode, string description) { NotifyStatus(errorCode, description); }
/// <summary>
/// The log level is dropped; every message goes to LogInfo.
/// </summary>
public void FireLog(int logLevel, string message) { LogInfo(message); }
public void S(string operationId, int errorCode, string description) { r(operationId, errorCode, description); }
public void O(string operationId, int errorCode, string description, string localFile, string remoteFile) { MN(operationId, errorCode, description, localFile, remoteFile); }
public void FireError(string operationId, int errorCode, string description, string localFile, string remoteFile) { MN(operationId, errorCode, description, localFile, remoteFile); }
public void ReportError(string operationId, int errorCode, string description, string localFile, string remoteFile) { MN(operationId, errorCode, description, localFile, remoteFile); }
public void r(string operationId, ScpCommandBase channel, byte[] data) { b(operationId, channel, data); }
public void M(string operationId, int direction, string localFile, string remoteFile, string remotePath, string[] filePermissions) { Q(operationId, direction, localFile, remoteFile, remotePath, filePermissions); }
public void FireTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath, string[] filePermissions) { Q(operationId, direction, localFile, remoteFile, remotePath, filePermissions); }
public void K(string operationId, int direction, string localFile, string remoteFile, string remotePath) { MC(operationId, direction, localFile, remoteFile, remotePath); }
public void FireEndTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath) { MC(operationId, direction, localFile, remoteFile, remotePath); }
/// <summary>
/// The forms without a cancel array reach T, which gives the handler no way to cancel; those with
/// one reach u.
/// </summary>
public void i(string operationId, int direction, string localFile, string remoteFile, string remotePath, long bytesTransferred, int percentDone, byte[] text) { T(operationId, direction, localFile, remoteFile, remotePath, bytesTransferred, percentDone, text); }
public void M(string operationId, int direction, string localFile, string remoteFile, string remotePath, long bytesTransferred, int percentDone, byte[] text, bool[] cancel) { u(operationId, direction, localFile, remoteFile, remotePath, bytesTransferred, percentDone, text, cancel); }
public void FireTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath, long bytesTransferred, int percentDone, byte[] text, bool[] cancel) { u(operationId, direction, localFile, remoteFile, remotePath, bytesTransferred, percentDone, text, cancel); }
public void OnTransferProgress(string operationId, int direction, string localFile, string remoteFile, string remotePath, long bytesTransferred, int percentDone, byte[] text, bool[] cancel) { u(operationId, direction, localFile, remoteFile, remotePath, bytesTransferred, percentDone, text, cancel); }
/// <summary>
/// Exec, download, upload and append completions reach d, s, v and O, which remove the pending
/// entry before firing the owner's event.
/// </summary>
public void b(string operationId, int errorCode, string description, int exitStatus) { d(operationId, errorCode, description, exitStatus); }
public void I(string operationId, int errorCode, string description, string localFile, string remoteFile, string remotePath) { s(operationId, errorCode, description, localFile, remoteFile, remotePath); }
public void FireTransferComplete(string operationId, int errorCode, string description, string localFile, string remoteFile, string remotePath) { s(operationId, errorCode, description, localFile, remoteFile, remotePath); }
public void B(string operationId, int errorCode, string description, string localFile, string remoteFile, string remotePath) { v(operationId, errorCode, description, localFile, remoteFile, remotePath); }
public void l(string operationId, int errorCode, string description, string localFile, string remoteFile, string remotePath) { O(operationId, errorCode, description, localFile, remoteFile, remotePath); }
public void ReportDelete(string operationId, int errorCode, string description, string remoteFile, string remotePath) { MA(operationId, errorCode, description, remoteFile, remotePath); }
public void ReportRename(string operationId, int errorCode, string description, string remoteFile, string remotePath, string newName) { K(operationId, errorCode, description, remoteFile, remotePath, newName); }
public void FireSetAttributesComplete(string operationId, int errorCode, string description, string remoteFile, string remotePath) { MQ(operationId, errorCode, description, remoteFile, remotePath); }
public void FireMakeDirectoryComplete(string operationId, int errorCode, string description, string directory) { Ml(operationId, errorCode, description, directory); }
public void FireRemoveDirectoryComplete(string operationId, int errorCode, string description, string directory, string remotePath) { Me(operationId, errorCode, description, directory, remotePath); }
	}
}
