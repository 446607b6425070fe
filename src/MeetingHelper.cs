// Event-driven microphone-consent observer.
// Each output line = {"apps":[{"id":<AUMID or C:\path.exe>},...]}
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

static class MeetingHelper {
    const string ConsentStore =
        @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore";

    // Registry consent writes are observed through the HKCU hive: watchSubtree
    // catches writes two levels below `microphone\` (app / NonPackaged\<desktop
    // app>). notifyFilter = name added/deleted + LastSet.
    // One-shot semantics make the handle re-arm on every wake-up.
    [DllImport("advapi32.dll")]
    static extern int RegNotifyChangeKeyValue(
        Microsoft.Win32.SafeHandles.SafeRegistryHandle hKey,
        bool watchSubtree, uint notifyFilter,
        Microsoft.Win32.SafeHandles.SafeWaitHandle hEvent, bool asynchronous);

    const uint NotifyName = 1;    // REG_NOTIFY_CHANGE_NAME
    const uint NotifyLastSet = 4; // REG_NOTIFY_CHANGE_LAST_SET

    static int Main() {
        // Teardown is stdin-EOF: once the parent closes the pipe, the process
        // exits. Nothing is ever read from stdin beyond waiting for its end.
        var eof = new Thread(() => {
            try {
                using (Stream s = Console.OpenStandardInput()) {
                    var b = new byte[256];
                    while (s.Read(b, 0, b.Length) > 0) { }
                }
            } catch { }
            Environment.Exit(0);
        });
        eof.IsBackground = true;
        eof.Start();

        var pipe = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
        pipe.AutoFlush = true;

        string lastLine = null;
        using (RegistryKey store = Registry.CurrentUser.OpenSubKey(ConsentStore, false))
        using (var notify = new AutoResetEvent(false)) {
            while (true) {
                // Subscribe BEFORE the snapshot read, so a consent write landing
                // between the two still signals; re-subscribe after every
                // wake-up, or the next write is never watched.
                if (store != null && RegNotifyChangeKeyValue(store.Handle, true,
                        NotifyName | NotifyLastSet, notify.SafeWaitHandle, true) != 0)
                    return 1;
                string line = Report(store);
                if (line != lastLine) {   // emit on change only
                    pipe.WriteLine(line);
                    lastLine = line;
                }
                if (store == null) Thread.Sleep(Timeout.Infinite);
                notify.WaitOne();
            }
        }
    }

    static string Report(RegistryKey store) {
        var apps = new List<string>();
        if (store != null)
            using (RegistryKey mic = store.OpenSubKey("microphone", false))
                if (mic != null) Collect(mic, false, apps);
        apps.Sort(StringComparer.OrdinalIgnoreCase);
        var sb = new StringBuilder("{\"apps\":[");
        for (int i = 0; i < apps.Count; i++) {
            if (i > 0) sb.Append(',');
            sb.Append("{\"id\":").Append(Quote(apps[i])).Append('}');
        }
        return sb.Append("]}").ToString();
    }

    // Packaged apps are keyed by AUMID; desktop apps under NonPackaged\ are
    // keyed by their executable path with '#' in place of '\'.
    static void Collect(RegistryKey parent, bool nonPackaged, List<string> apps) {
        foreach (string sub in parent.GetSubKeyNames()) {
            try {
                using (RegistryKey app = parent.OpenSubKey(sub, false)) {
                    if (app == null) continue;
                    if (!nonPackaged && string.Equals(sub, "NonPackaged", StringComparison.OrdinalIgnoreCase)) {
                        Collect(app, true, apps);   // desktop binaries
                        continue;
                    }
                    if (InUse(app))
                        apps.Add(nonPackaged ? sub.Replace('#', '\\') : sub);
                }
            } catch { }
        }
    }

    // Start stamped, no stop: in use right now, not retained history. Stale
    // history values alone must never read as a live microphone.
    static bool InUse(RegistryKey app) {
        object start = app.GetValue("LastUsedTimeStart");
        object stop = app.GetValue("LastUsedTimeStop");
        return start is long && (long)start != 0
            && stop is long && (long)stop == 0;
    }

    static string Quote(string value) {
        var sb = new StringBuilder("\"");
        foreach (char c in value) {
            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
            else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
            else sb.Append(c);
        }
        return sb.Append('"').ToString();
    }
}
