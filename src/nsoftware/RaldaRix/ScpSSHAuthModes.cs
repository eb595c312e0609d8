namespace nsoftware.RaldaRix {
	public enum ScpSSHAuthModes {
		amPassword = 2,
		amPublicKey = 3,
		amKeyboardInteractive = 4
	}
}
