using System;
using System.Globalization;

namespace SshClient {
// A point in time, kept as milliseconds since 1970-01-01 UTC: file times, their text forms, and
// deadlines (d(seconds) and W(now) > 0 until the deadline passes).
internal sealed class FileTimeConverter {
  private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
  private readonly long milliseconds;

  // Now.
  public FileTimeConverter() : this(DateTime.UtcNow) {}

  public FileTimeConverter(long milliseconds) {
    this.milliseconds = milliseconds;
  }

  public FileTimeConverter(DateTime time) {
    milliseconds = (long)(time.ToUniversalTime() - epoch).TotalMilliseconds;
  }

  // A time written as yyyyMMddHHmmss followed by the zone offset, e.g. "19700101000000+00:00".
  public FileTimeConverter(string text)
    : this(DateTimeOffset.ParseExact(text, "yyyyMMddHHmmsszzz", CultureInfo.InvariantCulture).UtcDateTime) {}

  public static FileTimeConverter L() { return new FileTimeConverter(); }
  public static FileTimeConverter Now() { return L(); }

  // Milliseconds since the epoch.
  public long k() { return milliseconds; }

  // As a UTC DateTime.
  public DateTime d() { return epoch.AddMilliseconds(milliseconds); }

  // This time plus seconds: a deadline.
  public FileTimeConverter d(int seconds) { return new FileTimeConverter(milliseconds + seconds * 1000L); }
  public FileTimeConverter Start(int seconds) { return d(seconds); }

  // Milliseconds from now until this time; zero or less once it has passed.
  public long W(FileTimeConverter now) { return milliseconds - now.milliseconds; }
  public long Remaining(FileTimeConverter now) { return W(now); }

  // The UTC time in a .NET format.
  public string r(string format) { return d().ToString(format, CultureInfo.InvariantCulture); }
  public string U(string format) { return r(format); }
}
}
