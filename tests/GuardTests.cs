using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// Each test gets its own temporary folder, so the state, authority and backup files never leak
/// between tests.
/// </summary>
public class GuardTests : IDisposable {
  readonly string dir = Path.Combine(Path.GetTempPath(), "guard-test-" + Guid.NewGuid().ToString("N"));
  readonly JavaScriptSerializer json = new JavaScriptSerializer();
  string StateFile { get { return Path.Combine(dir, "state.json"); } }
  string AuthorityFile { get { return Path.Combine(dir, "authority.json"); } }
  public GuardTests() { Directory.CreateDirectory(dir); }
  public void Dispose() { Directory.Delete(dir, true); }
  (int code, string output, string error) CanUninstall(State state) {
    // The profile is pointed at the test folder before writing, so the guard looks for the
    // authority file beside the state file.
    state.profile = dir;
    StateStore.Write(StateFile, state, false);
    return Run.Guard("", "--can-uninstall", StateFile, dir);
  }

  [Fact]
  public void SelfTestPasses() { Assert.Equal(0, Run.Guard("", "--self-test").code); }

  [Fact]
  public void ValidateStateAcceptsAGoodFileAndRefusesABrokenOneWithoutBackup() {
    StateStore.Write(StateFile, new State { profile = dir }, false);
    Assert.Equal(0, Run.Guard("", "--validate-state", StateFile, dir).code);
    File.WriteAllText(StateFile, "{broken");
    Assert.Equal(1, Run.Guard("", "--validate-state", StateFile, dir).code);
  }

  [Fact]
  public void ActiveProtectionBlocksUninstallUntilAGrantIsGiven() {
    long now = Run.Now();
    Plan always = new Plan { settings = new Settings { enabled = true, scope = "always" }, nightConfig = "n", validUntil = now + 86400000 };
    Assert.Equal(1, CanUninstall(new State { current = always }).code);
    // A grant whose uninstallUntil is still a minute ahead overrides an always-on plan that is
    // valid for a day.
    Assert.Equal(0, CanUninstall(new State { current = always, uninstallUntil = now + 60000 }).code);
  }

  [Fact]
  public void StrictNightBlocksUninstallUntilItEnds() {
    long now = Run.Now();
    File.WriteAllText(AuthorityFile, Run.Authority(new Plan(), null, new { until = now + 60000 }));
    var blocked = CanUninstall(new State());
    Assert.Equal(1, blocked.code);
    Assert.Contains("严格护肝", blocked.error);
    // endedAt in the past ends the strict night early, even though until is still a minute ahead.
    File.WriteAllText(AuthorityFile, Run.Authority(new Plan(), null, new { until = now + 60000, endedAt = now - 1 }));
    Assert.Equal(0, CanUninstall(new State()).code);
  }

  [Fact]
  public void UninstallAsksForRepairWhenTheAuthorityVanished() {
    // A state at protocol 4 with no authority file means the authority was lost, so the guard asks
    // for repair instead of allowing uninstall.
    Assert.Contains("repair", CanUninstall(new State { protocolVersion = 4 }).error);
    File.WriteAllText(AuthorityFile, Run.Authority(Run.Future(Run.Now()), null, null));
    // A successful tick leaves a last-good copy next to the authority file. The host is not
    // listening, so its pipe name is never used.
    Assert.Contains("\"ok\":true", new AuthorityHost(dir, "/opt/app/App.exe", Run.Sid, "unused").Call("{\"action\":\"tick\"}"));
    Assert.True(File.Exists(AuthorityFile + ".last-good.json"));
    File.Delete(AuthorityFile);
    // The state carries no protocol version here, so the refusal can only come from the last-good
    // copy showing that an authority existed.
    var refused = CanUninstall(new State());
    Assert.Equal(1, refused.code);
    Assert.Contains("repair", refused.error);
  }

  [Fact]
  public void RpcRelaysEachLineToTheAuthority() {
    File.WriteAllText(AuthorityFile, Run.Authority(Run.Future(Run.Now()), null, null));
    using (var host = new AuthorityHost(dir, "/opt/app/App.exe", Run.Sid, "ValvanixAuthority")) {
      host.Listen();
      var rpc = Run.Guard("{\"action\":\"tick\"}\n{\"action\":\"uninstall\"}\n", "--rpc");
      Assert.Equal(0, rpc.code);
      // One reply line is expected for each request line, in the same order.
      string[] lines = rpc.output.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
      Assert.Equal(2, lines.Length);
      Assert.Equal("tonight", ((Dictionary<string, object>)((Dictionary<string, object>)((Dictionary<string, object>)json.Deserialize<Dictionary<string, object>>(lines[0])["value"])["guard"])["current"])["nightConfig"]);
      Assert.StartsWith("{\"ok\":false", lines[1]);
    }
    // Once the host is disposed nothing answers, and the relay exits with 1.
    Assert.Equal(1, Run.Guard("", "--rpc").code);
  }

  [Fact]
  public void PolicyRefusesABadScopeAnExpiredPlanAndASecondPendingChange() {
    long now = Run.Now();
    Plan plan = Run.Future(now);
    plan.settings.scope = "never";
    Assert.Equal("Invalid protection scope", Assert.Throws<Exception>(() => Policy.Submit(new State(), plan, "scope", now)).Message);
    plan = Run.Future(now);
    plan.validUntil = now;
    Assert.Equal("Expired/invalid plan", Assert.Throws<Exception>(() => Policy.Submit(new State(), plan, "expired", now)).Message);
    State s = new State { current = Run.Future(now) };
    // Against an active plan, an empty plan counts as loosening. It is parked as pending, not
    // applied.
    Policy.Submit(s, new Plan(), "loosen", now);
    Assert.Equal("A protection change is already pending", Assert.Throws<Exception>(() => Policy.Submit(s, new Plan(), "again", now)).Message);
    // The refused second change must not replace the first pending one.
    Assert.Equal("loosen", s.pending.fingerprint);
  }

