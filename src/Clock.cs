using System;
using System.Diagnostics;

namespace SshClient {
// Millisecond tick and array copies.
internal static class Clock {
  // Milliseconds on a monotonic clock; only differences between two readings mean anything.
  public static long E() {
    return Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
  }

  // Copies length elements from source at sourceIndex to target at targetIndex.
  public static void CopyArray(Array source, int sourceIndex, Array target, int targetIndex, int length) {
    Array.Copy(source, sourceIndex, target, targetIndex, length);
  }

  public static void CopyBytes(Array source, int sourceIndex, Array target, int targetIndex, int length) { CopyArray(source, sourceIndex, target, targetIndex, length); }
}
}
