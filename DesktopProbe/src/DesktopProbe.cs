/*
 * Answers stdin queries about whether windows are on the current virtual desktop. Each input line
 * is a comma-separated list of numeric window handles, and each line gets one output line of
 * "handle:1" or "handle:0" pairs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal class DesktopProbe {
    /// <summary>
    /// PreserveSig makes each method return its HRESULT instead of throwing, so callers compare the
    /// result with 0.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     Guid("A5CD92FF-29BE-454C-8D04-D82879FB3F1B")]
    private interface IVirtualDesktopManager {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int IsWindowOnCurrentVirtualDesktop(IntPtr h, out bool current);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetWindowDesktopId(IntPtr h, out Guid id);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int MoveWindowToDesktop(IntPtr h, ref Guid id);
    }

    [STAThread]
    static void Main() {
        try {
            var type = Type.GetTypeFromCLSID(new Guid("AA509086-5CA9-4C25-8F95-589D3C07B48A"));
            var manager = (IVirtualDesktopManager)Activator.CreateInstance(type);
            string line;
            while ((line = Console.ReadLine()) != null) {
                var parts = new List<string>();
                foreach (string raw in line.Split(',')) {
                    long v;
                    bool cur;
                    // Entries that fail to parse or whose call returns a nonzero HRESULT are
                    // dropped, so "5,x" gives at most "5:1".
                    if (long.TryParse(raw, out v) &&
                        manager.IsWindowOnCurrentVirtualDesktop(new IntPtr(v), out cur) == 0)
                        parts.Add(raw + ":" + (cur ? "1" : "0"));
                }
                // An empty or fully rejected line still prints an empty line, keeping one reply
                // per request.
                Console.WriteLine(string.Join(",", parts.ToArray()));
                Console.Out.Flush();
            }
        } catch {
            // Any exception ends the loop.
            Environment.ExitCode = 1;
        }
    }
}
