/*
 * Configures and drives an interactive shell session: it holds terminal settings and
 * prompt/response byte pairs, sends an optional pty request and then a "shell" request, and
 * matches incoming output against the configured prompts. SendRequestAsync and ReadInputAsync pump
 * the connection through IConnectionFlush.J until b() is true, but only when a fallback prompt or
 * fallback pattern is set. SendPacketAsync runs channel data through the optional data filter into
 * ProcessDataAsync, which collects it in lineBuffer, answers the first and second prompts, and
 * passes the fallback match result to S. ReadInputAsync keeps its step in fjm between calls.
 */
using System;
using System.Threading.Tasks;

namespace SshClient {
	internal sealed class ShellChannel : Tw {
		public ShellChannel(string name) : base(name) {
		}

		/// <summary>
		/// Defaults to true, so a pty request goes out before the shell request unless it is turned
		/// off.
		/// </summary>
		private bool ptyRequested = true;
		public void SetPtyRequested(bool value) {
			ptyRequested = value;
		}

		private bool forceNewline = false;
		public void SetForceNewline(bool value) {
			forceNewline = value;
		}

		private int terminalWidth = 80;
		public void SetTerminalWidth(int value) {
			terminalWidth = value;
		}

		private int terminalHeight = 24;
		public void SetTerminalHeight(int value) {
			terminalHeight = value;
		}

		private byte[] terminalModes = ProtocolConstants.i;
		public void SetTerminalModes(byte[] value) {
			terminalModes = value;
		}

		/// <summary>
		/// Checked before secondPrompt, so when both match the same output only firstResponse is
		/// sent.
		/// </summary>
		private byte[] firstPrompt = ProtocolConstants.i;
		public void SetFirstPrompt(byte[] value) {
			firstPrompt = value;
		}

		private byte[] firstResponse = ProtocolConstants.i;
		public void SetFirstResponse(byte[] value) {
			firstResponse = value;
		}

		private byte[] secondPrompt = ProtocolConstants.i;
		public void SetSecondPrompt(byte[] value) {
			secondPrompt = value;
		}

		private byte[] secondResponse = ProtocolConstants.i;
		public void SetSecondResponse(byte[] value) {
			secondResponse = value;
		}

		/// <summary>
		/// A non-empty fallbackPrompt or a non-null, non-empty fallbackPattern turns on prompt
		/// waiting in SendRequestAsync, ReadInputAsync and ProcessDataAsync.
		/// </summary>
		private byte[] fallbackPrompt = ProtocolConstants.i;
		public void SetFallbackPrompt(byte[] value) {
			fallbackPrompt = value;
		}

		private string terminalType = "vt100";
		public void SetTerminalType(string value) {
			terminalType = value;
		}

		private string fallbackPattern = "";
		public void SetFallbackPattern(string value) {
			fallbackPattern = value;
		}

		public bool GetPtyRequested() {
			return ptyRequested;
		}

		public bool GetForceNewline() {
			return forceNewline;
		}

		public int GetTerminalWidth() {
			return terminalWidth;
		}

		public int GetTerminalHeight() {
			return terminalHeight;
		}

		public byte[] GetTerminalModes() {
			return terminalModes;
		}

		public byte[] GetFirstPrompt() {
			return firstPrompt;
		}

		public byte[] GetFirstResponse() {
			return firstResponse;
		}

		public byte[] GetSecondPrompt() {
			return secondPrompt;
		}

		public byte[] GetSecondResponse() {
			return secondResponse;
		}

		public byte[] GetFallbackPrompt() {
			return fallbackPrompt;
		}

		public string GetTerminalType() {
			return terminalType;
		}

		public string GetFallbackPattern() {
			return fallbackPattern;
		}

		/// <summary>
		/// CopyFrom shares this buffer by reference, so copied channels write into the same buffer.
		/// </summary>
		private ByteWriter lineBuffer = new ByteWriter();

		public ByteWriter GetLineBuffer() {
			return lineBuffer;
		}

