/*
 * Runs a Windows service that, every two seconds and on session changes, refreshes a protection
 * plan and relaunches a configured user-side executable in the bound user's active sessions while
 * a plan window is active. The plan comes either from an authority host over a call or, when no
 * authority file existed at start, from a request file in the user profile that is hashed,
 * submitted to Policy and advanced by Policy.Tick. One lock guards the shared state, which is
 * written back after each tick that completes. The same executable also handles command-line
 * modes: service check, RPC client, self-test, and state validation or uninstall checks.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public class GuardService : ServiceBase {
  const string NameOfService = "TorreRex";
  /// <summary>
  /// Unix epoch milliseconds in UTC; every timestamp in the state and plans is compared against
  /// this value.
  /// </summary>
  static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds; }
  readonly string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorreRex");
  readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
  Timer timer;
  State state;
  Manifest manifest;
  /// <summary>
  /// Serializes Tick, OnStop and session-change updates; Tick only tries the lock, so a tick that
  /// arrives while another holds it is dropped rather than queued.
  /// </summary>
  readonly object gate = new object();
  bool stopping;
  /// <summary>
  /// Time of the last relaunch attempt, passed to NeedsRecovery for throttling; it lives only in
  /// memory and resets to zero when the service restarts.
  /// </summary>
  long lastAttempt;
  AuthorityHost authority;
  /// <summary>
  /// Taken from the authority reply; while it is later than now, relaunching is skipped. A failed
  /// authority call resets it to 0 so relaunching resumes.
  /// </summary>
  long exitUntil;
  public GuardService() { ServiceName = NameOfService; CanHandleSessionChangeEvent = true; CanShutdown = true; CanStop = true; AutoLog = false; }
  protected override void OnStart(string[] args) {
    // Any exception here, such as a missing manifest or unreadable state, propagates out of
    // OnStart and the service fails to start.
    manifest = json.Deserialize<Manifest>(File.ReadAllText(Path.Combine(root, "manifest.json")));
    if (!Path.IsPathRooted(manifest.exe) || !Path.IsPathRooted(manifest.profile) || string.IsNullOrEmpty(manifest.sid)) throw new Exception("Invalid installation manifest");
    string file = Path.Combine(root, "state.json");
    state = StateStore.Load(file, manifest.profile);
    if (state == null || state.current == null) throw new Exception("Invalid saved state");
    if (state.autoEnable && !state.current.manual && (state.pending == null || !state.pending.value.manual)) {
      // Copied only if absent, so the first pre-change state survives later restarts.
      if (!File.Exists(file + ".before-explicit-opt-in")) File.Copy(file, file + ".before-explicit-opt-in");
      state.current.settings.enabled = false;
      if (state.pending != null) state.accepted = state.pending.fingerprint;
      state.pending = null;
    }
    // Cleared unconditionally so the opt-in check acts once; the change reaches disk on the first
    // tick's Save.
    state.autoEnable = false;
    // Authority mode is chosen only here, from the presence of authority.json, and is not
    // re-checked while the service runs.
    if (File.Exists(Path.Combine(root, "authority.json"))) { authority = new AuthorityHost(root, manifest.exe, manifest.sid, "ValvanixAuthority"); authority.Listen(); }
    // A state once written under protocol 4 keeps it, so --can-uninstall still sees that the
    // authority file vanished.
    state.protocolVersion = authority == null ? Math.Max(state.protocolVersion, 3) : 4;
    state.profile = manifest.profile;
    state.serviceStartedAt = Now();
    // Due time 0 runs the first tick at once, then every 2000 ms.
    timer = new Timer(_ => Tick(), null, 0, 2000);
  }
  protected override void OnSessionChange(SessionChangeDescription change) {
    base.OnSessionChange(change);
    // Only sessions owned by the manifest SID update sessionDetectedAt, but a tick is queued for
    // any change so a new logon gets a relaunch check without waiting for the timer.
    lock (gate) if (state != null && Native.Sessions(manifest.sid).Contains(change.SessionId)) state.sessionDetectedAt = Now();
    ThreadPool.QueueUserWorkItem(_ => Tick());
  }
  /// <summary>
  /// Setting stopping under the lock makes any tick already queued return without touching state.
  /// </summary>
  protected override void OnStop() { lock (gate) { stopping = true; if (timer != null) timer.Dispose(); if (authority != null) authority.Dispose(); } }
  protected override void OnShutdown() { OnStop(); base.OnShutdown(); }
  void Save() { StateStore.Write(Path.Combine(root, "state.json"), state, true); }
  void Tick() {
    if (!Monitor.TryEnter(gate)) return;
    try {
      if (stopping) return;
      long now = Now();
      // Cleared first so the saved error reflects only this tick's failures.
      state.error = "";
      string bytesHash = "";
      if (authority != null) {
        try {
          // The authority's reply replaces current and pending wholesale; each part is serialized
          // and deserialized again to turn loose dictionaries into typed objects.
          Dictionary<string, object> reply = json.Deserialize<Dictionary<string, object>>(authority.Call("{\"action\":\"tick\"}"));
          if (!Convert.ToBoolean(reply["ok"])) throw new Exception(Convert.ToString(reply["error"]));
          Dictionary<string, object> value = (Dictionary<string, object>)reply["value"];
          Dictionary<string, object> guard = (Dictionary<string, object>)value["guard"];
          state.current = json.Deserialize<Plan>(json.Serialize(guard["current"]));
          state.pending = guard.ContainsKey("pending") && guard["pending"] != null ? json.Deserialize<Pending>(json.Serialize(guard["pending"])) : null;
          exitUntil = Convert.ToInt64(value["exitUntil"]);
        } catch (Exception e) { state.error = "保护验证暂不可用：" + e.Message; exitUntil = 0; }
      } else {
      try {
        string request = Path.Combine(manifest.profile, "guard-request.json");
        if (File.Exists(request)) {
          // The size check runs before hashing, so an oversized file is rejected with bytesHash
          // still empty.
          if (new FileInfo(request).Length > 4 * 1024 * 1024) throw new Exception("Plan too large");
          string bytes = File.ReadAllText(request);
          // The fingerprint is the Base64 SHA-256 of the UTF-8 text; an unchanged file gives the
          // same value and is not resubmitted each tick.
          using (var sha = SHA256.Create()) bytesHash = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(bytes)));
          // Submits only when the fingerprint matches neither the accepted request nor the pending
          // one; a parse or Submit failure lands in the catch, which records this hash as
          // rejected.
          if (bytesHash != state.accepted && (state.pending == null || bytesHash != state.pending.fingerprint)) Policy.Submit(state, json.Deserialize<Plan>(bytes), bytesHash, now);
          // Reached only when the whole read and submit succeeded.
          state.rejected = ""; state.requestError = "";
        }
      } catch (Exception e) { state.error = e.Message; state.rejected = bytesHash; state.requestError = e.Message; }
      // Runs even without a request file, so delayed changes apply once their time comes; the
      // self-test expects a pending disable to take effect at its scheduled time.
      Policy.Tick(state, now);
      }
      // An expired cached plan only sets an error; the checks below still act on it.
      if (state.current.settings.enabled && state.current.validUntil < now) state.error = "Cached schedule expired; open the app to renew protection";
      Window active = Policy.Active(state.current, now);
      // Relaunching needs an active window, no authority exit time still ahead, and no live
      // maintenance token.
      if (active != null && exitUntil <= now && !ServiceRecovery.Maintenance(root)) {
        foreach (int session in Native.Sessions(manifest.sid)) {
          // The self-test expects recovery only inside the window, when the app is absent, and
          // when the last attempt is not recent. lastAttempt is set before launching, so failed
          // launches are throttled too.
          if (!Policy.NeedsRecovery(state.current, now, Native.Running(manifest.exe, session), lastAttempt)) continue;
          lastAttempt = now;
          try {
            // The shield starts only once the window's start is reached. Its first argument caps
            // the deadline at 20 s ahead, so with wake 240 s away it receives now + 20000. The
            // last argument is the ready-file path in Base64.
            if (state.current.settings.startupShield && now >= active.start) {
              string ready = Path.Combine(manifest.profile, "guard-ready.txt");
              string shield = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ValvanixShield.exe");
              if (File.Exists(shield) && !Native.Running(shield, session)) Native.Launch(shield, session, " " + Math.Min(active.wake, now + 20000) + " " + now + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(ready)));
            }
            // Shares the try with the shield launch, so a shield launch failure also skips this
            // launch for that session in this tick.
            Native.Launch(manifest.exe, session, " --guard-recover");
            state.lastLaunch = now;
          } catch (Exception e) { state.error = "Launch failed: " + e.Message; }
        }
      }
      // Save is reached only without an exception; otherwise the message goes to errors.log and
      // the state on disk stays as it was.
      state.heartbeat = now; Save();
    } catch (Exception e) { try { RotateErrorLog(); File.AppendAllText(Path.Combine(root, "errors.log"), DateTime.UtcNow + " " + e.Message + Environment.NewLine); } catch { } }
    finally { Monitor.Exit(gate); }
  }
  /// <summary>
  /// Rotates once the log reaches 2 MiB: .3 is deleted, .2 moves to .3, .1 to .2, and the live log
  /// to .1, keeping at most three old files.
  /// </summary>
  void RotateErrorLog() {
    string file = Path.Combine(root, "errors.log");
    if (!File.Exists(file) || new FileInfo(file).Length < 2 * 1024 * 1024) return;
    for (int i = 3; i >= 1; i--) {
      string from = i == 1 ? file : file + "." + (i - 1), to = file + "." + i;
      if (File.Exists(to)) File.Delete(to);
      if (File.Exists(from)) File.Move(from, to);
    }
  }
  /// <summary>
  /// Looks for authority.json beside the state file. Without it, uninstall passes only for states
  /// below protocol 4 that have no last-good backup, and other cases demand repair. With it,
  /// uninstall is blocked while care.strictNight exists, has not ended (endedAt missing or 0) and
  /// its until is later than now.
  /// </summary>
  public static bool StrictUninstallBlocked(string stateFile, long now) {
    string authorityFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(stateFile)), "authority.json");
    if (!File.Exists(authorityFile)) {
      State older = new JavaScriptSerializer().Deserialize<State>(File.ReadAllText(stateFile));
      if (older == null || older.protocolVersion >= 4 || File.Exists(Path.Combine(Path.GetDirectoryName(authorityFile), "authority.json.last-good.json"))) throw new Exception("Protection state missing; repair required before uninstall");
      return false;
    }
    JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
    Dictionary<string, object> document = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(authorityFile));
    Dictionary<string, object> care = document["care"] as Dictionary<string, object>;
    if (care == null) throw new Exception("Protection data unavailable");
    object strictNight;
    if (!care.TryGetValue("strictNight", out strictNight) || strictNight == null) return false;
    Dictionary<string, object> plan = strictNight as Dictionary<string, object>;
    if (plan == null) throw new Exception("Strict protection data invalid");
    return (!plan.ContainsKey("endedAt") || Convert.ToInt64(plan["endedAt"]) == 0) && Convert.ToInt64(plan["until"]) > now;
  }
  public static int Main(string[] args) {
    // Each mode returns the process exit code; with no recognised arguments the executable runs as
    // the service.
    if (args.Length == 1 && args[0] == "--ensure-running") return ServiceRecovery.EnsureRunning();
    if (args.Length == 1 && args[0] == "--rpc") return AuthorityHost.Client();
    if (args.Contains("--self-test")) return SelfTest();
    // Both checks load and validate the state first; success exits 0, and any failure prints its
    // message to stderr and exits 1.
    if (args.Length == 3 && (args[0] == "--validate-state" || args[0] == "--can-uninstall")) {
      try {
        State candidate = StateStore.Load(args[1], args[2]);
        if (args[0] == "--can-uninstall" && StrictUninstallBlocked(args[1], Now())) throw new Exception("严格护肝进行中，暂时无法卸载。");
        // An active plan blocks uninstall unless uninstallUntil is still later than now.
        if (args[0] == "--can-uninstall" && Policy.Active(candidate.current, Now()) != null && candidate.uninstallUntil <= Now()) throw new Exception("Protection is active. Request to disable protection or obtain a contact uninstall code before uninstalling.");
        return 0;
      }
      catch (Exception e) { Console.Error.WriteLine(e.Message); return 1; }
    }
    ServiceBase.Run(new GuardService());
    return 0;
  }
  static int SelfTest() {
    // Uses a unique temporary folder, removed afterwards, for the state store checks.
    string dir = Path.Combine(Path.GetTempPath(), "valvanix-state-test-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(dir);
    try {
      string file = Path.Combine(dir, "state.json");
      State s = new State { profile = dir, accepted = "original" };
      StateStore.Write(file, s, true);
      s.accepted = "new"; StateStore.Write(file, s, true);
      File.WriteAllText(file, "broken");
      // After two writes and a corrupted main file, Load must report recovery from backup and
      // return the earlier value.
      if (!StateStore.Load(file, dir).recoveredFromBackup || StateStore.Load(file, dir).accepted != "original") throw new Exception("Recovery failed");
      // With the main file and backup both corrupt, Load must throw instead of returning a fresh
      // state.
      File.WriteAllText(file + ".bak", "broken"); File.WriteAllText(file, "broken");
      bool failed = false; try { StateStore.Load(file, dir); } catch { failed = true; }
      if (!failed) throw new Exception("Silent reset");
      // A leftover replacement temp file holding newer data must be picked up by Load.
      string interrupted = file + "~RF123.TMP";
      s.accepted = "interrupted-replace"; StateStore.Write(interrupted, s, true);
      if (StateStore.Load(file, dir).accepted != "interrupted-replace") throw new Exception("Interrupted replacement recovery failed");
    } finally { Directory.Delete(dir, true); }
    // now is 10,000,000 ms. The window protects at +60 s, starts at +120 s, ends at +180 s and
    // wakes at +240 s, with one minute of lead and a two-minute change delay.
    long now = 10000000;
    State scheduled = new State();
    Plan plan = new Plan { settings = new Settings { enabled = true, leadMinutes = 1, changeDelayMinutes = 2 }, windows = new[] { new Window { protect = now + 60000, start = now + 120000, end = now + 180000, wake = now + 240000 } }, nightConfig = new object(), validUntil = now + 86400000 };
    Policy.Submit(scheduled, plan, "one", now);
    if (Policy.Active(scheduled.current, now) != null) throw new Exception("Early lock");
    if (Policy.Active(scheduled.current, now + 60000) == null) throw new Exception("No pre-lock");
    if (!Policy.NeedsRecovery(scheduled.current, now + 60000, false, 0) || Policy.NeedsRecovery(scheduled.current, now + 60000, true, 0) || Policy.NeedsRecovery(scheduled.current, now, false, 0) || Policy.NeedsRecovery(scheduled.current, now + 240000, false, 0) || Policy.NeedsRecovery(scheduled.current, now + 60000, false, now + 59000)) throw new Exception("Recovery gate");
    // An empty plan submitted at +60 s must not disable at once; the expected pending time is now
    // + 180000.
    Policy.Submit(scheduled, new Plan(), "two", now + 60000);
    if (!scheduled.current.settings.enabled || scheduled.pending.at != now + 180000) throw new Exception("Missing old-policy delay");
    Policy.Tick(scheduled, now + 180000);
    if (scheduled.current.settings.enabled || scheduled.pending != null) throw new Exception("Delayed change not applied");
    State night = new State();
    Policy.Submit(night, plan, "initial", now);
    Plan nightOnly = new Plan { nightOnly = true, settings = plan.settings, nightConfig = "revised tonight", windows = plan.windows, validUntil = plan.validUntil };
    // A night-only update inside the window must change nightConfig immediately.
    Policy.Submit(night, nightOnly, "night-only", now + 70000);
    if (night.current.nightConfig.ToString() != "revised tonight") throw new Exception("Night update failed");
    Plan noWarmup = new Plan { nightOnly = true, settings = plan.settings, nightConfig = "no warmup", windows = new[] { new Window { protect = now + 60000, start = now + 120000, end = now + 120000, wake = now + 240000 } }, validUntil = plan.validUntil };
    Policy.Submit(night, noWarmup, "warmup-off", now);
    if (night.current.windows[0].start != night.current.windows[0].end) throw new Exception("Warmup off rejected");
    bool reversedRejected = false;
    // An end before the start must make Validate throw, while end equal to start must pass.
    noWarmup.windows[0].end = noWarmup.windows[0].start - 1;
    try { Policy.Validate(noWarmup, now); } catch { reversedRejected = true; }
    if (!reversedRejected) throw new Exception("Reversed warmup accepted");
    noWarmup.windows[0].end = noWarmup.windows[0].start;
    bool guardMutationRejected = false;
    // A night-only plan without settings or windows must be refused.
    try { Policy.Submit(night, new Plan { nightOnly = true }, "invalid-night", now + 80000); } catch { guardMutationRejected = true; }
    if (!guardMutationRejected) throw new Exception("Night-only changed guard settings");
    State recover = new State { current = new Plan { settings = new Settings { enabled = true, scope = "always", changeDelayMinutes = 2 }, nightConfig = new object(), validUntil = now + 86400000 } };
    Window recovery = Policy.Active(recover.current, now);
    if (recovery == null || recovery.start != long.MaxValue) throw new Exception("Always recovery must not create daytime shield");
    Policy.Submit(recover, new Plan(), "disable", now);
    // The disable must wait the full two-minute delay: still enabled at 119999 ms, disabled at
    // 120000 ms.
    Policy.Tick(recover, now + 119999);
    if (!recover.current.settings.enabled) throw new Exception("Early disable");
    Policy.Tick(recover, now + 120000);
    if (recover.current.settings.enabled) throw new Exception("Always protection deadlock");
    recover.current.settings.enabled = true; Policy.Submit(recover, new Plan(), "again", now);
    // A plan with cancelPending must drop the pending change, so a later tick leaves protection
    // on.
    Policy.Submit(recover, new Plan { cancelPending = true }, "cancel", now);
    Policy.Tick(recover, now + 999999);
    if (!recover.current.settings.enabled || recover.pending != null) throw new Exception("Cancel failed");
    // For custom scope, Active must be null exactly inside the local-time edit window: 09:00 to
    // 18:00 is minutes 540 to 1079 of the day.
    Plan custom = new Plan { settings = new Settings { enabled = true, scope = "custom", editFrom = "09:00", editUntil = "18:00" } };
    DateTime day = new DateTime(2026, 11, 6, 0, 0, 0, DateTimeKind.Local);
    DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    for (int m = 0; m < 1440; m++) {
      long at = (long)(day.AddMinutes(m).ToUniversalTime() - epoch).TotalMilliseconds;
      bool editable = m >= 540 && m < 1080;
      if ((Policy.Active(custom, at) == null) != editable) throw new Exception("Custom window boundary");
    }
    // A wrapping window, 22:00 to 06:00, must count as editable on both sides of midnight.
    custom.settings.editFrom = "22:00"; custom.settings.editUntil = "06:00";
    for (int m = 0; m < 1440; m++) {
      long at = (long)(day.AddMinutes(m).ToUniversalTime() - epoch).TotalMilliseconds;
      bool editable = m >= 22 * 60 || m < 6 * 60;
      if ((Policy.Active(custom, at) == null) != editable) throw new Exception("Cross midnight boundary");
    }
    // Safe must refuse a move from "always" to custom, and a custom edit window widened from 22:00
    // to 21:00.
    if (Policy.Safe(new Settings { enabled = true, scope = "always" }, custom.settings) || Policy.Safe(custom.settings, new Settings { enabled = true, scope = "custom", editFrom = "21:00", editUntil = "06:00" })) throw new Exception("Custom weakening bypass");
    Console.WriteLine("PASS service policy: pre-lock, always recovery, persisted old-policy cooldown, cancellation, night update validation");
    return 0;
  }
}
/// <summary>
/// P/Invoke wrappers for finding the user's sessions and starting processes in them.
/// </summary>
static class Native {
  struct Session { public int id; public IntPtr name; public int state; }
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct Startup { public int cb; public string reserved; public string desktop; public string title; public int x, y, xSize, ySize, xCount, yCount, fill, flags; public short show, cbReserved; public IntPtr reserved2, input, output, error; }
  struct ProcessInfo { public IntPtr process, thread; public int id, threadId; }
  [DllImport("wtsapi32.dll", SetLastError=true)] static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);
  [DllImport("wtsapi32.dll")] static extern void WTSFreeMemory(IntPtr p);
  [DllImport("wtsapi32.dll", SetLastError=true)] static extern bool WTSQueryUserToken(uint id, out IntPtr token);
  [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
  [DllImport("userenv.dll", SetLastError=true)] static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);
  [DllImport("userenv.dll")] static extern bool DestroyEnvironmentBlock(IntPtr environment);
  [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool CreateProcessAsUser(IntPtr token, string app, StringBuilder command, IntPtr pa, IntPtr ta, bool inherit, int flags, IntPtr env, string cwd, ref Startup startup, out ProcessInfo pi);
  /// <summary>
  /// Keeps sessions in state 0 (WTSActive) whose user token SID equals sid; an enumeration failure
  /// yields an empty list.
  /// </summary>
  public static IEnumerable<int> Sessions(string sid) {
    List<int> result = new List<int>(); IntPtr list; int count;
    if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out list, out count)) return result;
    try { int size = Marshal.SizeOf(typeof(Session)); for (int i = 0; i < count; i++) { Session s = (Session)Marshal.PtrToStructure(IntPtr.Add(list, i * size), typeof(Session)); IntPtr token; if (s.state == 0 && WTSQueryUserToken((uint)s.id, out token)) { try { using (WindowsIdentity id = new WindowsIdentity(token)) if (id.User.Value == sid) result.Add(s.id); } finally { CloseHandle(token); } } } }
    finally { WTSFreeMemory(list); } return result;
  }
  /// <summary>
  /// A WMI query by file name, then a filter on session, on the full path compared
  /// case-insensitively, and on command lines without --type=.
  /// </summary>
  public static bool Running(string exe, int session) {
    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ExecutablePath,CommandLine,SessionId FROM Win32_Process WHERE Name='" + Path.GetFileName(exe).Replace("'", "''") + "'")) foreach (ManagementObject process in searcher.Get()) using (process) if (Convert.ToInt32(process["SessionId"]) == session && string.Equals(Convert.ToString(process["ExecutablePath"]), exe, StringComparison.OrdinalIgnoreCase) && !Convert.ToString(process["CommandLine"]).Contains("--type=")) return true;
    return false;
  }
  /// <summary>
  /// Starts the process with the session user's token on the interactive winsta0\default desktop,
  /// the user's environment and the executable's folder as working directory. arguments must begin
  /// with a space because it is appended after the quoted path.
  /// </summary>
  public static void Launch(string exe, int session, string arguments) {
    IntPtr token, environment = IntPtr.Zero;
    if (!WTSQueryUserToken((uint)session, out token)) throw new Win32Exception();
    try {
      if (!CreateEnvironmentBlock(out environment, token, false)) throw new Win32Exception();
      Startup startup = new Startup { cb = Marshal.SizeOf(typeof(Startup)), desktop = "winsta0\\default" }; ProcessInfo info;
      // 0x400 is CREATE_UNICODE_ENVIRONMENT, needed because CreateEnvironmentBlock produces a
      // Unicode block.
      if (!CreateProcessAsUser(token, exe, new StringBuilder("\"" + exe + "\"" + arguments), IntPtr.Zero, IntPtr.Zero, false, 0x400, environment, Path.GetDirectoryName(exe), ref startup, out info)) throw new Win32Exception();
      // The handles are closed at once; the new process is not awaited.
      CloseHandle(info.thread); CloseHandle(info.process);
    } finally { if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment); CloseHandle(token); }
  }
}
/// <summary>
/// Lets install, update or uninstall tools pause service recovery through maintenance token files.
/// </summary>
public static class ServiceRecovery {
  [DllImport("kernel32", SetLastError=true)] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
  [DllImport("kernel32", SetLastError=true)] static extern bool GetProcessTimes(IntPtr process, out long creation, out long exit, out long kernel, out long user);
  [DllImport("kernel32")] static extern bool CloseHandle(IntPtr handle);
  [DllImport("kernel32", SetLastError = true)] static extern bool GetExitCodeProcess(IntPtr process, out uint code);
  /// <summary>
  /// Opens the process with query-limited access (4096). It matches only if the exit code is
  /// STILL_ACTIVE (259) and the creation time ticks equal the recorded value, so a reused pid does
  /// not match.
  /// </summary>
  static bool SameProcess(int pid, string ticks) {
    IntPtr p = OpenProcess(4096, false, pid);
    if (p == IntPtr.Zero) return false;
    try { long created, exited, kernel, user; uint code; return GetExitCodeProcess(p, out code) && code == 259 && GetProcessTimes(p, out created, out exited, out kernel, out user) && DateTime.FromFileTimeUtc(created).Ticks.ToString() == ticks; }
    finally { CloseHandle(p); }
  }
  /// <summary>
  /// A token counts only if its until lies in the next ten minutes, its purpose is update, install
  /// or uninstall, and its process is still live. Unreadable tokens are skipped.
  /// </summary>
  public static bool Maintenance(string root) {
    if (!Directory.Exists(root)) return false;
    foreach (string file in Directory.GetFiles(root, "maintenance-*.json")) {
      try {
        var token = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), until = Convert.ToInt64(token["until"]);
        if (until <= now || until > now + 10 * 60 * 1000) continue;
        string purpose = Convert.ToString(token["purpose"]); if (purpose != "update" && purpose != "install" && purpose != "uninstall") continue;
        if (SameProcess(Convert.ToInt32(token["pid"]), Convert.ToString(token["startedTicks"]))) return true;
      } catch { }
    }
    return false;
  }
  /// <summary>
  /// Must run as the bound user. It prints one status word and exits 0, or prints an error and
  /// exits 1.
  /// </summary>
  public static int EnsureRunning() {
    try {
      string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorreRex");
      var manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(root, "manifest.json")));
      if (Convert.ToString(manifest["sid"]) != WindowsIdentity.GetCurrent().User.Value) throw new Exception("保护服务绑定了其他用户");
      if (Maintenance(root)) { Console.WriteLine("maintenance"); return 0; }
      using (ServiceController controller = new ServiceController("TorreRex")) {
        ServiceControllerStatus status;
        try { status = controller.Status; }
        catch (InvalidOperationException e) { var win = e.InnerException as Win32Exception; if (win != null && win.NativeErrorCode == 1060) { Console.WriteLine("missing"); return 0; } throw; }
        // Maintenance is checked again just before starting, in case a token appeared after the
        // first check.
        if (status == ServiceControllerStatus.Stopped) { if (Maintenance(root)) { Console.WriteLine("maintenance"); return 0; } controller.Start(); Console.WriteLine("starting"); }
        else Console.WriteLine(status == ServiceControllerStatus.Running ? "running" : "pending");
      }
      return 0;
    } catch (Exception e) { Console.Error.WriteLine(e.Message); return 1; }
  }
}