  [Fact]
  public void AContactTicketWhoseSignatureFailsChangesNothing() {
    long now = Run.Now();
    State s = new State { profile = dir, current = Run.Future(now) };
    string grant = json.Serialize(new ContactGrant { id = "g1", purpose = "uninstall", issuedAt = now, expiresAt = now + 60000 });
    // A fixed seed keeps the bogus signature the same on every run.
    byte[] signature = new byte[256];
    new Random(1).NextBytes(signature);
    Plan ticket = new Plan { contactTicket = new SignedContactTicket { payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(grant)), signature = Convert.ToBase64String(signature) } };
    Assert.Equal("Invalid contact signature", Assert.Throws<Exception>(() => Policy.Submit(s, ticket, "ticket", now)).Message);
    // A rejected ticket must leave the plan, grant window, grant list and accepted hash untouched.
    Assert.True(s.current.settings.enabled);
    Assert.Equal(0, s.uninstallUntil);
    Assert.Empty(s.contactGrants);
    Assert.Equal("", s.accepted);
  }
}

/// <summary>
/// These tests share one machine-wide data folder, which is wiped both before and after each test.
/// </summary>
public class ServiceTests : IDisposable {
  // The service's data folder, CommonApplicationData/TorreRex: /usr/share/TorreRex under Mono.
  readonly string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorreRex");
  readonly string profile = Path.Combine(Path.GetTempPath(), "guard-profile-" + Guid.NewGuid().ToString("N"));
  readonly JavaScriptSerializer json = new JavaScriptSerializer();
  readonly Service service = new Service();
  // Starts and stops the service as the service manager (mono-service here) does.
  class Service : GuardService { public void StartService() { OnStart(new string[0]); } public void StopService() { OnStop(); } }
  public ServiceTests() {
    if (Directory.Exists(root)) Directory.Delete(root, true);
    Directory.CreateDirectory(root);
    Directory.CreateDirectory(profile);
    File.WriteAllText(Path.Combine(root, "manifest.json"), json.Serialize(new Manifest { exe = "/opt/app/App.exe", profile = profile, sid = Run.Sid, sourceExe = "/opt/app/Setup.exe" }));
    StateStore.Write(Path.Combine(root, "state.json"), new State { profile = profile }, false);
  }
  public void Dispose() { service.StopService(); Directory.Delete(root, true); Directory.Delete(profile, true); }
  State Await(Func<State, bool> done) {
    string file = Path.Combine(root, "state.json"), errors = Path.Combine(root, "errors.log");
    // This polls up to 50 times at 200 ms, about 10 s. An IOException means the service is
    // mid-write, so the read is retried.
    for (int i = 0; i < 50; i++, Thread.Sleep(200)) {
      try { State s = json.Deserialize<State>(File.ReadAllText(file)); if (done(s)) return s; } catch (IOException) { }
    }
    // On timeout the error log, or else the last state, is shown to explain the failure.
    throw new TimeoutException(File.Exists(errors) ? File.ReadAllText(errors) : File.ReadAllText(file));
  }

  [Fact]
  public void AcceptsARequestedPlanAndDefersALooserOne() {
    string request = Path.Combine(profile, "guard-request.json");
    string plan = json.Serialize(Run.Future(Run.Now()));
    File.WriteAllText(request, plan);
    service.StartService();
    // accepted holds the hash of the exact request text, so any reformatting would never match.
    State accepted = Await(s => s.accepted == Run.Hash(plan));
    Assert.True(accepted.current.settings.enabled);
    Assert.True(accepted.heartbeat > 0);
    string looser = json.Serialize(new Plan());
    File.WriteAllText(request, looser);
    State deferred = Await(s => s.pending != null);
    Assert.Equal(Run.Hash(looser), deferred.pending.fingerprint);
    Assert.True(deferred.current.settings.enabled);
  }

  [Fact]
  public void TakesThePlanFromTheAuthorityWithItsDueChangeApplied() {
    long now = Run.Now();
    string authority = Path.Combine(root, "authority.json");
    // The pending change is already due (at is a second ago), so startup must apply it and clear
    // pending.
    File.WriteAllText(authority, Run.Authority(Run.Future(now), new Pending { value = new Plan { nightConfig = "loosened" }, at = now - 1000, fingerprint = "loosen" }, null));
    service.StartService();
    State s = Await(x => x.heartbeat > 0);
    Assert.Equal(4, s.protocolVersion);
    Assert.Equal("loosened", s.current.nightConfig);
    Assert.Null(s.pending);
    File.WriteAllText(authority, "{broken");
    Await(x => x.error.StartsWith("保护验证暂不可用"));
  }

  [Fact]
  public void KeepsProtocolFourAfterTheAuthorityVanished() {
    string file = Path.Combine(root, "state.json");
    // Protocol 4 is persisted with no authority present, and it must survive a restart rather than
    // fall back.
    StateStore.Write(file, new State { profile = profile, protocolVersion = 4 }, false);
    service.StartService();
    Assert.Equal(4, Await(x => x.heartbeat > 0).protocolVersion);
    Assert.Contains("repair", Run.Guard("", "--can-uninstall", file, profile).error);
  }
}
