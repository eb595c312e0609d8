/*
 * Event data holding an index and an enabled flag, defaulting to 0 and false.
 */
using System;
using nsoftware.RaldaRix;
using SshClient;

namespace SshClient {
  internal sealed class AssetChangedEventArgs : System.EventArgs {
    public int Index;
    public bool IsEnabled;

    public AssetChangedEventArgs() : base() {
    }
  }
}
