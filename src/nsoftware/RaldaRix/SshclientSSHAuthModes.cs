namespace nsoftware.RaldaRix {
	public enum SshclientSSHAuthModes {
		amPassword = 2,
		amPublicKey = 3,
		amKeyboardInteractive = 4
	}
}
