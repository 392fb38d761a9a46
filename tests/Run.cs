using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// The service's data folder, the pipe name and the console are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Run {
  public const string Sid = "S-1-5-21-1000-1000-1000-1001";
  public static readonly string Out = AppDomain.CurrentDomain.BaseDirectory;
  public static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
  public static string Hash(string text) { using (var h = SHA256.Create()) return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(text))); }
  // An enabled plan whose protection starts in an hour: not active, so no tick reaches the
  // Windows-only relaunch.
  public static Plan Future(long now) {
    long protect = now + 3600000;
    return new Plan { settings = new Settings { enabled = true, leadMinutes = 60, changeDelayMinutes = 30 }, windows = new[] { new Window { protect = protect, start = protect + 3600000, end = protect + 4200000, wake = protect + 7200000 } }, nightConfig = "tonight", validUntil = now + 86400000 };
  }
  public static string Authority(Plan current, Pending pending, object strictNight) {
    return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new {
      care = new { strictNight }, guard = new { current, pending }, exitUntil = 0 });
  }
  // One of the built programs under Mono, as its user starts it.
  public static Process Mono(string exe, string arguments, bool iomap = false) {
    var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Out, exe) + "\" " + arguments) { UseShellExecute = false, WorkingDirectory = Out };
    if (iomap) info.EnvironmentVariables["MONO_IOMAP"] = "all";
    return Process.Start(info);
  }
  // Guard.exe's Main in this process, with the given standard input; returns its code and output.
  public static (int code, string output, string error) Guard(string input, params string[] args) {
    TextReader oldIn = Console.In;
    TextWriter oldOut = Console.Out, oldError = Console.Error;
    StringWriter output = new StringWriter(), error = new StringWriter();
    Console.SetIn(new StringReader(input)); Console.SetOut(output); Console.SetError(error);
    try { int code = GuardService.Main(args); return (code, output.ToString(), error.ToString()); }
    finally { Console.SetIn(oldIn); Console.SetOut(oldOut); Console.SetError(oldError); }
  }
}
