using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

public class MeetingHelperTests {
    static readonly Type Helper = Assembly.Load("MeetingHelper").GetType("MeetingHelper");

    static void App(RegistryKey parent, string name, object start, object stop, RegistryValueKind kind) {
        using (RegistryKey app = parent.CreateSubKey(name)) {
            app.SetValue("LastUsedTimeStart", start, kind);
            app.SetValue("LastUsedTimeStop", stop, kind);
        }
    }

    [Fact]
    public void ReportListsOnlyAppsInUseSortedAndEscaped() {
        string path = @"Software\meetinghelpertest" + Guid.NewGuid().ToString("N");
        try {
            using (RegistryKey store = Registry.CurrentUser.CreateSubKey(path)) {
                using (RegistryKey mic = store.CreateSubKey("microphone")) {
                    App(mic, "zeta.live", 5L, 0L, RegistryValueKind.QWord);
                    App(mic, "alpha.stale", 5L, 7L, RegistryValueKind.QWord);
                    App(mic, "beta.never", 0L, 0L, RegistryValueKind.QWord);
                    App(mic, "gamma.dword", 5, 0, RegistryValueKind.DWord);
                    using (RegistryKey desktop = mic.CreateSubKey("nonpackaged"))
                        App(desktop, "c:#tools#say\"hi.exe", 5L, 0L, RegistryValueKind.QWord);
                }
                var report = Helper.GetMethod("Report", BindingFlags.NonPublic | BindingFlags.Static);
                Assert.Equal("{\"apps\":[{\"id\":\"c:\\\\tools\\\\say\\\"hi.exe\"},{\"id\":\"zeta.live\"}]}",
                    report.Invoke(null, new object[] { store }));
            }
        } finally {
            Registry.CurrentUser.DeleteSubKeyTree(path, false);
        }
    }

    [Fact]
    public void ProgramReportsNoStoreAndExitsWhenStdinCloses() {
        string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        var start = new ProcessStartInfo("mono", "\"" + Helper.Assembly.Location + "\"") {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
        };
        start.EnvironmentVariables["HOME"] = home;
        using (Process helper = Process.Start(start)) {
            Assert.Equal("{\"apps\":[]}", helper.StandardOutput.ReadLine());
            helper.StandardInput.Close();
            Assert.True(helper.WaitForExit(10000));
            Assert.Equal(0, helper.ExitCode);
        }
        Directory.Delete(home, true);
    }
}
