using System;


using Object = System.Object;

namespace SshClient {
/// <summary>
/// Fixed-capacity FIFO of ints backed by an array. Methods report failure by returning 1 instead of
/// throwing.
/// </summary>
internal sealed class IntQueue {
  internal IntQueue() {items = new int[capacity];}

  public RemoteFileInfo FileInfo;
  
  //Maximum number of items the buffer can hold.
  private int capacity = 128;

  public int Enqueue(int a) {
    // At capacity the item is dropped and 1 is returned, so callers must check the result.
    if (this.count < this.capacity) {
      this.items[this.count] = a;
      this.count++;
      return 0;
    }
    return 1;
  }
  private int[] items = null;


  private int count = 0;

  private int flags = 0;

  public int Remove(int a) {
    // Only the head can be removed. Returns 1 when empty or when a is not first, so ids must
    // complete in the order they were enqueued.
    if (this.count <= 0 || items[0] != a) return 1;
    for (int j=1; j<this.count; j++) this.items[j-1] = this.items[j];
    this.count--;
    return 0;
  }
  
  //GetFirst - returns the first queued item, or -1 when empty.
  internal int Peek() {
    if (this.count > 0) return this.items[0];
    return -1;
  }

  //isFull
  internal bool IsFull() {
    if (this.count == capacity) return true;
    return false;
  }
  
  // Number of queued items
  internal int Count() {return this.count;}

  internal int GetFlags() {return this.flags;}
  
  internal int SetFlags(int a) {
    flags = a;
    return 0;
  }

  internal int SetCapacity(int a) {
    capacity = a;
    // The array only grows. A smaller capacity keeps the old array and only limits Enqueue.
    if (a > items.Length) Array.Resize(ref items, a);
    return 0;
  } 

  // Other names of the members above: the window of a transfer's outstanding request ids, its
  // stage (the flags) and the remote file's attributes.
  public RemoteFileInfo f { get { return FileInfo; } set { FileInfo = value; } }
  internal void SetWindow(int size) { SetCapacity(size); }
  internal void V(int size) { SetCapacity(size); }
  internal void SetState(int state) { SetFlags(state); }
  internal void k(int state) { SetFlags(state); }
  internal int GetState() { return GetFlags(); }
  internal int V() { return GetFlags(); }
  internal bool IsWaiting() { return IsFull(); }
  internal bool d() { return IsFull(); }
  internal void SetRequestId(int requestId) { Enqueue(requestId); }
  internal void L(int requestId) { Enqueue(requestId); }
  internal int GetRequestId() { return Peek(); }
  internal int L() { return Peek(); }
  internal int GetPendingCount() { return Count(); }
  internal int k() { return Count(); }
  internal void Complete(int requestId) { Remove(requestId); }
  internal void d(int requestId) { Remove(requestId); }
}
}
