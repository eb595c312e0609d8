namespace nsoftware.RaldaRix {
	public enum SshplexSSHAuthModes {
		amPassword = 2,
		amPublicKey = 3,
		amKeyboardInteractive = 4
	}
}
