using System;
using System.Threading.Tasks;

namespace SshClient {
// Runs async work from synchronous code.
internal static class TaskRunner {
  // Blocks until the task is done; a fault is rethrown as the task's own exception, not wrapped
  // in an AggregateException.
  public static void W(Task task) {
    task.GetAwaiter().GetResult();
  }

  public static T W<T>(Task<T> task) {
    return task.GetAwaiter().GetResult();
  }
}
}
