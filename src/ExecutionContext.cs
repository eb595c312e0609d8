using System;
using System.Collections;
using System.Globalization;
using nsoftware.RaldaRix;
using SshClient;
namespace SshClient {
	internal sealed class ExecutionContext: IAuthSettings, jGj {
		private bool scpClosed = false;
		private bool sftpClosed = false;
		private int channelType = 0;
		 private Hashtable pendingOperations = new Hashtable();
		private int operationCounter = 0;
		private jGA shellChannel = null;
		private jGZ execChannel = null;
		private ScpSession scpChannel = null;
		private jwA sftpChannel = null;
		private bool checkResult = false;
		private jGb fileAttributes = null;
		private ByteQueue directoryEntries = new ByteQueue();
		private string[] ignoredEntries = new string[0];
		private jpi owner = null;
/// <summary>
/// All four template channels are opened up front, so a new context holds four channel numbers
/// before any operation runs.
/// </summary>
public ExecutionContext(object component, object settings): base(component, settings) {
	if (component is jpi) {
	owner = (jpi)component;
	}
	shellChannel = (jGA)OpenChannel(0);
	execChannel = (jGZ)OpenChannel(1);
	scpChannel = (ScpSession)OpenChannel(2);
	sftpChannel = (jwA)OpenChannel(3);
	}
public void W(int type) {
	channelType = type;
}
public void c(string mode) {
	scpChannel.SetFileMode(mode);
}
public void n(long offset) {
	sftpChannel.d(offset);
}
public bool U() {
	return scpClosed;
}
public int g() {
	return channelType;
}
/// <summary>
/// Ids combine this context's hash code with a running counter, for example "43942917.3" for the
/// third id. The counter is never reset, so ids from one context do not repeat until it overflows.
/// </summary>
public string pX() {
	operationCounter++;
	return GetHashCode().ToString() + "." + operationCounter.ToString();
}
public long c() {
	return sftpChannel.y();
}
public string x() {
	return scpChannel.GetFileMode();
}
public string a() {
	return ((jGD)shellChannel).L();
}
public void d(string command) {
	cx(command);
}
public void L(string command) {
	d(command);
}
public void x(bool overwrite) {
	if (channelType == 2) {
		scpChannel.SetOverwrite(overwrite);
	}
	if (channelType == 3) {
		sftpChannel.n(overwrite);
	}
}
public void y(string localPath) {
	if (channelType == 2) {
		scpChannel.SetLocalPath(localPath);
	}
	if (channelType == 3) {
		sftpChannel.b(localPath);
	}
}
public void g(string remotePath) {
	S(remotePath);
}
public void S(string remotePath) {
	if (channelType == 2) {
		scpChannel.SetRemoteDirectory(remotePath);
	}
	if (channelType == 3) {
		RunOperation(9, remotePath);
	}
}
public string E() {
	return k();
}
public void V(string fileName) {
	if (channelType == 2) {
		scpChannel.SetFileName(fileName);
	}
	if (channelType == 3) {
		sftpChannel.L(fileName);
	}
}
public bool d() {
	if (channelType == 2) {
		return scpChannel.IsOverwrite();
	}
	else if (channelType == 3) {
		return sftpChannel.E();
	}
	return false;
}
public string y() {
	if (channelType == 2) {
		return scpChannel.GetLocalPath();
	}
	else if (channelType == 3) {
		return sftpChannel.x();
	}
	return "";
}
public string k() {
	if (channelType == 2) {
		return scpChannel.GetRemoteDirectory();
	}
	else if (channelType == 3) {
		// Reading the SFTP remote directory may open the SFTP channel when connected, so the
		// server-resolved path can be returned.
		if(uY() && !((SessionBase2)sftpChannel).x()) sftpChannel.wR(this);
		return sftpChannel.m();
	}
	return "";
}
public string sh() {
	if (channelType == 2) {
		return scpChannel.GetFileName();
	}
	else if (channelType == 3) {
		return sftpChannel.P();
	}
	return "";
}
public void P(byte[] data) {
	// In shell mode the shared shell channel is opened on first use. Any other type sends through
	// the exec channel, and that channel is not opened here.
	if (channelType == 0 && !((SessionBase2)shellChannel).x()) {
		shellChannel.wR(this);
	}
	jGD selected;
	if (channelType != 0) selected = execChannel; else selected = shellChannel;
	jGD channel = selected;
	// An open channel receives the bytes directly. Otherwise ww holds them for the channel to use
	// once it is opened.
	if (channel.x()) {
		
		channel.V(data, 0, data.Length);
	}
	else {
		channel.ww(data);
	}
}
public void T(byte[] data) {
	P(data);
}
public void q(string text) {
	P(ArrayHelper.Pj(text, ((IEngineBase)this).H()));
}
public Hashtable ss() {
	return pendingOperations;
}
public void k(jGb attributes) {
	fileAttributes = attributes;
}
/// <summary>
/// Fetches attributes synchronously into fileAttributes, replacing any value set through k.
/// </summary>
public void st() {
	RequireChannelType(3);
	RunOperation(17, null);
}
public jGb sU() {
	st();
	return fileAttributes;
}
public bool sg() {
	RequireChannelType(3);
	// Returns false without connecting when the session is not up.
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
public override void Xz() {
	base.Xz();
	shellChannel.pY();
	execChannel.pY();
	scpChannel.Reset();
	sftpChannel.pY();
}
/// <summary>
/// Handles a named setting. When c() is true the value is read and returned; otherwise it is
/// written and an empty string is returned. Action names such as Download and Upload run the
/// operation. Unknown names go to the base class.
/// </summary>
protected internal override string XO(jSN setting) {
	if (setting.E("ShellPrompt")) {
		if (setting.c()) {
			return ArrayHelper.Oh(shellChannel.d());
		}
		shellChannel.sh(ArrayHelper.OS(setting.m()));
	}
	else if (setting.E("ShellPromptExpression")) {
		if (setting.c()) {
			return shellChannel.L();
		}
		shellChannel.st(setting.m());
	}
	else if (setting.E("UseTerminal")) {
		if (setting.c()) {
			return shellChannel.n().ToString();
		}
		shellChannel.U(setting.b());
	}
	else if (setting.E("TerminalType")) {
		if (setting.c()) {
			return shellChannel.P();
		}
		shellChannel.ss(setting.J());
	}
	else if (setting.E("ExtraUserPrompt")) {
		if (setting.c()) {
			return ArrayHelper.Oh(shellChannel.a());
		}
		shellChannel.E(ArrayHelper.OS(setting.m()));
	}
	else if (setting.E("ExtraUser")) {
		if (setting.c()) {
			return ArrayHelper.Oh(shellChannel.c());
		}
		shellChannel.d(ArrayHelper.OS(setting.m()));
	}
	else if (setting.E("ExtraPasswordPrompt")) {
		if (setting.c()) {
			return ArrayHelper.Oh(shellChannel.i());
		}
		shellChannel.y(ArrayHelper.OS(setting.m()));
	}
	else if (setting.E("ExtraPassword")) {
		if (setting.c()) {
			return ArrayHelper.Oh(shellChannel.H());
		}
		shellChannel.k(ArrayHelper.OS(setting.m()));
	}
	else if (setting.E("UpdateTerminalSize") && setting.c()) {
		// The terminal size is sent only when a terminal is in use. The shell channel is opened
		// first if needed.
		if (shellChannel.n()) {
			if (!((SessionBase2)shellChannel).x()) shellChannel.wR(this);
			U(shellChannel, shellChannel.m(), shellChannel.S(), shellChannel.g());
		}
	}
	else if (setting.E("StripANSI")) {
		if (setting.c()) {
			return shellChannel.x() != null ? "True" : "False";
		}
		// ANSI stripping is on exactly when a filter object is present, and clearing it turns
		// stripping off.
		if(setting.b()) shellChannel.sU(new jGx()); else shellChannel.sU(null);
	}
	else if (setting.E("CommandEOL")) {
		jGD selected;
		if (channelType != 0) selected = execChannel; else selected = shellChannel;
		jGD channel = selected;
		if (setting.c()) {
			// CommandEOL applies to the exec channel for every type except 0. The same selection
			// is used by StdInFile.
			return channel.r();
		}
		channel.wh(setting.m());
	}
	else if (setting.E("TerminalModes")) {

		if (setting.c()) {
			// Terminal modes are stored as opcode/value pairs ended by a zero opcode. They are
			// read back as a comma list, for example pairs (3,127) and (4,21) give "3=127,4=21".
			SftpPacket modes = new SftpPacket(shellChannel.J());
			byte opcode = 0;
			jLU builder = new jLU();
			while ((opcode = modes.k()) != 0) {
				if (builder.W() > 0) {
					builder.wu(",");
				}
				builder.wu(opcode.ToString() + "=" + modes.i().ToString());
			}

			return builder.J();
		}
		// Text input is the same comma list. Parsing stops at a zero opcode, and a zero terminator
		// is always appended. Malformed numbers raise the exceptions of byte.Parse or int.Parse.
		string[] pairs = ArrayHelper.m(setting.m(), ",", true);
		SftpPacket encoded = new SftpPacket();
			for (int i = 0; i < pairs.Length; i++) {
			string[] pair = ArrayHelper.m(pairs[i], "=", true);
			byte mode = byte.Parse(pair[0]);
			if (mode == ((byte) 0)) {
				break;
			}
			encoded.Z(mode);
			encoded.uX(int.Parse(pair[1]));
		}
		encoded.V(0);
		shellChannel.a(encoded.V());
	}
	else if (setting.E("EncodedTerminalModes")) {
		if (setting.c()) {
			return ArrayHelper.Oh(shellChannel.J());
		}
		shellChannel.a(ArrayHelper.OS(setting.m()));
	}
	else if (setting.E("TerminalWidth")) {
		if (setting.c()) {
			return shellChannel.m().ToString();
		}
		shellChannel.c(setting.x());
	}
	else if (setting.E("TerminalHeight")) {
		if (setting.c()) {
			return shellChannel.S().ToString();
		}
		shellChannel.x(setting.x());
	}
	else if (setting.E("TerminalUsePixel")) {
		if (setting.c()) {
			return shellChannel.g().ToString();
		}
		shellChannel.g(setting.b());
	}
	else if (setting.E("StdInFile") && !setting.c()) {
		jGD selected;
		if (channelType != 0) selected = execChannel; else selected = shellChannel;
		jGD channel = selected;
		channel.wY(setting.m());
	}
	else if (setting.E("CommandHasExited") && setting.c()) {
		return execChannel.b().ToString();
	}
	else if (setting.E("CloseStdIn")) {
		// The session is processed even when closing stdin throws, so pending events still get
		// delivered.
		try {
			execChannel.H();
		}
		finally {
			XA();
		}
	}
	else if (setting.E("RecursiveMode")) {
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
			return scpChannel.IsContinueOnError().ToString();
		}
		scpChannel.SetContinueOnError(setting.b());
	}
	else if (setting.E("ServerResponseWindow")) {
		if (setting.c()) {
			return scpChannel.GetKeepAliveInterval().ToString();
		}
		scpChannel.SetKeepAliveInterval(setting.x());
	}
	else if (setting.E("LastModifiedTime") && setting.c()) {
		return scpChannel.GetAccessTimeText();
	}
	else if (setting.E("LastAccessedTime") && setting.c()) {
		return scpChannel.GetModificationTimeText();
	}
	else if (setting.E("PreserveFileTime")) {
		if (setting.c()) {
			if (channelType == 2) return scpChannel.IsPreserveTimes().ToString();
			if (channelType == 3) return sftpChannel.c().ToString();
		}
		if (channelType == 2) scpChannel.SetPreserveTimes(setting.b());
		if (channelType == 3) sftpChannel.gg(setting.b());
	}
	else if (setting.E("FileTimeFormat")) {
		if (setting.c()) {
			return sftpChannel.jE();
		}
		sftpChannel.gf(setting.J());
	}
	else if (setting.E("TransferMode")) {
		if (setting.c()) {
			return sftpChannel.jH().ToString();
		}
		sftpChannel.S(setting.x());
	}
	else if (setting.E("DisableRealPath")) {
		if (setting.c()) {
			return (!sftpChannel.r()).ToString();
		}
		sftpChannel.gS(!setting.b());
	}
	else if (setting.E("MaxFileData")) {
		if (setting.c()) {
			return sftpChannel.jx().ToString();
		}
		sftpChannel.J(setting.x());
	}
	else if (setting.E("ProtocolVersion")) {
		if (setting.c()) {
			return sftpChannel.jt().ToString();
		}
		sftpChannel.m(setting.x());
	}
	else if (setting.E("IgnoreFileMaskCasing")) {
		if (setting.c()) {
			return sftpChannel.b().ToString();
		}
		sftpChannel.gw(setting.b());
	}
	else if (setting.E("TransferredDataLimit")) {
		if (setting.c()) {
			return sftpChannel.jy().ToString();
		}
		sftpChannel.gi(setting.k());
	}
	else if (setting.E("ResetRemotePath")) {
		if (setting.c()) {
			return sftpChannel.m();
		}
		sftpChannel.P(setting.m());
	}
	else if (setting.E("LocalEOL")) {
		if (setting.c()) {
			return sftpChannel.V();
		}
		sftpChannel.c(setting.J());
	}
	else if (setting.E("ServerEOL")) {
		if (setting.c()) {
			return sftpChannel.F();
		}
		sftpChannel.H(setting.J());
	}
	else if (setting.E("RealTimeUpload")) {
		if (setting.c()) {
			return sftpChannel.n().ToString();
		}
		sftpChannel.gn(setting.b());
	}
	else if (setting.E("RealTimeUploadAgeLimit")) {
		if (setting.c()) {
			return sftpChannel.jP().ToString();
		}
		sftpChannel.gH(setting.x());
	}
	else if (setting.E("IgnoreEntries")) {
		if (setting.c()) {
			return ArrayHelper.Py(ignoredEntries, ",");
		}
		ignoredEntries = ArrayHelper.d(setting.m(), ",", true, false);
	}
	else if (setting.E("NegotiatedProtocolVersion") && setting.c()) {
		return sftpChannel.jn().ToString();
	}
	else if (setting.E("AllowBackslashInName")) {
		if (setting.c()) {
			return sftpChannel.H().ToString();
		}
		sftpChannel.g(setting.b());
	}
	else if (setting.E("ReadLink") && !setting.c()) {
		return sftpChannel.y(setting.m(), false);
	}
	else if (setting.E("MaxOutstandingPackets")) {
		if (setting.c()) {
			return sftpChannel.jA().ToString();
		}
		sftpChannel.gc(setting.x());
	}
	else if (setting.E("FileMaskDelimiter")) {
		if (setting.c()) {
			return sftpChannel.U();
		}
		sftpChannel.gJ(setting.J());
	}
	else if (setting.E("GetSymLinkAttrs")) {
		if (setting.c()) {
			return sftpChannel.L().ToString();
		}
		// The value is written and the attributes refreshed only when it actually changes.
		if (!(sftpChannel.L() == setting.b())) {
			sftpChannel.gm(setting.b());
			sftpChannel.jO();
		}
	}
	else if (setting.E("AttrAccessTime") && setting.c()) {
		return sftpChannel.jc() == null ? "" : jGc.H(sftpChannel.jc().jzi, sftpChannel.jE(), "MM/dd/yyyy HH:mm:ss");
	}
	else if (setting.E("AttrCreationTime") && setting.c()) {
		return sftpChannel.jc() == null ? "" : jGc.H(sftpChannel.jc().A, sftpChannel.jE(), "MM/dd/yyyy HH:mm:ss");
	}
	else if (setting.E("AttrFileType") && setting.c()) {
		string result;
		if (sftpChannel.jc() != null) result = sftpChannel.jc().jzd.ToString(); else result = "-1";
		return result;
	}
	else if (setting.E("AttrGroupId") && setting.c()) {
		return sftpChannel.jc() == null ? "" : sftpChannel.jc().j;
	}
	else if (setting.E("AttrLinkCount") && setting.c()) {
		string result;
		if (sftpChannel.jc() != null) result = sftpChannel.jc().jzm.ToString(); else result = "-1";
		return result;
	}
	else if (setting.E("AttrOwnerId") && setting.c()) {
		return sftpChannel.jc() == null ? "" : sftpChannel.jc().t;
	}
	else if (setting.E("AttrPermission") && setting.c()) {
		string result;
		if (sftpChannel.jc() != null) result = sftpChannel.jc().jzh.ToString(); else result = "-1";
		return result;
	}
	else if (setting.E("SftpServerExec")) {
		if (setting.c()) return sftpChannel.jj();
		sftpChannel.x(setting.J());
	}
	else if (setting.E("Append") && setting.c()) {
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
		return base.XO(setting);
	}
	return "";
}
public string sc() {
	RequireChannelType(3);
	return RunOperation(31, null);
}
public void sQ() {
	RequireChannelType(3);
		RunOperation(30, null);
}
public void a(string fileName) {
	RequireChannelType(3);
	// An empty name throws 1107. A null name would fail on Length before reaching that check.
	if (fileName.Length == 0) {
		string message = "You must set RemoteFile before attempting a download or upload.";
		throw new EngineException(1107, message);
	}
		RunOperation(10, fileName);
}
public string i(string fileName) {
	RequireChannelType(3);
	if (fileName.Length == 0) {
		string message = "You must set RemoteFile before attempting a download or upload.";
		throw new EngineException(1107, message);
	}
		return RunOperation(11, fileName);
}
public void E(string fileName) {
	RequireChannelType(3);
		RunOperation(12, fileName);
}
public string r(string fileName) {
	RequireChannelType(3);
	return RunOperation(13, fileName);
}
public void sx() {
	RequireChannelType(2, 3);
	if (channelType == 2) {
		// SCP validation reports problems through the Error event and returns without throwing.
		// SFTP validation throws instead.
		if (scpChannel.GetSourceFile() == null && ArrayHelper.OV(scpChannel.GetLocalPath())) {
			MA(1101, "You must set LocalFile or DownloadStream before attempting to download.");
		}
		else if (ArrayHelper.OV(scpChannel.GetFileName()) && ArrayHelper.OV(scpChannel.GetRemoteDirectory())) {
			MA(1101, "You must set RemoteFile or RemotePath before attempting a download or upload.");
		}
		else RunOperation(5, null);
	}
	else if (channelType == 3) {
		// SFTP transfers only require RemoteFile to be set.
		if (ArrayHelper.OV(sftpChannel.P())) {
			string message = "You must set RemoteFile before attempting a download or upload.";
			throw new EngineException(1107, message);
		}
		RunOperation(26, null);
	}
}
public string sB() {
	RequireChannelType(2, 3);
	if (channelType == 2) {
		if (scpChannel.GetSourceFile() == null && ArrayHelper.OV(scpChannel.GetLocalPath())) {
			MA(1101, "You must set LocalFile or DownloadStream before attempting to download.");
			return "";
		}
		else if (ArrayHelper.OV(scpChannel.GetFileName()) && ArrayHelper.OV(scpChannel.GetRemoteDirectory())) {
			MA(1101, "You must set RemoteFile or RemotePath before attempting a download or upload.");
			return "";
		}
		else return RunOperation(6, null);
	}
	else if (channelType == 3) {
		if (ArrayHelper.OV(sftpChannel.P())) {
			string message = "You must set RemoteFile before attempting a download or upload.";
			throw new EngineException(1107, message);
		}
		return RunOperation(27, null);
	}
	return "";
}
public void sv() {
	RequireChannelType(3);
	// An empty RemotePath is rejected only once the SFTP channel is open. Before that, the listing
	// proceeds and the path is resolved when the channel opens.
	if (((SessionBase2)sftpChannel).x() && sftpChannel.m().Length == 0) {
		throw new EngineException(1106, "You must set RemotePath before attempting to list the directory.");
	}
	RunOperation(24, null);
}
public string sa() {
	RequireChannelType(3);
	if (((SessionBase2)sftpChannel).x() && sftpChannel.m().Length == 0) {
		throw new EngineException(1106, "You must set RemotePath before attempting to list the directory.");
	}
	return RunOperation(25, null);
}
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
	if (channelType == 2) {
		scpChannel.SetSourceFile(stream);
	}
	else if (channelType == 3) {
		sftpChannel.ga(stream);
	}
}
/// <summary>
/// Attributes must have been fetched or set first, otherwise error 1100 is thrown.
/// </summary>
public void sE() {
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
	RequireChannelType(2, 3);
	if (channelType == 2) {
		if (ArrayHelper.OV(scpChannel.GetFileName()) && ArrayHelper.OV(scpChannel.GetRemoteDirectory())) {
			MA(1101, "You must set RemoteFile or RemotePath before attempting a download or upload.");
		}
		else if (scpChannel.GetInputStream() == null && ArrayHelper.OV(scpChannel.GetLocalPath())) {
			MA(1101, "You must set LocalFile or DownloadStream before attempting to download.");
		}
		else RunOperation(7, null);
	}
	else if (channelType == 3) {
		if (ArrayHelper.OV(sftpChannel.P())) {
			string message = "You must set RemoteFile before attempting a download or upload.";
			throw new EngineException(1107, message);
		}
		RunOperation(28, null);
	}
}
public string sI() {
	RequireChannelType(2, 3);
	if (channelType == 2) {
		if (ArrayHelper.OV(scpChannel.GetFileName()) && ArrayHelper.OV(scpChannel.GetRemoteDirectory())) {
			MA(1101, "You must set RemoteFile or RemotePath before attempting a download or upload.");
			return "";
		}
		else if (scpChannel.GetInputStream() == null && ArrayHelper.OV(scpChannel.GetLocalPath())) {
			MA(1101, "You must set LocalFile or DownloadStream before attempting to download.");
			return "";
		}
		else return RunOperation(8, null);
	}
	else if (channelType == 3) {
		if (ArrayHelper.OV(sftpChannel.P())) {
			string message = "You must set RemoteFile before attempting a download or upload.";
			throw new EngineException(1107, message);
		}
		return RunOperation(29, null);
	}
	return "";
}
public void cL(StreamHandle stream) {
	if (channelType == 2) {
		scpChannel.SetInputStream(stream);
	}
	else if (channelType == 3) {
		sftpChannel.ge(stream);
	}
}
public void cx(string command) {
	RequireChannelType(0, 1);
	// An empty command is ignored without error, but only after the channel-type check.
	if (ArrayHelper.OV(command)) return;
	if (channelType == 0) {
			RunOperation(1, command);
	}
	if (channelType == 1) {
			RunOperation(3, command);
	}
}
public string cy(string command) {
	RequireChannelType(0, 1);
	if (ArrayHelper.OV(command)) return "";
	else if (channelType == 0) {
		return RunOperation(2, command);
	}
	else if (channelType == 1) {
		string operationId = RunOperation(4, command);
		// After an asynchronous exec starts, its clone keeps its own copy of the input settings.
		// They are then cleared on the shared exec channel so the next command does not reuse
		// them.
		execChannel.wY("");
		execChannel.ww(null);
		return operationId;
	}
	return "";
}
/// <summary>
/// Runs one numbered operation under the session lock, so the channel state, lazy connect and
/// pending table change together. Even codes 2, 4, 6, 8 and odd SFTP codes 11–31 are the
/// asynchronous variants. They return an id that a completion callback later removes from
/// pendingOperations.
/// </summary>
private string RunOperation(int operation, object argument) {
	jGA shell = null;
	jGZ exec = null;
	ScpSession scp = null;
	jwA sftp = null;
	string operationId = "";
	SessionBase2 channel = null;
	lock(ikg) {

 
	// Every operation except 9 (setting the remote path) connects first if the session is not
	// connected. Changing RemotePath therefore never opens a connection by itself.
	if (operation != 9 && !uY()) uf(true);
	// Codes 9 through 31 are SFTP operations. The shared SFTP channel is opened lazily, only once
	// the session is connected and only if it is not open already.
	if (operation >= 9 && operation <= 31 && !((SessionBase2)sftpChannel).x() && uY()) sftpChannel.wR(this);
	switch(operation) {
		case 1:
            shell = shellChannel;
            shell.wp((string)argument);
            if (!((SessionBase2)shell).x()) shell.wR(this);
			shell.gn(); break;
		case 2:
			// The asynchronous shell runs on a fresh channel that copies the template's settings.
			// This lets several commands run at once without disturbing the shared shell channel.
			shell = (jGA)OpenChannel(0);
			shell.Xe(shellChannel);
			shell.wp((string)argument);
			// Marks the cloned channel as asynchronous. The order matters: settings are copied and
			// the command set before the channel is opened.
			shell.q(true);
			if (!((SessionBase2)shell).x()) shell.wR(this);
			operationId = shell.gn();
			channel = shell;
		break;
		case 3:
			exec = execChannel;
			exec.wp((string)argument);
			if (!exec.x()) exec.wR(this);
			exec.E(); break;
		case 4:
			// Same cloning pattern as case 2, applied to the exec channel.
			exec = (jGZ)OpenChannel(1);
			exec.Xe(execChannel);
			exec.wp((string)argument);
			exec.q(true);
			if (!exec.x()) exec.wR(this);
			operationId = exec.E();
			channel = exec;
		break;
		case 5:
			scp = scpChannel;
			scp.BuildCommand(true);
			if (!((SessionBase2)scp).x()) scp.StartCommand(this);
			scp.RunDownload(); break;
		case 6:
			// Asynchronous SCP copies the template session, then builds the command for download
			// (true) or upload (false) before starting it.
			scp = (ScpSession)OpenChannel(2);
			scp.CopyFrom(scpChannel);
			scp.BuildCommand(true);
			scp.q(true);
			if (!((SessionBase2)scp).x()) scp.StartCommand(this);
			operationId = scp.RunDownload();
			channel = scp;
		break;
		case 7:
			scp = scpChannel;
			scp.BuildCommand(false);
			if (!((SessionBase2)scp).x()) scp.StartCommand(this);
			scp.RunUpload(); break;
		case 8:
			scp = (ScpSession)OpenChannel(2);
			scp.CopyFrom(scpChannel);
			scp.BuildCommand(false);
			scp.q(true);
			if (!((SessionBase2)scp).x()) scp.StartCommand(this);
			operationId = scp.RunUpload();
			channel = scp;
		break;
		case 9:
			sftp = sftpChannel;
			sftp.gR((string)argument);
			// A new remote path invalidates any previously listed entries, so the cached listing
			// is dropped.
			directoryEntries.Clear(); break;
		case 10:
		case 11:
            sftp = sftpChannel;
            sftp.L((string)argument);
            operationId = sftp.gb(operation == 11);
            channel = sftp;
			break;
		case 12:
		case 13:
            sftp = sftpChannel;
            sftp.L((string)argument);
            operationId = sftp.gx(operation == 13);
            channel = sftp;
			break;
		case 14:
		case 15:
            sftp = sftpChannel;
            operationId = sftp.n((string)argument, operation == 15);
            channel = sftp;
			break;
		case 16:
			sftp = sftpChannel;
			checkResult = sftp.mn(false);
			break;
		case 17:
			sftp = sftpChannel;
			fileAttributes = sftp.mm(false);
			break;
		case 18:
		case 19:
            sftp = sftpChannel;
            operationId = sftp.d(fileAttributes, operation == 19);
            channel = sftp;
			break;
		case 20:
		case 21:
            sftp = sftpChannel;
            operationId = sftp.L((string)argument, operation == 21);
            channel = sftp;
			break;
		case 22:
		case 23:
            sftp = sftpChannel;
            operationId = sftp.x((string)argument, operation == 23);
            channel = sftp;
			break;
		case 24:
		case 25:
			sftp = sftpChannel;
			// Listing results accumulate through IX, so the list is cleared before each listing
			// starts.
			directoryEntries.Clear();
            operationId = sftp.ma(operation == 25);
            channel = sftp; 
			break;
		case 26:
		case 27:
            sftp = sftpChannel;
            operationId = sftp.mv(operation == 27);
            channel = sftp;
			break;
		case 28:
		case 29:
		case 30:
		case 31:
            sftp = sftpChannel;
            // The first flag is true for 28 and 29, the second for 29 and 31. Example: 29 gives
            // (true, true), 30 gives (false, false).
            operationId = sftp.g(operation == 28 || operation == 29, operation == 31 || operation == 29);
            channel = sftp;
			break;
	}
	// Only operations that produced a non-empty id on a channel are tracked. Synchronous calls
	// leave operationId empty, so they never enter pendingOperations.
	if (channel != null && !ArrayHelper.OV(operationId)) {
		QueuedItem item = new QueuedItem(operationId, channel);
		BufferPool.W(pendingOperations, operationId, item);
	}
	}
 
	return operationId;
}
/// <summary>
/// A missing or already finished id does nothing. SFTP operations share one channel, so they are
/// canceled by id on it. Other kinds have their own channel, which is failed with code 1040.
/// </summary>
public void cg(string operationId) {
	QueuedItem item = (QueuedItem) BufferPool.r(pendingOperations, operationId);
	if (item != null) {
		if (item.session is jwA) {
			sftpChannel.gL(operationId);
		}
		else {
			item.session.S(1040, "Operation has been canceled.");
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
/// Passing -1 as the alternative means only one type is accepted. The message then names just that
/// type.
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
public void n(SftpPacket packet, bool outgoing) {
	// Packet logging happens only when the log level is above 1. A level above 2 passes the extra
	// flag to the packet formatter.
	if (Xf() > 1) {
		Me(Xf(), jwK.S(packet, outgoing, Xf() > 2, ((IAlgorithmSettings)this).E()), "Info");
	}
}
protected internal override void Yz() {
	base.Yz();
	// After the base reset, the four template channels are put back into the channel table under
	// their own ids. Otherwise later lookups would not find them.
	BufferPool.W(jmx, ((ChannelCommand)shellChannel).r(), shellChannel);
	BufferPool.W(jmx, ((ChannelCommand)execChannel).r(), execChannel);
	BufferPool.W(jmx, ((ChannelCommand)scpChannel).r(), scpChannel);
	BufferPool.W(jmx, ((ChannelCommand)sftpChannel).r(), sftpChannel);
}
/// <summary>
/// Closing is done once per channel type. The flag is checked and set under the lock, and waiters
/// are woken, so a second call returns at once.
/// </summary>
public override void XQ() {
	if (channelType == 2) {
		lock(ikg) {
			if (scpClosed)
				return;
			scpClosed = true;
			BufferPool.W(ikg);
		}
		jj();
	}
	else if (channelType == 3) {
		// SFTP closing is skipped when not connected.
		if (!uY()) return;
		lock(ikg) {
			if (sftpClosed)
				return;
			sftpClosed = true;
			BufferPool.W(ikg);
		}
		base.Xs();
	}
	else {
		Xs();
	}
}
/// <summary>
/// Pumps incoming data once. A failure from uM is not thrown here; it is passed to every channel so
/// each can report it.
/// </summary>
public override void Xv() {
	EngineException error = null;
	try {
		uM(0);
	}
	catch (EngineException ex) {
		error = ex;
	}
	Hashtable channels = cG();
	ByteQueue finished = new ByteQueue();
	IEnumerator keys = BufferPool.d(jmx);

	while (keys.MoveNext()) {
		string key = (string)keys.Current;
		SessionBase2 channel = (SessionBase2) BufferPool.r(channels, key);
		if (error != null)
			channel.S(error.i(), error.c());
		if (channel is jGZ) {
			if (channel != null && channel.U() && channel.q() != 0) {
				channel.pu();
			}
		}
		else if (channel is jGA) {
			if (channel != null && channel.U()) {
				channel.pu();
			}
		}
		else if (channel is ScpSession) {
			if (channel != null && channel.U()) {
				channel.pu();
				// A finished SCP channel that is no longer open is collected. It is removed from
				// jmx only after the loop, so the table is not changed while it is being
				// enumerated.
				if (channel.cs() && !channel.x())
					finished.Add(channel.r());
			}
		}
		else if (channel is jwA) {
			if (channel != null && !channel.cs()) {
				channel.pu();
			}
		}
	}
	// Removal runs from the end of the list, so entries still to be visited keep their positions.
	for (int i = finished.Count - 1; i >= 0; i--) {
		jmx.Remove(finished[i]);
	}
}
/// <summary>
/// Every pending operation is canceled first. Events are then pumped until each completion callback
/// has removed its entry, and only then does the base close run. If a callback never fires, this
/// loop does not end.
/// </summary>
public override void XQ(bool immediate) {
	if (BufferPool.x(pendingOperations) > 0) {
		IEnumerator keys = BufferPool.d(pendingOperations);
		while (keys.MoveNext()) {
			string operationId = (string)keys.Current;
			cg(operationId);
		}

		while (BufferPool.x(pendingOperations) > 0)
			Xv();
	}
	base.XQ(immediate);
}
protected internal override void pe(ChannelCommand channel) {
	if (channel is ScpSession)
 BufferPool.W(cG(), channel.r(), channel);
	((SessionBase2)channel).pp();
}
protected internal override void Il(ChannelCommand channel, SftpPacket data) {
	((SessionBase2)channel).wB(data);
}
protected internal override void ID(ChannelCommand channel, SftpPacket data) {
	((SessionBase2)channel).wl(data);
}
protected internal override void MI(ChannelCommand channel, string request, SftpPacket data, bool[] reply) {
	((SessionBase2)channel).IX(request, data, reply);
}
/// <summary>
/// Searches for a free channel number. It starts at jmy and wraps modulo cE(). Example with cE() =
/// 4 and jmy = 3: it tries 3, 0, 1, 2. After a full cycle with every number in use it throws 1020.
/// </summary>
private SessionBase2 OpenChannel(int kind) {
	int channelId = jmy;
	while (BufferPool.r(jmx, channelId.ToString()) != null) {
		channelId = (channelId + 1) % cE();
		if (channelId == jmy) {
			throw new EngineException(1020, "No channels available.");
		}
	}
	// The last number handed out is remembered, so the next search starts from it.
	jmy = channelId;
	cz("Attempting to open \"session\" channel [" + channelId.ToString() + "].");
	SessionBase2 channel = null;
	switch(kind) {
		case 0: channel = new jGA(channelId.ToString()); break;
		case 1: channel = new jGZ(channelId.ToString()); break;
		case 2: channel = new ScpSession(channelId.ToString()); break;
		case 3: channel = new jwA(channelId.ToString()); break;
	}
	// The channel is registered in jmx under its number as a string, which is the same key the
	// free-number search looks up.
	channel.L(channelId, cs(), cl());
	BufferPool.W(jmx, channelId.ToString(), channel);
	return channel;
}
public override void Ms(int statusCode, string description) {
	if (owner != null) {
		owner.FireConnected(statusCode, description);
	}
}
public override void Rt(string connectionEvent, int statusCode, string description, string detail) {
	if (owner != null) {
		owner.FireConnectionStatus(connectionEvent, statusCode, description);
	}
}
public override void MO(int statusCode, string description) {
	// On disconnect the SFTP state is reset before the owner is notified, so handlers see it
	// already cleared.
	if (channelType == 3) {
		sftpChannel.jL();
		((SessionBase2)sftpChannel).E();
	}
	if (owner != null) {
		owner.FireDisconnected(statusCode, description);
	}
}
/// <summary>
/// With no owner component, these events are dropped.
/// </summary>
public override void MA(int errorCode, string description) {
	if (owner != null) {
		owner.FireError("", errorCode, description, "", "");
	}
}
public void r(string operationId, int errorCode, string description) {
	if (owner != null) {
		owner.FireError(operationId, errorCode, description, "", "");
	}
}
public void MN(string operationId, int errorCode, string description, string localFile, string remoteFile) {
	if (owner != null) {
		owner.FireError(operationId, errorCode, description, localFile, remoteFile);
	}
}
public void b(string channelId, ChannelCommand channel, byte[] data) {
	if (owner != null) {
		owner.FireStderr(channelId, data);
	}
}
public void W(string channelId, ChannelCommand channel, byte[] data) {
	if (owner != null) {
		owner.FireStdout(channelId, data);
	}
}
public void IX(string operationId, jrc entry) {
	for (int i = 0; i < ignoredEntries.Length; i++) {
		// The entry name is compared as it comes, while each ignored entry is lowercased first. A
		// match suppresses both the cached entry and the DirList event.
		if (entry.d().Equals(ignoredEntries[i].ToLower(CultureInfo.InvariantCulture))) {
			return;
		}
	}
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
public void T(string operationId, int direction, string localFile, string remoteFile, string fileName, long bytesTransferred, int percentDone, byte[] text) {
	if (owner != null) {
		// This overload supplies its own cancel flag, and nothing reads it after the event.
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
	// Each completion handler removes the id before firing its event. This is what ends the drain
	// loop in XQ(bool).
	pendingOperations.Remove(operationId);
	if (owner != null) {
		owner.FireExecuteComplete(operationId, statusCode, description, exitStatus);
	}
}
public void s(string operationId, int statusCode, string description, string localFile, string remoteFile, string fileName) {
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
	}
}
