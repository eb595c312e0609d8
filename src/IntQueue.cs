using System;


using Object = System.Object;

namespace SshClient {
internal sealed class IntQueue {
  internal IntQueue() {items = new int[capacity];}

  public RemoteFileInfo Owner;
  
  //Maximum number of items the buffer can hold.
  private int capacity = 128;

  public int Enqueue(int a) {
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
    if (a > items.Length) Array.Resize(ref items, a);
    return 0;
  } 

}
}
