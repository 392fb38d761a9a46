using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;

public sealed class AuthorityHost : IDisposable {
  static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds; }
  readonly string file;
  readonly string name;
  readonly PipeSecurity security = new PipeSecurity();
  readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
  readonly object gate = new object();
  bool stopped;
  // The waiting pipe and the connected ones: under Mono they all hold the pipe's socket open.
  readonly List<NamedPipeServerStream> pipes = new List<NamedPipeServerStream>();
  public AuthorityHost(string root, string exe, string sid, string name) {
    file = Path.Combine(root, "authority.json");
    this.name = name;
    // Only the installing user and LocalSystem, the service's own account, may open the pipe; a
    // pipe's default DACL would let other users read it.
    security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(sid), PipeAccessRights.ReadWrite, AccessControlType.Allow));
    security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
  }
  NamedPipeServerStream Open() {
    // Mono off Windows cannot apply a pipe's access rules: its constructor throws
    // PlatformNotSupportedException and leaves the socket behind open. There the pipe is made
    // without them.
    if (Environment.OSVersion.Platform != PlatformID.Win32NT) return new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
    return new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, security);
  }
  public void Listen() {
    NamedPipeServerStream first = Open();
    lock (pipes) pipes.Add(first);
    new Thread(() => Serve(first)) { IsBackground = true }.Start();
  }
  void Serve(NamedPipeServerStream pipe) {
    do {
      try {
        pipe.WaitForConnection();
        NamedPipeServerStream connected = pipe;
        new Thread(() => Answer(connected)) { IsBackground = true }.Start();
      } catch { Close(pipe); }
    } while ((pipe = Next()) != null);
  }
  // The next pipe to wait on, made under the lock so that none appears after Dispose.
  NamedPipeServerStream Next() {
    lock (pipes) {
      if (stopped) return null;
      try { NamedPipeServerStream pipe = Open(); pipes.Add(pipe); return pipe; } catch { return null; }
    }
  }
  void Answer(NamedPipeServerStream pipe) {
    // One JSON request a line, one reply line each, flushed so the client can read it at once.
    try {
      StreamReader reader = new StreamReader(pipe);
      StreamWriter writer = new StreamWriter(pipe);
      string line;
      while ((line = reader.ReadLine()) != null) { writer.WriteLine(Call(line)); writer.Flush(); }
    } catch { }
    Close(pipe);
  }
  void Close(NamedPipeServerStream pipe) { pipe.Dispose(); lock (pipes) pipes.Remove(pipe); }
  // The service's timer and pipe clients call this at the same time, so each call holds the gate.
  public string Call(string request) {
    lock (gate) {
      try {
        Dictionary<string, object> call = json.Deserialize<Dictionary<string, object>>(request);
        object action;
        if (call == null || !call.TryGetValue("action", out action) || Convert.ToString(action) != "tick") throw new Exception("Unknown action");
        string text = File.ReadAllText(file);
        Dictionary<string, object> document = json.Deserialize<Dictionary<string, object>>(text);
        Dictionary<string, object> guard = (Dictionary<string, object>)document["guard"];
        State s = new State { current = json.ConvertToType<Plan>(guard["current"]), pending = guard.ContainsKey("pending") ? json.ConvertToType<Pending>(guard["pending"]) : null };
        if (s.current == null || !document.ContainsKey("exitUntil")) throw new Exception("Protection data incomplete");
        // The service runs no Policy.Tick of its own in this mode, so a pending change whose time
        // has come is applied here.
        Policy.Tick(s, Now());
        File.WriteAllText(file + ".last-good.json", text);
        document["guard"] = new Dictionary<string, object> { { "current", s.current }, { "pending", s.pending } };
        return json.Serialize(new Dictionary<string, object> { { "ok", true }, { "value", document } });
      } catch (Exception e) { return json.Serialize(new Dictionary<string, object> { { "ok", false }, { "error", e.Message } }); }
    }
  }
  public void Dispose() { lock (pipes) { stopped = true; foreach (NamedPipeServerStream pipe in pipes) pipe.Dispose(); } }
  // Guard.exe --rpc: the desktop app, as its user, talks to the authority through this process.
  public static int Client() {
    try {
      using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "ValvanixAuthority", PipeDirection.InOut)) {
        pipe.Connect(5000);
        StreamReader reader = new StreamReader(pipe);
        StreamWriter writer = new StreamWriter(pipe);
        string line;
        while ((line = Console.ReadLine()) != null) {
          writer.WriteLine(line); writer.Flush();
          string reply = reader.ReadLine();
          if (reply == null) throw new IOException("The authority closed the connection");
          Console.WriteLine(reply); Console.Out.Flush();
        }
      }
      return 0;
    } catch (Exception e) { Console.Error.WriteLine(e.Message); return 1; }
  }
}
