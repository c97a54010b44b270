/*
 * Checks the launcher's start-up both as a child process and in-process. Prepare runs a copy of
 * the test assembly under mono with --prepare and captures its UTF-8 standard error. It is run
 * first in an empty folder, then after stub game files are copied in. OneLauncherPerGameFolder
 * holds the launcher's named mutex on another thread, named from the same path hash. It expects
 * Main to return 0 while the mutex is held and 1 afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

public class StartTests {
    private static Process Prepare(string folder) {
        ProcessStartInfo start = new ProcessStartInfo("mono", "OneNightAfterChsLauncher.exe --prepare") {
            WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = true, StandardErrorEncoding = Encoding.UTF8 };
        return Process.Start(start);
    }

    [Fact]
    public void QuietPreparationStopsAtTheGameCheck() {
        string folder = Path.Combine(Path.GetTempPath(), "chs-start-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.Copy(typeof(ChineseGame).Assembly.Location, Path.Combine(folder, "OneNightAfterChsLauncher.exe"));
        using (Process p = Prepare(folder)) {
            // Standard error is read to the end before waiting, so a full pipe cannot stall the
            // child.
            string error = p.StandardError.ReadToEnd(); p.WaitForExit();
            Assert.Equal(1, p.ExitCode);
            Assert.StartsWith("请将补丁解压到", error);
        }
        string stubs = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "game"))) stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
        foreach (string file in Directory.GetFiles(Path.Combine(stubs, "stubs", "game"))) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        using (Process p = Prepare(folder)) {
            string error = p.StandardError.ReadToEnd(); p.WaitForExit();
            Assert.Equal(1, p.ExitCode);
            // With the stub game files present, the run gets past the folder check and fails on
            // the program version instead.
            Assert.Equal("游戏程序版本不匹配。请使用本补丁对应的日文正式版。", error.Trim());
        }
    }

    [Fact]
    public void OneLauncherPerGameFolder() {
        string root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).ToUpperInvariant();
        // The id is the first 24 characters of Hash over the UTF-8 bytes of the upper-cased full
        // base directory path.
        string id = ((string)typeof(ChineseGame).GetMethod("Hash", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { Encoding.UTF8.GetBytes(root) })).Substring(0, 24);
        using (ManualResetEvent held = new ManualResetEvent(false), release = new ManualResetEvent(false)) {
            Thread holder = new Thread(delegate () {
                // A mutex belongs to the thread that took it, so this thread also releases it; the
                // held event keeps Main from running before it is taken.
                using (Mutex mutex = new Mutex(true, "Local\\OneNightAfter_CHS_" + id)) { held.Set(); release.WaitOne(); mutex.ReleaseMutex(); }
            });
            holder.Start(); held.WaitOne();
            Assert.Equal(0, ChineseGame.Main(new[] { "--prepare" }));
            release.Set(); holder.Join();
        }
        // Once the mutex is free, Main runs in a folder without the game and returns the failure
        // code 1.
        Assert.Equal(1, ChineseGame.Main(new[] { "--prepare" }));
    }
}
