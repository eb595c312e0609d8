using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace SshClient {
// Hashtable helpers, waits and pulses on a lock object, the current thread, and host-address
// helpers shared by the engines.
internal static class BufferPool {
  // Stores value under key.
  public static void j(IDictionary table, object key, object value) {
    table[key] = value;
  }

  public static void Put(IDictionary table, object key, object value) { j(table, key, value); }

  // The value stored under key; null when there is none.
  public static object w(IDictionary table, object key) {
    return table[key];
  }

  public static object Find(IDictionary table, object key) { return w(table, key); }

  // The keys, copied first (under the table's SyncRoot), so entries may be removed while
  // enumerating.
  public static IEnumerator g(IDictionary table) {
    lock (table.SyncRoot) return new ArrayList(table.Keys).GetEnumerator();
  }

  // The items, copied first, so entries may be removed while enumerating.
  public static IEnumerator y(ICollection items) {
    return new ArrayList(items).GetEnumerator();
  }

  // Number of entries.
  public static int c(ICollection items) {
    return items.Count;
  }

  // Wakes every thread waiting on obj in K.
  public static void d(object obj) {
    lock (obj) {
      Monitor.PulseAll(obj);
    }
  }

  public static void Signal(object obj) { d(obj); }

  public static void Release(object obj) { d(obj); }

  public static void Reset(object obj) { d(obj); }

  // Waits on obj until it is pulsed by d or ms milliseconds pass; 0 only yields the lock. The
  // wait is done when the returned task is.
  public static Task K(object obj, int ms) {
    lock (obj) {
      Monitor.Wait(obj, ms);
    }
    return Task.FromResult(true);
  }

  // Waits on obj until pulsed or ms pass.
  public static void i(object obj, int ms) {
    K(obj, ms);
  }

  public static void Wait(object obj, int ms) { i(obj, ms); }

  // The current thread.
  public static Thread h() {
    return Thread.CurrentThread;
  }

  public static Thread Current() { return h(); }

  // The address of host: a literal address as it is, else the first address found, or the first
  // of the wanted family (IPv6 when ipv6 is set, else IPv4) if there is one.
  public static IPAddress j(string host, bool ipv6) {
    IPAddress address;
    if (IPAddress.TryParse(host, out address)) return address;
    IPAddress[] list = Dns.GetHostAddresses(host);
    address = list[0];
    for (int i = 0; i < list.Length; i++) {
      if (list[i].AddressFamily == (ipv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork)) {
        address = list[i];
        break;
      }
    }
    return address;
  }

  // Local port the socket is bound to.
  public static int f(Socket socket) {
    return ((IPEndPoint)socket.LocalEndPoint).Port;
  }

  // Local address the socket is bound to, as text.
  public static string L(Socket socket) {
    return ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
  }

  // This machine's own (IPv4 if any) address, as text.
  public static string r() {
    return j(Dns.GetHostName(), false).ToString();
  }
}
}
