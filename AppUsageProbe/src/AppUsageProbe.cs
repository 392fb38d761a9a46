using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

internal class AppUsageProbe {
    const int ExtendedStyle = -20, ToolWindow = 0x80, AppWindow = 0x40000, Cloaked = 14;
    const uint Owner = 4, QueryLimitedInformation = 0x1000;

    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [StructLayout(LayoutKind.Sequential)] struct LastInput { public uint size, time; }
    [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LastInput input);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr h, uint command);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    static extern int GetClassName(IntPtr h, StringBuilder text, int length);
    [DllImport("user32.dll", EntryPoint="GetWindowLongW")] static extern int GetWindowLong(IntPtr h, int index);
    [DllImport("dwmapi.dll")]
    static extern int DwmGetWindowAttribute(IntPtr h, int attr, out int value, int size);
    [DllImport("kernel32.dll")] static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(IntPtr p, uint flags,
                                                 StringBuilder text, ref uint size);
    [DllImport("kernel32.dll")]
    static extern bool GetProcessTimes(IntPtr p, out long created, out long exited,
                                       out long kernel, out long user);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr p);
    [DllImport("kernel32.dll")] static extern IntPtr LocalFree(IntPtr memory);
    [DllImport("shell32.dll", CharSet=CharSet.Unicode, ExactSpelling=true)]
    static extern IntPtr CommandLineToArgvW(string text, out int count);
    static readonly JavaEntry UnknownJava = new JavaEntry("application", "");
    static readonly JavaEntry PendingJava = new JavaEntry("pending", "");
    static readonly Dictionary<string, JavaEntry> JavaCache = new Dictionary<string, JavaEntry>();
    static Task<JavaEntry> javaLookup;
    static string lookupKey;
    const int CacheCapacity = 32;
    static readonly Regex SafeClass = new Regex(
        @"\A[A-Za-z_$][A-Za-z0-9_$]*(?:\.[A-Za-z_$][A-Za-z0-9_$]*)+\z",
        RegexOptions.CultureInvariant);
    static readonly Regex SafeJar = new Regex(@"\A[\w.-]+\.jar\z",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    static readonly HashSet<string> OptionsWithArguments = new HashSet<string> {
        "-cp", "-classpath", "--class-path", "-p", "--module-path",
        "--upgrade-module-path", "--add-modules", "--limit-modules",
        "--add-exports", "--add-opens", "--add-reads", "--patch-module",
        "--enable-native-access", "--source"
    };

    static bool IsApplicationWindow(IntPtr window) {
        if (window == IntPtr.Zero || !IsWindowVisible(window) || IsIconic(window))
            return false;
        int cloaked;
        // Cloaked windows count as visible to IsWindowVisible yet are not shown, so they are
        // skipped when DWM reports them.
        if (DwmGetWindowAttribute(window, Cloaked, out cloaked, 4) == 0 && cloaked != 0)
            return false;
        int style = GetWindowLong(window, ExtendedStyle);
        // Tool windows are skipped unless they carry the app-window style or have an owner.
        return (style & ToolWindow) == 0 || (style & AppWindow) != 0 ||
               GetWindow(window, Owner) != IntPtr.Zero;
    }

    sealed class JavaEntry {
        public readonly string Status;
        public readonly string Entry;
        public JavaEntry(string status, string entry) {
            Status = status;
            Entry = entry;
        }
    }
    static JavaEntry IdentifyJava(string command) {
        if (String.IsNullOrWhiteSpace(command)) return UnknownJava;
        int count;
        IntPtr values = CommandLineToArgvW(command, out count);
        if (values == IntPtr.Zero) return UnknownJava;
        try {
            // Index 0 is the executable itself. The scan stops at the first -jar or non-option
            // argument, since anything later belongs to the program, not the launcher.
            for (int i = 1; i < count; i++) {
                string value = Marshal.PtrToStringUni(Marshal.ReadIntPtr(values, i * IntPtr.Size));
                string next = i + 1 < count ? Marshal.PtrToStringUni(Marshal.ReadIntPtr(values, (i + 1) * IntPtr.Size)) : "";
                if (value == "-jar") {
                    string jar = Path.GetFileName(next);
                    // Only the file name of the jar is reported, limited to 120 characters and the
                    // SafeJar pattern; anything else is unknown.
                    return jar.Length <= 120 && SafeJar.IsMatch(jar)
                        ? new JavaEntry("application", jar) : UnknownJava;
                }
                // These options take a separate value, which is skipped so a classpath such as
                // "lib" is not taken for the main class.
                if (OptionsWithArguments.Contains(value)) i++;
                else if (value.StartsWith("@", StringComparison.Ordinal)) return UnknownJava;
                else if (!value.StartsWith("-", StringComparison.Ordinal)) {
                    // Only this exact class followed by "mcp" as its first argument gets its own
                    // status; other arguments keep the plain application status.
                    if (value == "maestro.cli.AppKt" && next == "mcp")
                        return new JavaEntry("maestro-mcp", value);
                    // A main class must have at least one dot and at most 120 characters; a bare
                    // name or odd text gives unknown.
                    return value.Length <= 120 && SafeClass.IsMatch(value)
                        ? new JavaEntry("application", value) : UnknownJava;
                }
            }
        } finally { LocalFree(values); }
        return UnknownJava;
    }

    static JavaEntry ReadJavaEntry(uint pid, long created) {
        IntPtr process = OpenProcess(QueryLimitedInformation, false, pid);
        if (process == IntPtr.Zero) return UnknownJava;
        try {
            long started, exited, kernel, user;
            // A matching start time shows the pid still names the process keyed in JavaDetails; a
            // reused pid gets a different start time and is reported as unknown.
            if (!GetProcessTimes(process, out started, out exited, out kernel, out user) || started != created)
                return UnknownJava;
            using (ManagementObject processInfo = new ManagementObject(
                    "Win32_Process.Handle=\"" + pid.ToString(CultureInfo.InvariantCulture) + "\""))
                return IdentifyJava(processInfo["CommandLine"] as string);
        } catch {
            return UnknownJava;
        } finally { CloseHandle(process); }
    }

    static JavaEntry JavaDetails(IntPtr handle, uint pid) {
        long created, exited, kernel, user;
        if (!GetProcessTimes(handle, out created, out exited, out kernel, out user))
            return UnknownJava;
        string key = pid.ToString(CultureInfo.InvariantCulture) + ":" +
                     created.ToString(CultureInfo.InvariantCulture);
        // A finished lookup is stored under the key it was started with, not the current key,
        // because the foreground process may have changed since it began.
        if (javaLookup != null && javaLookup.IsCompleted) {
            // Clearing everything at 32 entries keeps memory bounded without tracking age; entries
            // are simply looked up again.
            if (JavaCache.Count >= CacheCapacity) JavaCache.Clear();
            JavaCache[lookupKey] = javaLookup.Result;
            javaLookup = null;
        }
        JavaEntry cached;
        if (JavaCache.TryGetValue(key, out cached)) return cached;
        // Only one lookup runs at a time; other processes keep reporting pending until it finishes
        // and a later probe starts theirs.
        if (javaLookup == null) {
            lookupKey = key;
            // The WMI query can be slow, so it runs off the request loop and the caller answers
            // pending at once.
            javaLookup = Task.Factory.StartNew(() => ReadJavaEntry(pid, created));
        }
        return PendingJava;
    }

    static string Encode(string value) {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
    }

    static string Probe(bool includeIdle) {
        IntPtr window = GetForegroundWindow();
        if (!IsApplicationWindow(window)) return "?";
        LastInput input = new LastInput { size = (uint)Marshal.SizeOf(typeof(LastInput)) };
        if (!GetLastInputInfo(ref input)) return "?";
        // Subtraction is unsigned, so the value stays correct after TickCount wraps past its
        // 32-bit range; e.g. tick 5 minus input time 0xFFFFFFF0 gives 21.
        uint idle = (uint)Environment.TickCount - input.time;
        // After a minute without input the probe answers "?" unless the request line was "media".
        if (idle >= 60000 && !includeIdle) return "?";
        uint pid;
        GetWindowThreadProcessId(window, out pid);
        IntPtr handle = OpenProcess(QueryLimitedInformation, false, pid);
        if (handle == IntPtr.Zero) return "?";
        try {
            StringBuilder name = new StringBuilder(32768);
            uint size = (uint)name.Capacity;
            // The foreground window is checked again after the name lookup so a focus change in
            // between is not reported under the old window's process.
            if (!QueryFullProcessImageName(handle, 0, name, ref size) || GetForegroundWindow() != window)
                return "?";
            string process = Path.GetFileName(name.ToString()).ToLowerInvariant();
            if (process == "explorer.exe") {
                StringBuilder cls = new StringBuilder(64);
                if (GetClassName(window, cls, cls.Capacity) > 0) {
                    string className = cls.ToString();
                    // These explorer classes belong to the desktop and taskbars, not to an
                    // application window.
                    if (className == "Progman" || className == "WorkerW" || className == "Shell_TrayWnd" || className == "Shell_SecondaryTrayWnd")
                        return "?";
                }
            }
            JavaEntry java = process == "java.exe" || process == "javaw.exe" ||
                             process == "javaws.exe"
                ? JavaDetails(handle, pid) : UnknownJava;
            // Reply format: idle ms|base64 process|pid|status|base64 entry. Base64 keeps the
            // separator out of names.
            return idle + "|" + Encode(process) + "|" + pid + "|" + java.Status + "|" +
                   Encode(java.Entry);
        } finally { CloseHandle(handle); }
    }

    static void Main(string[] args) {
        if (args.Length == 1 && args[0] == "--self-test") {
            if (IdentifyJava("java -cp \"C:\\local files\\maestro.jar\" maestro.cli.AppKt mcp").Status != "maestro-mcp" ||
                IdentifyJava("java -cp lib maestro.cli.AppKt test").Status != "application" ||
                IdentifyJava("java -cp lib org.example.Gui maestro.cli.AppKt mcp").Entry != "org.example.Gui" ||
                IdentifyJava("java -jar \"C:\\local files\\gui.jar\" --secret=none").Entry != "gui.jar" ||
                IdentifyJava("java @C:\\local\\app.args org.example.Gui").Entry != "")
                Environment.ExitCode = 1;
            return;
        }
        string mode;
        while ((mode = Console.ReadLine()) != null) {
            try {
                // Each request line gets exactly one reply line, "?" on any failure, flushed so
                // the reading process is not left waiting.
                Console.WriteLine(Probe(mode == "media"));
            } catch {
                Console.WriteLine("?");
            } finally { Console.Out.Flush(); }
        }
    }
}
