using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

public class ShieldTests : IDisposable {
  readonly string ready = Path.Combine(Path.GetTempPath(), "guard ready " + Guid.NewGuid().ToString("N") + ".txt");
  public void Dispose() { File.Delete(ready); }
  /// <summary>
  /// The ready path contains spaces, so it is passed base64-encoded to stay a single argument.
  /// </summary>
  Process Shield(long until, long started) { return Run.Mono("ValvanixShield.exe", until + " " + started + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(ready))); }

  [Fact]
  public void ExitsAtOnceOnBadArgumentsOrAPassedDeadline() {
    long now = Run.Now();
    // The acknowledgement is "timestamp:pid" and names this live test process.
    File.WriteAllText(ready, now + ":" + Process.GetCurrentProcess().Id);
    // One argument set is too short, and "%%%" is not valid base64.
    foreach (string args in new[] { "1 2", (now + 15000) + " " + now + " %%%" })
      using (Process p = Run.Mono("ValvanixShield.exe", args)) Assert.True(p.WaitForExit(5000), args);
    using (Process p = Shield(now - 1000, now - 2000)) Assert.True(p.WaitForExit(5000));
  }

  [Fact]
  public void ClosesWhenTheLiveAppAcknowledgesAfterTheStart() {
    long now = Run.Now();
    File.WriteAllText(ready, (now + 1) + ":" + Process.GetCurrentProcess().Id);
    using (Process p = Shield(now + 20000, now)) {
      Assert.True(p.WaitForExit(8000));
      Assert.Equal(0, p.ExitCode);
    }
  }

  [Fact]
  public void AnAcknowledgementFromBeforeTheStartWaitsForTheDeadline() {
    long now = Run.Now();
    // This acknowledgement predates the start, so it is ignored. The 12 s wait leaves room past
    // the 4 s deadline.
    File.WriteAllText(ready, (now - 1) + ":" + Process.GetCurrentProcess().Id);
    using (Process p = Shield(now + 4000, now)) {
      Assert.True(p.WaitForExit(12000));
      Assert.True(Run.Now() >= now + 4000);
    }
  }
}

public class ProbeTests {
  [Fact]
  public void AppUsageProbeSelfTestPasses() {
    using (Process p = Run.Mono("AppUsageProbe.exe", "--self-test", iomap: true)) {
      Assert.True(p.WaitForExit(20000));
      Assert.Equal(0, p.ExitCode);
    }
  }
}
