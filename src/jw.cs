using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SshClient
{
  /// <summary>
  /// Makes one SocketAsyncEventArgs awaitable; it can be used again for the next operation
  /// once the last one has finished.
  /// </summary>
  internal sealed class jw
  {
    internal readonly SocketAsyncEventArgs args;
    private TaskCompletionSource<int> pending;

    public jw(SocketAsyncEventArgs args)
    {
      this.args = args;
      args.Completed += (sender, e) => Complete();
    }

    internal Task Begin(Func<SocketAsyncEventArgs, bool> start)
    {
      pending = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
      if (!start(args))
      {
        Complete();
      }
      return pending.Task;
    }

    private void Complete()
    {
      TaskCompletionSource<int> done = pending;
      if (args.SocketError != SocketError.Success)
      {
        done.TrySetException(new SocketException((int)args.SocketError));
      }
      else
      {
        done.TrySetResult(0);
      }
    }
  }

  /// <summary>Socket operations through a jw: O connects, B accepts.</summary>
  internal static class jG
  {
    public static Task O(Socket socket, jw operation)
    {
      return operation.Begin(socket.ConnectAsync);
    }

    public static Task B(Socket socket, jw operation)
    {
      return operation.Begin(socket.AcceptAsync);
    }
  }
}
