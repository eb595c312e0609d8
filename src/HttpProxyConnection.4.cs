using System;
using System.Globalization;
using System.Threading.Tasks;

namespace SshClient
{
	internal partial class HttpProxyConnection : IConnectionFlush, IConnectionHandler
	{
		internal async Task FlushAsync(byte[] buffer, int position)
		{
			await ReadCountAsync(buffer, 0, buffer.Length, position, 65536);
		}

		internal async Task WriteSegmentAsync(byte[] buffer, int offset, int length, int position)
		{
			await ReadCountAsync(buffer, offset, length, position, 65536);
		}

		internal async Task EnsureReadyAsync(int index)
		{
			await SetCountAsync(index);
			if (!Wx)
			{
				await ReadBytesAsync(Defaults.afk, 0, 0, false);
			}
		}

		internal async Task SetCountAsync(int value)
		{
			this.depth = value;
			if (!Wx)
			{
				await ReadBytesAsync(Defaults.afk, 0, 0, false);
			}
		}

		internal async Task SendBasicConnectAsync()
		{
			string requestText = "CONNECT " + this.host + ":" + this.port.ToString() + " HTTP/1.0\r\n";
			string proxyAuthHeader = this.proxySettings.L();
			// The Basic header is added only when L() yields credentials; an empty result sends
			// the request without it.
			if (proxyAuthHeader.Length > 0)
			{
				requestText = requestText + "Proxy-Authorization: Basic " + proxyAuthHeader + "\r\n";
			}
			requestText += BuildUserAgentHeader();
			await ProcessRecordAsync(ArrayHelper.jw(requestText));
			if (this.receiveBuffer.Length != 0)
			{
				await ProcessRecordAsync(this.receiveBuffer);
			}
			// afo is written after the body as the request's closing bytes.
			await ProcessRecordAsync(Defaults.afo);
		}

		internal async Task ReceiveReplyAsync(byte[] data, bool isFinal)
		{
			int dataLength = data.Length;
			if (this.errorData == null)
			{
				if (isFinal)
				{
					this.bax.H(data, 0, data.Length);
					int lineLength = this.bax.J();
					// Drops a trailing carriage return (13) so the stored status line and the
					// forwarded data both end without it.
					if (this.bax.T(lineLength - 1) == 13)
					{
						lineLength--;
						dataLength--;
					}
					this.errorData = this.bax.U(0, lineLength);
				}
				else
				{
					this.bax.H(data);
				}
			}
			else if (isFinal && (data.Length == 0 || data[0] == 13))
			{
				try
				{
					// Index 9 is the first digit of the status code in a line such as "HTTP/1.0
					// 200 OK", since "HTTP/1.x " is nine characters; 50 is '2' and 52 is '4'.
					if (this.errorData[9] == 50)
					{
						await CheckAsync();
					}
					else if (this.errorData[9] == 52)
					{
						throw new SshException(118, "Firewall error. " + ArrayHelper.Wp(this.errorData, this.bdi) + ".");
					}
				}
				catch (Exception)
				{
					throw new SshException(118, "Firewall error. " + ArrayHelper.Wp(this.errorData, this.bdi) + ".");
				}
			}
			if (dataLength == data.Length)
			{
				OnDataReceived(data);
			}
			else
			{
				OnDataReceived(ArrayHelper.L(data, 0, dataLength));
			}
		}

		internal async Task SendRawAsync(byte[] request)
		{
			await this.recordLayer.Iw(request);
		}

		internal async Task SendAuthConnectAsync()
		{
			string authToken = ComputeAuthToken(GetAuthScheme(), this.proxySettings.U(), this.proxySettings.k(), Ks(), "");
			OnSessionEnded(2, q(), "Info");
			string requestText = "CONNECT " + this.host + ":" + this.port.ToString() + " HTTP/1.0\r\nProxy-Authorization: " + GetAuthScheme() + " " + authToken + "\r\nProxy-Connection: Keep-Alive\r\n" + BuildUserAgentHeader() + "\r\n";
			await ProcessRecordAsync(ArrayHelper.jw(requestText));
			if (this.receiveBuffer.Length != 0)
			{
				await ProcessRecordAsync(this.receiveBuffer);
			}
			this.headerPhase = 1;
		}

		internal async Task SendPlainConnectAsync()
		{
			string requestText = "CONNECT " + this.host + ":" + this.port.ToString() + " HTTP/1.0\r\nHost: " + this.host + ":" + this.port.ToString() + "\r\nContent-Length: 0\r\nProxy-Connection: Keep-Alive\r\nPragma: no-cache\r\n" + BuildUserAgentHeader() + "\r\n";
			await ProcessRecordAsync(ArrayHelper.jw(requestText));
			if (this.receiveBuffer.Length != 0)
			{
				await ProcessRecordAsync(this.receiveBuffer);
			}
			this.headerPhase = 1;
		}

