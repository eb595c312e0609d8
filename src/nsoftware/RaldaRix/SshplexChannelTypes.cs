namespace nsoftware.RaldaRix {
	/// <summary>The kind of channel the Sshplex component runs its operations on.</summary>
	public enum SshplexChannelTypes {
		cstSShell = 0,
		cstSExec = 1,
		cstSCP = 2,
		cstSFTP = 3
	}
}
