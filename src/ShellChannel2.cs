/*
 * Drives an interactive shell over an SSH session channel and decides when a command's output is
 * finished by watching for a configured prompt. OpenShellAsync opens the session, asks for a
 * terminal when enabled, starts the shell, then waits for the prompt. SendCommandAsync reconnects
 * or reopens the shell if needed, writes the command, then waits the same way. ProcessStdoutAsync
 * forwards each output chunk to the event sink and checks the buffered output for the extra user
 * prompt, the extra password prompt or the shell prompt. That check sets the N flag that both
 * waiting loops poll.
 */
using System;
using System.Threading.Tasks;

namespace SshClient {
  internal class ShellChannel2
    : ChannelBase {

    /// <summary>
    /// Prompt waiting is only on when shellPrompt is non-empty or shellPromptExpression is non-null
    /// and non-empty. With neither set, commands return without waiting for output.
    /// </summary>
    private byte[] shellPrompt = new byte[0];
    private bool useTerminal = true;
    private string terminalType = "vt100";
    /// <summary>
    /// Each extra prompt is paired with the value sent back when the output ends with it. An empty
    /// prompt never matches, because EndsWithPrompt returns false for it.
    /// </summary>
    private byte[] extraUserPrompt = new byte[0];
    private byte[] extraUser = new byte[0];
    private byte[] extraPasswordPrompt = new byte[0];
    private byte[] extraPassword = new byte[0];
    private string shellPromptExpression = "";
    /// <summary>
    /// Holds the output checked for prompts. It is fed only while prompt waiting is on.
    /// </summary>
    private ByteWriter outputBuffer = new ByteWriter();
    private ChannelEventSink eventSink = null;

    /// <summary>
    /// The owner becomes the event sink only if it implements ChannelEventSink. Attach can replace
    /// the sink later.
    /// </summary>
    public ShellChannel2(object owner, object parent) : base(owner, parent) {
      if (owner is ChannelEventSink) {
        this.eventSink = (ChannelEventSink) owner;
      }
      this.ResetState();
    }
    /// <summary>
    /// Restores the settings' defaults and a fresh buffer but leaves eventSink in place, so a reset
    /// keeps event delivery.
    /// </summary>
    private void ResetState() {
      this.shellPrompt = new byte[0];
      this.useTerminal = true;
      this.terminalType = "vt100";
      this.extraUserPrompt = new byte[0];
      this.extraUser = new byte[0];
      this.extraPasswordPrompt = new byte[0];
      this.extraPassword = new byte[0];
      this.shellPromptExpression = "";
      this.outputBuffer = new ByteWriter();
    }

    public override void Attach(object data) {
      if (data is ChannelEventSink) {
        this.eventSink = (ChannelEventSink) data;
      }
      base.Attach(data);
    }

    /// <summary>
    /// Once the sink is cleared, every Raise method and stdout forwarding does nothing.
    /// </summary>
    public override void Detach() {
      this.eventSink = null;
      base.Detach();
    }

    public override async Task ResetAsync() {
      await base.ResetAsync();
      this.ResetState();
    }

    /// <summary>
    /// Dispatches on the setting name. When U() is true, the current value is returned as text;
    /// otherwise the value from d() is stored and "" is returned. Names not matched here go to the
    /// base class.
    /// </summary>
    protected internal override async Task<string> HandleRequestAsync(AuthRequest data) {
      if (data.W("ShellPrompt")) {
        if (data.U()) {
          return ArrayHelper.jC(this.shellPrompt);
        }
        this.shellPrompt = ArrayHelper.jw(data.d());
      } else if (data.W("ShellPromptExpression")) {
        if (data.U()) {
          return this.shellPromptExpression;
        }
        this.shellPromptExpression = data.d();
      } else if (data.W("UseTerminal")) {
        if (data.U()) {
          // bool.ToString gives "True" or "False".
          return this.useTerminal.ToString() ?? "";
        }
        this.useTerminal = data.m();
      } else if (data.W("TerminalType")) {
        if (data.U()) {
          return this.GetTerminalType();
        }
        this.SetTerminalType(data.d());
      } else if (data.W("ExtraUserPrompt")) {
        if (data.U()) {
          return ArrayHelper.jC(this.extraUserPrompt);
        }
        this.extraUserPrompt = ArrayHelper.jw(data.d());
      } else if (data.W("ExtraUser")) {
        if (data.U()) {
          return ArrayHelper.jC(this.extraUser);
        }
        this.extraUser = ArrayHelper.jw(data.d());
      } else if (data.W("ExtraPasswordPrompt")) {
        if (data.U()) {
          return ArrayHelper.jC(this.extraPasswordPrompt);
        }
        this.extraPasswordPrompt = ArrayHelper.jw(data.d());
      } else if (data.W("ExtraPassword")) {
        if (data.U()) {
          return ArrayHelper.jC(this.extraPassword);
        }
        this.extraPassword = ArrayHelper.jw(data.d());
      } else if (data.W("UpdateTerminalSize") && data.U()) {
        if (this.useTerminal) {
          await this.ResizeTerminalAsync(base.E, this.eqo, this.eqp, this.eqq);
        }
      } else if (data.W("StripANSI")) {
        if (data.U()) {
          // The value is read from base.J() but written through g().
          return base.J() ? "True" : "False";
        }
        this.g(data.m());
      } else {
        return await base.HandleRequestAsync(data);
      }
      return "";
    }

    public string GetTerminalType() {
      return this.terminalType;
    }

    public void SetTerminalType(string value) {
      this.terminalType = value;
    }

    /// <summary>
    /// The finally calls c() even when starting the shell throws.
    /// </summary>
    protected internal override async Task StartShellAsync() {
      try {
        await base.StartShellAsync();
        await this.OpenShellAsync();
      }
      finally {
        ((IConnectionFlush) this).c();
      }
    }

    /// <summary>
    /// The session channel is stored in base.E. SendCommandAsync later writes commands to it.
    /// </summary>
    private async Task OpenShellAsync() {
      base.E = await this.RequestServiceAsync("session");
      // SSH expects a pty-req before the shell request, so the terminal is requested first.
      if (this.useTerminal) {
        await this.RequestTerminalAsync(base.E, this.GetTerminalType(), this.eqo, this.eqp, this.eqq, ArrayHelper.jC(this.eqj));
      }
      await this.StartServiceAsync(base.E, "shell", null);
      // The loop keeps calling J() until ProcessStdoutAsync sets N after seeing the prompt. If the
      // prompt never comes, this never returns.
      if (this.shellPrompt.Length > 0 || (this.shellPromptExpression != null && this.shellPromptExpression.Length > 0)) {
        while (!base.N) {
          await ((IConnectionFlush) this).J();
        }
      }
    }

    /// <summary>
    /// Null or empty commands send nothing. The finally still calls c().
    /// </summary>
    public override async Task SendCommandAsync(string s) {
      try {
        if (s != null && s.Length > 0) {
          if (!base.IsConnected()) {
            // Without a connection, the connect step runs first, and the shell is presumably
            // opened as part of it.
            await this.ConnectToAsync(base.GetServerVersionString(), this.GetCipherCount());
          } else if (base.E == null || base.E.Lq()) {
            // Execute took the channel for its command and that has ended: a new shell, whose
            // prompt is waited for with the done flag of that command cleared.
            this.i();
            await this.OpenShellAsync();
          }
          this.outputBuffer.b();
          this.i();
          // Appends x() unless the command already ends with it, so a command that already has it
          // gets no second copy.
          if (!s.EndsWith(this.x(), StringComparison.Ordinal)) {
            s += this.x();
          }
          this.eqh = s;
          await base.E.rq(ArrayHelper.jw(this.eqh));
          // Waits for the prompt after the command, the same way OpenShellAsync does.
          if (this.shellPrompt.Length > 0 || (this.shellPromptExpression != null && this.shellPromptExpression.Length > 0)) {
            while (!base.N) {
              await ((IConnectionFlush) this).J();
            }
          }
        }
      }
      finally {
        ((IConnectionFlush) this).c();
      }
    }

    public override async Task RaiseConnectedAsync(int connectionId, string description) {
      if (this.eventSink != null) {
        this.eventSink.FireConnected(connectionId, description);
      }
    }

    public override async Task RaiseDisconnectedAsync(int connectionId, string description) {
      if (this.eventSink != null) {
        this.eventSink.FireDisconnected(connectionId, description);
      }
    }

    public override void RaiseError(int errorCode, string description) {
      if (this.eventSink != null) {
        this.eventSink.FireError(errorCode, description);
      }
    }

    public override void RaiseStderr(byte[] stderrData) {
      if (this.eventSink != null) {
        this.eventSink.FireStderr(stderrData);
      }
    }

    /// <summary>
    /// Output goes to the sink whether or not prompt waiting is on.
    /// </summary>
    public override async Task ProcessStdoutAsync(byte[] stdoutData) {
      if (this.eventSink != null) {
        this.eventSink.FireStdout(stdoutData);
      }
      if (this.shellPrompt.Length > 0 || (this.shellPromptExpression != null && this.shellPromptExpression.Length > 0)) {
        this.outputBuffer.E(stdoutData);
        // The extra user prompt is checked before the extra password prompt, and both before the
        // shell prompt. When an extra prompt matches, the reply is sent and N is left unchanged,
        // so waiting goes on.
        if (this.EndsWithPrompt(this.outputBuffer.c(), this.extraUserPrompt)) {
          await this.Rz(this.AppendLineEnding(this.extraUser));
        } else if (this.EndsWithPrompt(this.outputBuffer.c(), this.extraPasswordPrompt)) {
          await this.Rz(this.AppendLineEnding(this.extraPassword));
        } else {
          // N becomes true if the output ends with the literal prompt or matches the wildcard
          // expression.
          this.N = (this.EndsWithPrompt(this.outputBuffer.c(), this.shellPrompt) || this.MatchesPromptExpression(this.outputBuffer.c(), this.shellPromptExpression));
        }
        this.outputBuffer.c(stdoutData);
      }
    }

    /// <summary>
    /// Converts the reply to text, adds x() if it is missing, and converts it back to bytes.
    /// </summary>
    private byte[] AppendLineEnding(byte[] data) {
      string s = ArrayHelper.jC(data);
      if (!s.EndsWith(this.x(), StringComparison.Ordinal)) {
        s += this.x();
      }
      return ArrayHelper.jw(s);
    }

    /// <summary>
    /// If the first F check fails, trailing space bytes (32) are dropped and the check is retried.
    /// For example, 7 bytes ending in two spaces are retried as a 5-byte copy. Data that is all
    /// spaces, or has no trailing space, gets no retry.
    /// </summary>
    private bool EndsWithPrompt(byte[] data, byte[] prompt) {
      if (prompt.Length == 0) return false;
      bool ok = ByteWriter.F(data, prompt);
      if (!ok) {
        int length = data.Length;
        while (length > 0 && data[length-1] == 32) length--;
        if (length > 0 && length < data.Length) {
          byte[] trimmed = new byte[length];
          Array.Copy(data, 0, trimmed, 0, length);
          ok = ByteWriter.F(trimmed, prompt);
        }
      }
      return ok;
    }

    /// <summary>
    /// A null or empty expression never matches. A new matcher is built with mode 2 on every call.
    /// </summary>
    private bool MatchesPromptExpression(byte[] data, string expression) {
      if (expression != null && expression.Length > 0) {
        WildcardMatcher matcher = new WildcardMatcher(expression, 2);
        if (matcher.L(ArrayHelper.jC(data))) {
          return true;
        }
      }
      return false;
    }
  }
}
