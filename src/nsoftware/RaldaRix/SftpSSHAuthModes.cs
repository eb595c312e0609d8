namespace nsoftware.RaldaRix {
	public enum SftpSSHAuthModes {
		amPassword = 2,
		amPublicKey = 3,
		amKeyboardInteractive = 4
	}
}