		private TV dataFilter = null;

		public void SetDataFilter(TV value) {
			dataFilter = value;
		}

		public TV GetDataFilter() {
			return dataFilter;
		}

		/// <summary>
		/// Restores the same defaults as the field initialisers, but dataFilter is left as it is.
		/// </summary>
		public override void Reset() {
			ptyRequested = true;
			forceNewline = false;
			terminalWidth = 80;
			terminalHeight = 24;
			terminalModes = ProtocolConstants.i;
			firstPrompt = ProtocolConstants.i;
			firstResponse = ProtocolConstants.i;
			secondPrompt = ProtocolConstants.i;
			secondResponse = ProtocolConstants.i;
			fallbackPrompt = ProtocolConstants.i;
			terminalType = "vt100";
			fallbackPattern = "";
			lineBuffer.b();
			base.Reset();
		}



		public override async Task SendRequestAsync(ExecutionContext parent) {
			await base.SendRequestAsync(parent);

			if (ptyRequested) {
				// The terminal modes are passed as text through jC, not as the raw bytes.
				await parent.c(this, terminalType, terminalWidth, terminalHeight, forceNewline, ArrayHelper.jC(terminalModes));
			}

			await parent.u(this, "shell", null);

			if ((fallbackPrompt.Length != 0) || ((object)fallbackPattern != null && fallbackPattern.Length > 0)) {
				while (!b()) {
					await ((IConnectionFlush)(V)).J();
				}
			}
			// After startup, S(false), the buffer call and fjm = 0 make the next ReadInputAsync
			// begin at step 0.
			S(false);
			GetLineBuffer().b();
			fjm = 0;
		}

		public override void CopyFrom(ScpCommandBase source) {
			// The cast throws InvalidCastException if source is not a ShellChannel.
			ShellChannel src = (ShellChannel) source;

			ptyRequested = src.ptyRequested;
			forceNewline = src.forceNewline;
			terminalWidth = src.terminalWidth;
			terminalHeight = src.terminalHeight;
			terminalModes = src.terminalModes;
			firstPrompt = src.firstPrompt;
			firstResponse = src.firstResponse;
			secondPrompt = src.secondPrompt;
			secondResponse = src.secondResponse;
			fallbackPrompt = src.fallbackPrompt;
			terminalType = src.terminalType;
			fallbackPattern = src.fallbackPattern;
			lineBuffer = src.lineBuffer;
			dataFilter = src.dataFilter;

			base.CopyFrom(source);
		}

		public override async Task EnsureInputAsync() {
			if (h) {
				await ReadInputAsync();
			}
		}

		/// <summary>
		/// Steps in fjm: 0 writes the bytes of J() through g and moves to 2; 2 pumps the connection
		/// until b() is true, or skips waiting when no fallback is set, then moves to 3; 3 reports
		/// to V.b when h is true and resets to 0.
		/// </summary>
		public async Task<string> ReadInputAsync() {
			int intType;
			byte[] buffer;

			while (true) {
				try {
					intType = fjm;
					switch (intType) {
					case 0:
						if (ArrayHelper.jQ(J())) break;
						fjn = null;
						if (h) {
							I = V.lp();
						}
						buffer = ArrayHelper.jw(J());
						await g(buffer, 0, buffer.Length);
						fjm = 2;
						break;
					case 2:
						if ((fallbackPrompt.Length != 0) || ((object)fallbackPattern != null && fallbackPattern.Length > 0)) {
							do {
								await ((IConnectionFlush)(V)).J();
							} while (!h && !b());
							if (b()) {
								fjm = 3;
							}
						} else {
							fjm = 3;
						}
						break;
					case 3: break;
					}
				} catch (Exception ex) {
					// Any other exception is wrapped, its d() and a() values go to V.S, and
					// control jumps to step 3.
					fjn = (ex is SshException) ? (SshException) ex : new SshException(ex);
					V.S(I, fjn.d(), fjn.a());
					fjm = 3;
				}

				if (fjm == 3) {
					if (h) {
						int tBErrNum = (fjn != null) ? fjn.d() : 0;
						string tBErrSt = (fjn != null) ? fjn.a() : "";
						V.b(I, tBErrNum, tBErrSt, c());
						U("");
					}
					fjm = 0;
					break;
				}
				// When h is true the loop leaves after one step, and fjm keeps that step for the
				// next call.
				if (h) break;
			}
			// The error is thrown only when h is false; when h is true it has already been passed
			// to V.b in step 3.
			if (!h && fjn != null) throw fjn;
			return I;
		}

