using System.Collections;

namespace SshClient {
// A list of objects (ArrayList), also used as a lock.
internal class ByteQueue : ArrayList {
  // A shallow copy that is itself a ByteQueue.
  public override object Clone() {
    ByteQueue copy = new ByteQueue();
    copy.AddRange(this);
    return copy;
  }

  // Other names of ArrayList members.
  public int b() { return Count; }
  public object W(int index) { return this[index]; }
  public object H(int index) { return this[index]; }
  public void m(object value, int index) { this[index] = value; }
  public void T(object value, int index) { Insert(index, value); }
  public void F(int index) { RemoveAt(index); }
}
}
