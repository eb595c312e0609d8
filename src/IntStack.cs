/*
 * A growable integer stack whose backing array starts at 16 slots and doubles when full.
 */
using System;
namespace SshClient {
internal sealed class IntStack {
private int[] values = null;
private int capacity = 16;
private int count = 0;
public IntStack() {
 values = new int[16];
}
public void Clear() {
 count = 0;
}
/// <summary>
/// Stores first, then doubles once the array fills, so the next push always has room.
/// </summary>
public void Push(int value) {
 values[count++] = value;
 if (count == capacity) {
capacity *= 2;
int[] grown = new int[capacity];
System.Array.Copy(values, 0, grown, 0, count);
values = grown;
} 
 } 
public int Pop() {
return values[--count];
} 
public int Peek() {
return values[count-1];
} 
public int GetCount() {
return count;
} 
} 
}
