/*
 * Keeps, for each nesting depth, a scope name, a settable index, and a count of pushes made at
 * that depth. The three parallel arrays grow together by doubling. The marker is a separate stored
 * value.
 */
using System;
namespace SshClient {
internal sealed class ScopeStack {
private string[] names = new string[16];
private int[] indexes = new int[16];
private int[] counts = new int[16];
private int capacity = 16;
private int depth = 0;
private int marker = 0;
public ScopeStack() {
}
public void Push(string name) {
if (depth == capacity) {
capacity *= 2;
string[] grownNames = new string[capacity];
System.Array.Copy(names, 0, grownNames, 0, depth);
names = grownNames;
int[] grownIndexes = new int[capacity];
System.Array.Copy(indexes, 0, grownIndexes, 0, depth);
indexes = grownIndexes;
int[] grownCounts = new int[capacity];
System.Array.Copy(counts, 0, grownCounts, 0, depth);
counts = grownCounts;
} 
// counts[depth] counts siblings under the current parent. Pop zeroes the level just above the
// removed scope. Example: push A, push B, pop, push C leaves counts[1] at 2.
counts[depth]++;
names[depth] = name;
indexes[depth] = 0;
depth++;
} 
public void Pop() {
if (depth < capacity) counts[depth] = 0;
depth--;
} 
public void SetMarker(int value) {
marker = value;
} 
public int GetMarker() {
return marker;
} 
public string Peek() {
return names[depth-1];
} 
public string GetName(int index) {
return names[index];
} 
public void SetIndex(int index) {
indexes[depth-1] = index;
} 
public void IncrementIndex() {
indexes[depth-1]++;
} 
public int GetDepth() {
return depth;
} 
} 
}
