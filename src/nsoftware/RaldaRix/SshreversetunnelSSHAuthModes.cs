namespace nsoftware.RaldaRix {
	public enum SshreversetunnelSSHAuthModes {
		amPassword = 2,
		amPublicKey = 3,
		amKeyboardInteractive = 4
	}
}
