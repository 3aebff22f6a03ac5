// Tests for MitaRio: each job run through Program.Main as a user starts it, its windows answered
// by a timer on the UI thread. Run under mono inside xvfb-run, with HOME pointed at a temp folder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using MitaRio;

/// <summary>
/// Runs each installer scenario in sequence against shared state: the install folder, the HKCU
/// registry keys and the mirror folder carry over from one test to the next, so the order of the
/// Test calls matters.
/// </summary>
static class Tests
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Climbs four levels up from the test binary folder to reach the repository's stubs folder.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", "stubs"));
    /// <summary>
    /// Suffixed with the process id so that two concurrent runs do not share a mirror folder.
    /// </summary>
    static readonly string Mirror = Path.Combine(Path.GetTempPath(), "mitario_mirror_" + Process.GetCurrentProcess().Id);
    /// <summary>
    /// Resolved from LocalApplicationData, which follows HOME under mono, so with HOME pointed at a
    /// temp folder the install lands there.
    /// </summary>
    static readonly string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ZalneRel_CAD");
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalneRel_CAD_2027";
    const string DocumentKey = @"Software\Classes\ZalneRelCAD.Document";
    /// <summary>
    /// The port is chosen in Main and reused by the download test to start the HTTP server.
    /// </summary>
    static int port, passed, failed;

    [STAThread]
    static int Main()
    {
        // Set before Program is first touched: the first mirror is a closed port, the second the stub mirror.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 lets the OS pick a port that is free at this moment, and stopping the
        // listener releases it for the Python server started later.
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("MITARIO_MIRRORS", "http://127.0.0.1:1;http://127.0.0.1:" + port);
        // Putting Stubs first on PATH means any program launched by bare name is found in Stubs
        // before the system copies.
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        return RunAll();
    }

    static int RunAll()
    {
        // Removes any earlier install so the first test can assert that nothing exists.
        if (Directory.Exists(InstallDir)) Directory.Delete(InstallDir, true);
        Process server = null;
        try
        {
            Test("cancel closes the window and installs nothing", () =>
            {
                Check(RunMain(f => { if (f is SetupForm) Button(f, "Cancelar").PerformClick(); }) == 1, "exit code 1");
                Check(!Directory.Exists(InstallDir), "nothing installed");
            });
            // The packages are generated into Bin, beside the installer, so no mirror is needed
            // for this test.
            Test("install from packages beside the installer", () =>
            {
                Python(Path.Combine(Stubs, "make_packages.py"), Bin);
                Check(RunMain(Install(new List<string>())) == 0, "exit code 0");
                foreach (string file in new[] { "engine/FreeCAD/bin/occ_26_3.marker", "vendor/README.txt", "app/assets/zalnerel_cad.ico",
                                                 "portable.marker", "ZalneRel_CAD.exe", "Uninstall_ZalneRel_CAD.exe" })
                    Check(File.Exists(Path.Combine(InstallDir, file)), file + " installed");
                string exe = Path.Combine(InstallDir, "ZalneRel_CAD.exe");
                Check((string)Value(@"Software\Classes\.torm", "") == "ZalneRelCAD.Document", ".torm registered");
                Check((string)Value(DocumentKey + @"\shell\open\command", "") == "\"" + exe + "\" \"%1\"", "open command");
                Check((string)Value(UninstallKey, "InstallLocation") == InstallDir, "uninstall entry");
                Check((string)Value(UninstallKey, "UninstallString") == "\"" + Path.Combine(InstallDir, "Uninstall_ZalneRel_CAD.exe") + "\" --uninstall", "uninstall command");
                string started = Path.Combine(InstallDir, "ZalneRel_CAD.started");
                // The application is started without waiting, so this polls; the prefix check
                // confirms that the working folder written on the started line is InstallDir.
                Check(WaitFor(() => File.Exists(started) && File.ReadAllText(started).StartsWith(InstallDir + " ")), "application started in the installed folder");
            });
            Test("engine already installed: no engine package needed", () =>
            {
                // The engine is still installed from the previous test, so removing its zip shows
                // that the install succeeds without it.
                File.Delete(Path.Combine(Bin, "engine_freecad_26_3.zip"));
                Check(RunMain(Install(new List<string>())) == 0, "exit code 0");
            });
            Test("no mirror answers: failure box, install button enabled again", () =>
            {
                // Builds the packages into Mirror and then removes the local copies and the
                // installed folder, so every package must be downloaded; since the server is not
                // running yet, both mirrors fail.
                Python(Path.Combine(Stubs, "make_packages.py"), Mirror);
                foreach (string zip in new[] { "vendor_py.zip", "app_bundle.zip" }) File.Delete(Path.Combine(Bin, zip));
                File.Move(Path.Combine(Bin, "ZalneRel_CAD.exe"), Path.Combine(Mirror, "ZalneRel_CAD.exe"));
                Directory.Delete(InstallDir, true);
                var boxes = new List<string>();
                Check(RunMain(Install(boxes)) == 1, "exit code 1");
                // Exactly one box, titled with the installer's caption, must appear.
                Check(boxes.SequenceEqual(new[] { "Instalador ZalneRel CAD" }), "one failure box");
            });
            Test("install by download, failing over to the second mirror", () =>
            {
                // Output is redirected and read asynchronously so that the server's logging cannot
                // fill a pipe and stall it.
                server = Process.Start(new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory " + Mirror)
                    { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
                server.BeginOutputReadLine();
                server.BeginErrorReadLine();
                Check(WaitFor(() => { try { new WebClient().DownloadData("http://127.0.0.1:" + port + "/"); return true; } catch (WebException) { return false; } }), "stub mirror up");
                Check(RunMain(Install(new List<string>())) == 0, "exit code 0");
                foreach (string file in new[] { "engine/FreeCAD/bin/occ_26_3.marker", "vendor/README.txt", "app/assets/zalnerel_cad.ico", "ZalneRel_CAD.exe" })
                    Check(File.Exists(Path.Combine(InstallDir, file)), file + " installed");
                // Checks that no files matching tp_setup_* are left behind in the temp folder.
                Check(Directory.GetFiles(Path.GetTempPath(), "tp_setup_*").Length == 0, "temp downloads deleted");
            });
            Test("uninstall answered No removes nothing", () =>
            {
                // Every window, including the confirmation question, is answered No.
                Check(RunMain(f => f.DialogResult = DialogResult.No, "--uninstall") == 0, "exit code 0");
                Check(Directory.Exists(InstallDir) && Value(UninstallKey, "InstallLocation") != null, "still installed");
            });
            Test("uninstall answered Yes removes keys and the installed folder", () =>
            {
                var boxes = new List<string>();
                // The box titled ZalneRel CAD is answered OK and every other window Yes; all
                // titles are recorded so the success box can be checked.
                Check(RunMain(f => { boxes.Add(f.Text); f.DialogResult = f.Text == "ZalneRel CAD" ? DialogResult.OK : DialogResult.Yes; }, "--uninstall") == 0, "exit code 0");
                Check(boxes.Contains("ZalneRel CAD"), "success box");
                Check(Registry.CurrentUser.OpenSubKey(UninstallKey) == null && Registry.CurrentUser.OpenSubKey(DocumentKey) == null, "keys removed");
                // The folder disappears only some time after Main returns, so this polls instead
                // of checking once.
                Check(WaitFor(() => !Directory.Exists(InstallDir)), "installed folder removed");
            });
        }
        finally
        {
            // Cleanup runs even if something throws outside a Test call.
            if (server != null) server.Kill();
            if (Directory.Exists(Mirror)) Directory.Delete(Mirror, true);
        }
        Console.WriteLine(passed + " passed, " + failed + " failed");
        // A nonzero exit code means at least one test failed.
        return failed == 0 ? 0 : 1;
    }

    // Clicks the install button once; answers a failure box with OK, then cancels once the button is enabled again.
    static Action<Form> Install(List<string> boxes)
    {
        // Each call to Install gets its own flag, so every RunMain clicks Instalar exactly once.
        bool clicked = false;
        return f =>
        {
            // Any window that is not the SetupForm is treated as a message box: its title is
            // recorded and it is answered OK.
            if (!(f is SetupForm)) { boxes.Add(f.Text); f.DialogResult = DialogResult.OK; return; }
            Button install = Button(f, "Instalar");
            // On later ticks, Cancelar is clicked only after a box has appeared and the install
            // button is enabled again, which ends the run with exit code 1.
            if (!clicked) { clicked = true; install.PerformClick(); }
            else if (boxes.Count > 0 && install.Enabled) Button(f, "Cancelar").PerformClick();
        };
    }

    // Runs Program.Main with the arguments; every 100 ms, step is handed each open window.
    static int RunMain(Action<Form> step, params string[] args)
    {
        var watch = Stopwatch.StartNew();
        bool timedOut = false;
        using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
        {
            // The WinForms timer ticks on the UI thread inside the message loop that Main runs, so
            // step can press buttons directly.
            timer.Tick += (s, e) =>
            {
                // The forms are copied to an array first because step or Close can change
                // OpenForms while it is being iterated.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    if (watch.Elapsed.TotalSeconds < 60) step(f); else { timedOut = true; f.Close(); }
            };
            timer.Start();
            // Main is not public, so it is reached by reflection; Invoke blocks until Main
            // returns.
            int result = (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            if (timedOut) throw new TimeoutException("windows still open after 60 s");
            return result;
        }
    }

    /// <summary>
    /// Matching with Contains finds a button whose text includes the given word; First throws when
    /// no button matches, which fails the test.
    /// </summary>
    static Button Button(Form f, string text) => f.Controls.OfType<Button>().First(b => b.Text.Contains(text));

    static object Value(string key, string name)
    {
        // Returns null when the key is missing.
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key)) return k?.GetValue(name);
    }

    static bool WaitFor(Func<bool> condition)
    {
        // Tries up to 100 times, 100 ms apart (about 10 s), then returns the result of one final
        // check.
        for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
        return condition();
    }

    static void Python(params string[] args)
    {
        // Each argument is wrapped in double quotes so that paths containing spaces reach the
        // script intact.
        using (Process p = Process.Start(new ProcessStartInfo("python3", string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false }))
        {
            p.WaitForExit();
            Check(p.ExitCode == 0, "python3 " + args[0]);
        }
    }

    static void Test(string name, Action body)
    {
        // A failing test is counted and printed with its message, and the remaining tests still
        // run.
        try { body(); passed++; Console.WriteLine("ok   " + name); }
        catch (Exception e) { failed++; Console.WriteLine("FAIL " + name + ": " + e.Message); }
    }

    static void Check(bool ok, string what)
    {
        // Throws so that the enclosing Test call records the failure with this expectation text.
        if (!ok) throw new Exception("expected: " + what);
    }
}
