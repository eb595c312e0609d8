namespace SshClient {
// What the components implement to get the engine's SSH callbacks (host key, keyboard
// interactive, custom auth, status and log).
internal interface IScpConfiguration : IComponentHost {
}
}
