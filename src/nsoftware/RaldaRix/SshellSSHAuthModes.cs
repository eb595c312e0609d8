namespace nsoftware.RaldaRix {
	public enum SshellSSHAuthModes {
		amPassword = 2,
		amPublicKey = 3,
		amKeyboardInteractive = 4
	}
}