		internal async Task PrepareAsync(byte[] data, bool allowSkip)
		{
			this.baw.H(data);
			// Unless allowSkip is set, input is only buffered while the record layer reports MO(),
			// so lines are parsed later from the accumulated buffer.
			if (!allowSkip && this.recordLayer.MO())
			{
				return;
			}
			string statusLine = "";
			int firstSpace = 0;
			int secondSpace = 0;
			string statusCode = "";
			string reasonPhrase = "";
			// headerPhase drives a state machine: 1 first status line, 2 headers, 7 chunk size
			// line, 3 body bytes, 4 send digest CONNECT, 5 second status line, 6 tunnel open.
			switch (this.headerPhase)
			{
			case 1:
			{
				statusLine = this.baw.E();
				firstSpace = statusLine.IndexOf(" ", StringComparison.Ordinal);
				secondSpace = statusLine.IndexOf(" ", firstSpace + 1, StringComparison.Ordinal);
				statusCode = ArrayHelper.a(statusLine, firstSpace + 1, secondSpace);
				reasonPhrase = ArrayHelper.WU(statusLine, secondSpace + 1);
				int statusValue = int.Parse(statusCode.Trim());
				// 401 and 407 lead into the digest exchange and any 2xx means the tunnel is
				// already open; every other status is reported as a firewall error.
				if (statusValue != 401 && statusValue != 407 && statusCode[0] != '2')
				{
					await S(false, false);
					NotifyStatus(118, statusLine);
					string errorText = "Firewall error while attempting digest authentication. Expected 401 or 407 but got: " + statusValue.ToString() + " " + reasonPhrase;
					throw new SshException(118, errorText);
				}
				this.baw.b();
				if (statusCode[0] == '2')
				{
					this.headerPhase = 6;
					this.recordLayer.Me(this.bat);
					this.recordLayer.II(this.bau);
					await CheckAsync();
				}
				else
				{
					this.headerPhase = 2;
				}
				break;
			}
			case 2:
			{
				statusLine = this.baw.E();
				if (statusLine.Length == 0)
				{
					// With chunked encoding the empty line ending the headers is followed by a
					// hexadecimal chunk size rather than a counted body.
					if (this.bba)
					{
						this.headerPhase = 7;
						break;
					}
					this.headerPhase = 3;
					this.recordLayer.Me(false);
					this.recordLayer.II(Defaults.afk);
				}
				// After the blank line the phase has already moved on, so this parse runs once
				// more on the empty line and matches no header.
				string headerName = HttpHeaderParser.E(statusLine);
				string headerValue = HttpHeaderParser.H(statusLine);
				if (ArrayHelper.WQ(headerName, "Content-Length"))
				{
					this.bay = int.Parse(headerValue.Trim());
					this.baz = 0;
					this.bba = false;
				}
				else if (ArrayHelper.WQ(headerName, "Proxy-Authenticate"))
				{
					if (headerValue.ToLower(CultureInfo.InvariantCulture).Trim().StartsWith("digest", StringComparison.Ordinal))
					{
						this.cipherState.S(headerValue);
					}
				}
				else if (ArrayHelper.WQ(headerName, "Transfer-Encoding"))
				{
					if (headerValue.Length > 0 && ArrayHelper.WQ(headerValue, "Chunked"))
					{
						this.bba = true;
					}
				}
				break;
			}
			case 7:
				try
				{
					// Chunk sizes are hexadecimal, so "1A" gives 26 body bytes; a size of 0 is the
					// final chunk and moves straight to sending the digest request.
					this.bay = int.Parse(this.baw.E().Trim(), NumberStyles.HexNumber);
					this.baz = 0;
					if (this.bay == 0)
					{
						this.recordLayer.Me(false);
						this.recordLayer.II(Defaults.afk);
						this.headerPhase = 4;
					}
					else
					{
						this.headerPhase = 3;
					}
				}
				catch (Exception parseError)
				{
					throw new SshException(118, "Failed to parse trunked length: " + SshException.E(parseError));
				}
				break;
			case 3:
				// baz counts the body bytes received against bay from Content-Length or the chunk
				// size; the proxy's body is consumed so the next CONNECT is not mixed with it.
				this.baz = this.baz + data.Length;
				if (!this.bba && this.baz < this.bay)
				{
					break;
				}
				if (this.bba)
				{
					if (this.baz < this.bay)
					{
						// Two more bytes are counted for the CRLF that ends each chunk's data.
						this.baz = this.baz + 2;
					}
					else
					{
						this.headerPhase = 7;
					}
					break;
				}
				this.headerPhase = 4;
				// Once a non-chunked body is fully read, falls through so the authenticated
				// CONNECT is sent on the same call.
				goto case 4;
			case 4:
			{
				this.cipherState.S(this.proxySettings.U(), this.proxySettings.k());
				this.cipherState.b("CONNECT", this.proxySettings.m(), Defaults.afk);
				string requestText = this.cipherState.b();
				// This request targets Ks() and Kn() rather than host and port.
				string connectText = "CONNECT " + Ks() + ":" + Kn().ToString() + " HTTP/1.0\r\nContent-Length: 0\r\nProxy-Connection: Keep-Alive\r\nPragma: no-cache\r\nProxy-Authorization: " + requestText + "\r\n" + BuildUserAgentHeader() + "\r\n";
				await ProcessRecordAsync(ArrayHelper.jw(connectText));
				this.headerPhase = 5;
				break;
			}
			case 5:
			{
				statusLine = this.baw.E();
				firstSpace = statusLine.IndexOf(" ", StringComparison.Ordinal);
				secondSpace = statusLine.IndexOf(" ", firstSpace + 1, StringComparison.Ordinal);
				statusCode = ArrayHelper.a(statusLine, firstSpace + 1, secondSpace);
				reasonPhrase = ArrayHelper.WU(statusLine, secondSpace + 1);
				// Only a 2xx reply to the digest CONNECT opens the tunnel; anything else closes
				// via S(false, false) before throwing.
				if (statusCode[0] != '2')
				{
					await S(false, false);
					NotifyStatus(118, this.bax.E());
					string errorMessage = "Firewall error after digest authentication. Expected a status code beginning with 2 but got: " + statusCode + " " + reasonPhrase;
					throw new SshException(118, errorMessage);
				}
				this.baw.b();
				this.headerPhase = 6;
				this.recordLayer.Me(this.bat);
				this.recordLayer.II(this.bau);
				await CheckAsync();
				break;
			}
			case 6:
				break;
			default:
				break;
			}
			this.baw.b();
		}
	}
}
