/*
 * Listens for incoming TCP connections on top of HttpProxyConnection. StartListeningAsync resolves
 * the local address, creates and configures the server socket, and binds it, optionally walking a
 * port range. It then runs the accept loop on the thread pool and waits until that loop sets
 * Listening. The loop hands each client to the subclass's slot and authorization checks.
 * StopListeningAsync clears Listening, closes the socket, and can wait for the loop to clear
 * serverSocket and ListenerThread. Listening, serverSocket and ListenerThread are shared between
 * the starting code, the loop and the stopping code.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
namespace SshClient {
internal abstract class ListenerBase : HttpProxyConnection {
internal ListenerBase(object owner, object context) : base(owner, context) {
// The accept loop reads AcceptSocket from this same args object after awaiting, so the awaitable
// and the args must stay paired.
AcceptAwaitable = new jw(AcceptEventArgs);
}
public Thread ListenerThread = null;
private Socket serverSocket = null;
protected internal bool BindExclusively = true;
protected internal int Backlog = 0;
protected internal bool Listening = false;
protected internal bool UseDefaultAddress = false;
protected internal bool UseFallbackAddress = false;
/// <summary>
/// A comma-separated list of ranges such as "5000-5002,6000-"; when empty, binding uses only
/// GetLocalPort.
/// </summary>
private string localPortRange = "";
/// <summary>
/// The last port tried or bound; -1 makes the first range scan start at the first range's low port.
/// </summary>
private int currentPort = -1;
private bool useBackgroundThread = false;
protected SocketAsyncEventArgs AcceptEventArgs = new SocketAsyncEventArgs();
protected jw AcceptAwaitable = null;
public override void SetLocalPort(int localPort) {
if (Listening) {
throw new SshException(106, "Cannot change LocalPort when Listening is true.");
} 
base.SetLocalPort(localPort);
} 
public override void SetLocalHost(string localHost) {
if (Listening) {
throw new SshException(107, "Cannot change LocalHost when Listening is true.");
} 
bai = localHost;
recordLayer.SetLocalHost(ArrayHelper.L(localHost));
} 
public override int GetLocalPort() {
return Listening ? BufferPool.f(serverSocket) : base.GetLocalPort();
} 
/// <summary>
/// Precedence is the bound socket while listening, then an explicit host, then the default host
/// when UseDefaultAddress is set, else empty, which StartListeningAsync treats as the wildcard
/// address.
/// </summary>
public override string GetLocalHost() {
if (Listening) {
return BufferPool.L(serverSocket);
} else if (bai != null && bai.Length > 0) {
return bai;
} else if (UseDefaultAddress) {
return GetDefaultHost();
} else {
return "";
} 
} 
protected internal virtual string GetDefaultHost() {
return BufferPool.r();
} 
public void SetBacklog(int value) {
// Zero or negative values are stored as 0, which StartListeningAsync turns into a backlog of 50.
this.Backlog = value > 0 ? value : 0;
} 
public int GetBacklog() {
return this.Backlog;
} 
public void SetBindExclusively(bool value) {
this.BindExclusively = value;
} 
public bool GetBindExclusively() {
return this.BindExclusively;
} 
public bool IsListening() {
return Listening;
} 
protected internal abstract bool HasFreeConnectionSlot();
protected internal abstract Task<bool> AuthorizeConnection(Socket socket);
/// <summary>
/// Handles the listener's own settings by name; any other name goes to the base class.
/// </summary>
protected internal override async Task<string> HandleRequestAsync(AuthRequest request) {
string result;
if (request.W("BindExclusively")) {
if (request.U()) {
result = GetBindExclusively().ToString();
} else {
SetBindExclusively(request.m());
result = "";
} 
}
else if (request.W("ShareLocalPort")) {
// ShareLocalPort is the inverse view of BindExclusively: reads return the negation and writes
// store the negated value.
if (request.U()) {
result = GetBindExclusively() ? "false" : "true";
} else {
SetBindExclusively(!request.m());
result = "";
} 
}
else if (request.W("ServerSocketHandle") && request.U()) {
// Read-only; gives an empty string when there is no socket or its handle is zero.
result = (serverSocket != null && (serverSocket.Handle != System.IntPtr.Zero)) ? serverSocket.Handle.ToString() : "";
}
else if (request.W("UseBackgroundThread")) {
if (request.U()) {
result = useBackgroundThread.ToString();
} else {
useBackgroundThread = request.m();
result = "";
} 
}
else result = await base.HandleRequestAsync(request);
return result;
}
/// <summary>
/// Passing false only stops an active listener; passing true while already listening first stops
/// it, so the socket is rebuilt with the current settings.
/// </summary>
public virtual async Task StartListeningAsync(bool listen) {
if (!listen) {
if (Listening) {
await RestartAsync();
} 
return;
} 
if (Listening) {
await RestartAsync();
}
Ds();
if (DI() == 1 || DI() == 0) {
if (DR() == null) {
string message = "A valid certificate is required before the server can be activated.";
throw new SshException(282, message);
} 
HttpProxyConnection.ValidateCipherSuites(t(), KY());
} 
IPAddress address = null;
string host = GetLocalHost();
int port = GetLocalPort();
Exception socketError = null;
try {
// With no host, the wildcard address is used, IPv6 when DD() is true. A literal address is parsed
// directly; otherwise DNS is asked and the first entry of the preferred family wins, else the
// first entry. A failed parse leaves address null, so an unresolvable name makes socket creation
// fail into socketError.
address = DD() ? IPAddress.IPv6Any : IPAddress.Any;
if (host.Length > 0) {
bool isHostName = !IPAddress.TryParse(host.Trim(), out address);
IPHostEntry hostEntry = isHostName ? Dns.GetHostEntry(host) : null;
if (hostEntry != null && hostEntry.AddressList.Length > 0) {
address = hostEntry.AddressList[0];
for (int index = 0; index < hostEntry.AddressList.Length; index++) {
if (hostEntry.AddressList[index].AddressFamily == (DD() ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork)) {
address = hostEntry.AddressList[index];
break;
} 
} 
} 
} 
serverSocket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
} catch (Exception ex) {
serverSocket = null;
socketError = ex;
} 
try {
// A second attempt with the IPv4 wildcard, made only when no host was given and UseFallbackAddress
// is set.
if ((serverSocket == null) && ((host == null) || (host.Length == 0)) && UseFallbackAddress) {
address = IPAddress.Any;
serverSocket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
} 
} catch (Exception ex) {
serverSocket = null;
socketError = ex;
} 
if (serverSocket == null) {
string message = "Could not create server socket";
if (socketError != null)
message += ": " + SshException.E(socketError);
else
message += ".";
throw new SshException((socketError is SocketException) ? SshException.H(socketError) : 0, message);
} 
try {
try {
// Clearing IPv6Only lets an IPv6 socket also accept IPv4 clients; failures here are ignored.
if ((address.AddressFamily == AddressFamily.InterNetworkV6) && DK() == 2) {
serverSocket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
}
} catch (Exception) {
} 
try {
if (Type.GetType("Mono.Runtime", false) == null) {
serverSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ExclusiveAddressUse, BindExclusively ? 1 : 0);
} 
} catch (TypeLoadException) {
} 
// ReuseAddress is changed only when its current state disagrees with BindExclusively.
bool exclusive = !((int)serverSocket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress) == 1);
if (!(exclusive == BindExclusively)) {
serverSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, BindExclusively ? 0 : 1);
} 
} catch (Exception ex) {
serverSocket = null;
string message = "Could not configure server socket: " + SshException.E(ex);
throw new SshException((ex is SocketException) ? SshException.H(ex) : 0, message);
} 
if ((localPortRange != null) && (localPortRange.Length > 0)) {
currentPort = FindAvailablePort(localPortRange, currentPort);
port = currentPort;
} 
// On a bind failure the next port in the range is tried, and each failure is reported through
// NotifyStatus. The loop gives up when there is no range, when the scan returns -1, or when it
// wraps back to startPort. Example with "5000-5002": it tries 5000, 5001 and 5002, then the scan
// returns 5000, which equals startPort, so it throws.
int startPort = currentPort;
while (true) {
try {
serverSocket.Bind(new IPEndPoint(address, port));
serverSocket.Listen(Backlog == 0 ? 50 : Backlog);
currentPort = port;
break;
} catch (Exception ex) {
int errorCode = SshException.H(ex);
string message = "Could not bind server socket: " + SshException.E(ex);
if ((localPortRange == null) || (localPortRange.Length == 0) || ((currentPort = FindAvailablePort(localPortRange, currentPort)) == -1)) {
serverSocket = null;
throw new SshException(errorCode, message);
} else if (currentPort == startPort) {
serverSocket = null;
throw new SshException(errorCode, message);
} 
port = currentPort;
NotifyStatus(errorCode, message);
} 
} 
try {
// The accept loop runs on the thread pool. This method polls until the loop sets Listening; if an
// SshException surfaces, it stops the listener before rethrowing.
Task listenerTask = Task.Run(new Func<Task>(RunListenerAsync));
while (!Listening) {
await RD(1);
}
}
catch (SshException ex) {
await RestartAsync();
throw ex;
}
}
/// <summary>
/// Returns the next port after lastPort, scanning ranges in order. A trailing "-" extends a range
/// to 65535, and unparsable ranges are skipped. When nothing lies after lastPort, it wraps to the
/// first range's low port, or -1 if no range parsed. Example: "5000-5002,6000-" gives 5001 for
/// lastPort 5000 and 6000 for lastPort 5002.
/// </summary>
public static int FindAvailablePort(string portRanges, int lastPort) {
string[] ranges = ArrayHelper.U(portRanges, ",", true);
int firstPort = -1;
for (int index = 0; index < ranges.Length; index++) {
if (ranges[index].Length == 0) {
continue;
} 
if (ranges[index].Trim().EndsWith("-", StringComparison.Ordinal)) {
ranges[index] += "65535";
} 
string[] bounds = ArrayHelper.U(ranges[index], "-", true);
int lowPort = 0;
int highPort = 0;
try {
if (bounds.Length != 0) {
lowPort = int.Parse(bounds[0]);
if (firstPort < 0) firstPort = lowPort;
if (lowPort > lastPort) {
return lowPort;
} 
} 
if (bounds.Length > 1) {
highPort = int.Parse(bounds[1]);
if (lastPort < highPort) {
return lastPort + 1;
} 
} 
} catch (Exception) {
} 
} 
return firstPort;
} 
protected internal async Task RestartAsync() {
await StopListeningAsync(true);
} 
/// <summary>
/// Returns at once when neither Listening nor ListenerThread is set. Clearing Listening ends the
/// accept loop, and closing the socket interrupts its pending accept. With waitForThread, it polls
/// until the loop has cleared ListenerThread and serverSocket.
/// </summary>
protected internal virtual async Task StopListeningAsync(bool waitForThread) {
if (!Listening && ListenerThread == null) {
return;
} 
Listening = false;
if (serverSocket != null) {
try {
serverSocket.Close();
} catch (IOException) {
} 
} 
BufferPool.d(age);
if (waitForThread) {
while (ListenerThread != null) {
await BufferPool.K(age, 20);
}
while (serverSocket != null) {
await ((IConnectionFlush)this).J();
} 
} 
} 
/// <summary>
/// Sets Listening, which StartListeningAsync is waiting on. Each accepted client is shut down and
/// closed when there is no free slot or when AuthorizeConnection rejects it. A failure during
/// authorization also closes the client, reports the error and passes it to r.
/// </summary>
protected internal virtual async Task CloseListenerAsync() {
Listening = true;
while (Listening) {
Socket client = null;
try {
AcceptEventArgs.AcceptSocket = null;
await jG.B(serverSocket, AcceptAwaitable);
client = AcceptEventArgs.AcceptSocket;
if (!HasFreeConnectionSlot()) {
NotifyStatus(0, "Out of connection slots.");
try {
client.Shutdown(SocketShutdown.Both);
} catch (Exception) {
} 
try {
client.Close();
} catch (Exception) {
} 
} else {
try {
bool accepted = await AuthorizeConnection(client);
if (!accepted) {
try {
client.Shutdown(SocketShutdown.Both);
} catch (Exception) {
} 
try {
client.Close();
} catch (Exception) {
} 
} 
// Listening may have been cleared while authorization was awaited; in that case the loop exits at
// once, clearing the shared state.
if (!Listening) {
serverSocket = null;
ListenerThread = null;
BufferPool.d(age);
return;
} 
} catch (Exception ex) {
try {
client.Shutdown(SocketShutdown.Both);
} catch (Exception) {
} 
try {
client.Close();
} catch (Exception) {
} 
string message = "Listening error: " + SshException.E(ex);
NotifyStatus(0, message);
r(ex);
} 
} 
client = null;
} catch (SocketException) {
} catch (IOException) {
} catch (Exception ex) {
NotifyStatus(0, SshException.E(ex));
} 
}
// Clearing these releases the waits in StopListeningAsync.
serverSocket = null;
BufferPool.d(age);
ListenerThread = null;
} 
private async Task RunListenerAsync() {
await CloseListenerAsync();
} 
}
}
