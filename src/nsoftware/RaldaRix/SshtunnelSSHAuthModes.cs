namespace nsoftware.RaldaRix {
	public enum SshtunnelSSHAuthModes {
		amPassword = 2,
		amPublicKey = 3,
		amKeyboardInteractive = 4
	}
}
