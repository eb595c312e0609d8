/*
 * Sealed session type whose constructor only forwards both arguments to SessionBase.
 */
namespace SshClient
{
	internal sealed class SessionChannel : SessionBase {
		public SessionChannel(object createParam, object controlParam) : base(createParam, controlParam) {
		}
	}
}
