using System;
using System.ComponentModel;
using nsoftware.RaldaRix;

// Lists a remote directory, uploads a local file and downloads it back over SFTP.
//   sftp-example HOST PORT USER (PASSWORD | -k KEYFILE) LOCALFILE [RUNTIME-LICENCE-KEY]
static class Program {
  static int Main(string[] args) {
    if (args.Length < 5) {
      Console.Error.WriteLine("usage: sftp-example HOST PORT USER (PASSWORD | -k KEYFILE) LOCALFILE [LICENCE-KEY]");
      return 2;
    }
    bool useKey = args[3] == "-k";
    int next = useKey ? 5 : 4;
    string localFile = args[next];
    string licenceKey = args.Length > next + 1 ? args[next + 1] : null;
    try {
      Sftp sftp = licenceKey == null ? new Sftp() : new Sftp(licenceKey);
      sftp.OnSSHServerAuthentication += (s, e) => {
        Console.WriteLine("Server key " + e.KeyAlgorithm + " " + e.Fingerprint);
        e.Accept = true;
      };
      sftp.OnDirList += (s, e) => Console.WriteLine(e.DirEntry);
      sftp.OnTransfer += (s, e) => Console.WriteLine((e.Direction == 0 ? "up " : "down ") + e.BytesTransferred + " bytes (" + e.PercentDone + "%)");
      sftp.OnEndTransfer += (s, e) => Console.WriteLine("done: " + e.LocalFile + " <-> " + e.RemoteFile);

      sftp.Overwrite = true;
      sftp.SSHUser = args[2];
      if (useKey) {
        sftp.SSHAuthMode = SftpSSHAuthModes.amPublicKey;
        sftp.SSHCert = new Certificate(6, args[4], "", "*");
      } else {
        sftp.SSHPassword = args[3];
      }
      sftp.SSHLogon(args[0], int.Parse(args[1]));

      sftp.RemoteFile = "";
      sftp.ListDirectory();

      string remoteName = System.IO.Path.GetFileName(localFile);
      sftp.LocalFile = localFile;
      sftp.RemoteFile = remoteName;
      sftp.Upload();
      sftp.LocalFile = localFile + ".back";
      sftp.Download();

      sftp.SSHLogoff();
      return 0;
    } catch (LicenseException e) {
      Console.Error.WriteLine("Licence error: " + e.Message);
      return 1;
    } catch (RaldaRixSftpException e) {
      Console.Error.WriteLine("Error " + e.Code + ": " + e.Message);
      return 1;
    }
  }
}