		public override void OnDataReceived(byte[] data) {
		    if (V != null) {
		        V.r(I, this, data);
            }
		}

		/// <summary>
		/// An empty prompt never matches. If the first test fails, trailing spaces (byte 32) are
		/// trimmed and the test is repeated: "ok:  " of length 5 becomes "ok:" of length 3, while
		/// all-space input or input with no trailing space is not retested.
		/// </summary>
		private bool MatchesPrompt(byte[] received, byte[] prompt) {
			if (prompt.Length == 0) return false;
			bool matched = ByteWriter.F(received, prompt);
			if (!matched) {
				int i = received.Length;
				while (i > 0 && received[i - 1] == 32) i--;
				if (i > 0 && i < received.Length) {
					byte[] trimmed = new byte[i];
					Array.Copy(received, 0, trimmed, 0, i);
					matched = ByteWriter.F(trimmed, prompt);
				}
			}
			return matched;
		}

		private bool MatchesPattern(byte[] received, String pattern) {
			if ((object)pattern != null && pattern.Length > 0) {
				WildcardMatcher matcher = new WildcardMatcher(pattern, 2);
				return matcher.L(ArrayHelper.jC(received));
			}
			return false;
		}

		/// <summary>
		/// The response is round-tripped through a string, and H() is appended only when the text
		/// does not already end with it, so it is never added twice.
		/// </summary>
		private byte[] AppendLineTerminator(byte[] response) {
			string text = ArrayHelper.jC(response);
			if (!text.EndsWith(base.H(), StringComparison.Ordinal)) {
				text = text + base.H();
			}
			return ArrayHelper.jw(text);
		}

		/// <summary>
		/// The base handler runs first. The fallback check runs only when neither the first nor the
		/// second prompt matched.
		/// </summary>
		public override async Task ProcessDataAsync(byte[] data) {
			await base.ProcessDataAsync(data);
			if ((fallbackPrompt.Length != 0) || ((object)fallbackPattern != null && fallbackPattern.Length > 0)) {
				lineBuffer.E(data);
				if (MatchesPrompt(lineBuffer.c(), firstPrompt)) {
					await rq(AppendLineTerminator(firstResponse));
				} else if (MatchesPrompt(lineBuffer.c(), secondPrompt)) {
					await rq(AppendLineTerminator(secondResponse));
				} else {
					S(MatchesPrompt(lineBuffer.c(), fallbackPrompt) || MatchesPattern(lineBuffer.c(), fallbackPattern));
				}
				lineBuffer.c(data);
			}
		}

		public override async Task SendPacketAsync(SftpPacket packet) {
			byte[] packetData;
			
			packetData = packet.pH();
			// The filter runs before matching, so prompts are compared against the filtered bytes.
			if (dataFilter != null) packetData = dataFilter.W(packetData);
			await ProcessDataAsync(packetData);
		}

		public override async Task HandleExtendedDataAsync(SftpPacket packet) {
			byte[] tBErrStrData;
			int iType;
			
			iType = packet.pS();
			// Only type 1 extended data is forwarded, filtered, to OnDataReceived; any other type
			// is reported to V.S with 304.
			if (iType == 1) {
				tBErrStrData = packet.pH();
				if (dataFilter != null) tBErrStrData = dataFilter.W(tBErrStrData);
				OnDataReceived(tBErrStrData);
			}
			else V.S(I, 304, "Unexpected channel extended data type: " + iType + "." );
		}
	}
}
