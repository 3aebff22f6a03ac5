/*
 * A per-user Windows installer that either shows a setup window or, when started with --uninstall,
 * removes what a previous install registered. The setup window runs a worker thread that takes
 * each of three zip packages from beside the setup executable or downloads it from the mirror
 * list, then extracts it into the install folder under local application data. The worker then
 * places the launcher executable, and Program.RegisterWindowsIntegration writes file associations,
 * an uninstall entry and shortcuts. All registry writes go under HKEY_CURRENT_USER, so no
 * elevation is requested. The worker reports progress to the UI thread through SetProgress, which
 * marshals each update.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MitaRio
{
    internal static class Program
    {
        /// <summary>
        /// Mirrors are tried in array order by DownloadWithFailoverAndProgress; a MITARIO_MIRRORS
        /// environment variable, split on semicolons, replaces the built-in list entirely.
        /// </summary>
        internal static readonly string[] CdnMirrors = Environment.GetEnvironmentVariable("MITARIO_MIRRORS")?.Split(';') ?? new[] {
            "https://github.com/cad-releases-owner/zalnerel-cad-releases/releases/download/v2027.7.1",
            "https://github.com/cad-releases-owner/zalnerel-cad-releases/releases/download/v2027.7.0",
            "https://downloads.zalnerel.example/cad/2027"
        };

        /// <summary>
        /// Names the uninstall registry key, so install and uninstall must agree on it.
        /// </summary>
        private const string AppId = "ZalneRel_CAD_2027";
        /// <summary>
        /// Shared by registration and uninstall, so an extension added here is both associated and
        /// later removed.
        /// </summary>
        private static readonly string[] FileExtensions = { ".torm", ".stormz", ".torma", ".torm2", ".sc" };

        /// <summary>
        /// WinForms and the COM shell object used for shortcuts need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Forces TLS 1.2 for every later HttpWebRequest to the mirrors.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ZalneRel_CAD");

            // The uninstall string written during registration passes this flag, so the copied
            // uninstaller takes this branch and never shows the setup window.
            if (Array.Exists(args, a => a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase)))
                return RunUninstall(installDir);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var f = new SetupForm(installDir, CdnMirrors[0]))
            {
                Application.Run(f);
                // The process exit code is 1 unless the worker thread reached the end of
                // installation and set it to 0.
                return f.ExitResult;
            }
        }

        internal static void RegisterWindowsIntegration(string installDir)
        {
            string exe = Path.Combine(installDir, "ZalneRel_CAD.exe");
            string icon = Path.Combine(installDir, "app", "assets", "zalnerel_cad.ico");
            // Falls back to the executable's first embedded icon when the bundle shipped no .ico
            // file.
            if (!File.Exists(icon)) icon = exe;

            using (RegistryKey classes = Registry.CurrentUser.CreateSubKey(@"Software\Classes"))
            {
                // Each extension's default value names the ProgID; the ProgID key then supplies
                // the description, icon and open command shared by all extensions.
                foreach (string ext in FileExtensions)
                    using (RegistryKey k = classes.CreateSubKey(ext))
                        k.SetValue("", "ZalneRelCAD.Document");

                using (RegistryKey doc = classes.CreateSubKey("ZalneRelCAD.Document"))
                {
                    doc.SetValue("", "Projeto 3D/2D ZalneRel CAD (.TORM / .STORMZ)");
                    using (RegistryKey dic = doc.CreateSubKey(@"DefaultIcon"))
                        dic.SetValue("", "\"" + icon + "\",0");
                    using (RegistryKey shell = doc.CreateSubKey(@"shell\open\command"))
                        shell.SetValue("", "\"" + exe + "\" \"%1\"");
                }
            }

            string uninstaller = Path.Combine(installDir, "Uninstall_ZalneRel_CAD.exe");
            // Copies the running setup executable into the install folder, so the uninstall entry
            // still works after the downloaded setup file is deleted.
            File.Copy(Assembly.GetExecutingAssembly().Location, uninstaller, true);

            using (RegistryKey un = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppId))
            {
                un.SetValue("DisplayName", "ZalneRel CAD 2027 (3D/2D + AI Agent MCP)");
                un.SetValue("DisplayVersion", "2027.7.1");
                un.SetValue("Publisher", "ZalneRel Engenharia (zalnerel.example)");
                un.SetValue("DisplayIcon", icon);
                un.SetValue("InstallLocation", installDir);
                un.SetValue("UninstallString", "\"" + uninstaller + "\" --uninstall");
                un.SetValue("URLInfoAbout", "https://zalnerel.example/zalnerel-cad-desktop");
                // These DWORD flags tell Programs and Features to offer only removal, with no
                // modify or repair buttons.
                un.SetValue("NoModify", 1, RegistryValueKind.DWord);
                un.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }

            CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), exe, installDir, icon);
            CreateShortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs), exe, installDir, icon);
        }

        /// <summary>
        /// Creates one .lnk through the late-bound WScript.Shell COM object; any failure is
        /// swallowed so a missing shortcut never aborts the installation.
        /// </summary>
        private static void CreateShortcut(string folder, string exePath, string workDir, string icoPath)
        {
            try
            {
                string lnk = Path.Combine(folder, "ZalneRel CAD 2027.lnk");
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                dynamic sh = Activator.CreateInstance(shellType);
                dynamic sc = sh.CreateShortcut(lnk);
                sc.TargetPath = exePath;
                sc.WorkingDirectory = workDir;
                // The ",0" suffix picks the first icon in the file, which matters when the
                // executable stands in for the icon.
                sc.IconLocation = icoPath + ",0";
                sc.Description = "ZalneRel CAD 2027 — O CAD Feito para o Seu Agente de IA e para Você";
                sc.Save();
            }
            catch { }
        }

        private static int RunUninstall(string installDir)
        {
            // Declining the prompt returns 0 without touching anything.
            if (MessageBox.Show("Deseja desinstalar o ZalneRel CAD 2027 desta estação?\n(Seus arquivos de projeto salvos não serão apagados.)",
                                "Desinstalar ZalneRel CAD 2027", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return 0;
            try
            {
                // Passing false makes each removal quietly skip keys that are already gone, so
                // running uninstall twice does not fail.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppId, false);
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\ZalneRelCAD.Document", false);
                foreach (string ext in FileExtensions)
                {
                    object progId;
                    // Reads the extension's current default value; k is null when the key no
                    // longer exists.
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + ext)) progId = k?.GetValue("");
                    // The extension key is deleted only if it still points at this ProgID, leaving
                    // extensions that another program has since claimed alone.
                    if ("ZalneRelCAD.Document".Equals(progId)) Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + ext, false);
                }
                string desktopLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ZalneRel CAD 2027.lnk");
                if (File.Exists(desktopLnk)) File.Delete(desktopLnk);
                string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ZalneRel CAD 2027.lnk");
                if (File.Exists(startMenu)) File.Delete(startMenu);
                // The uninstaller itself lives inside installDir, so the folder is removed by a
                // detached cmd process after a two-second wait, giving this process time to exit
                // and release its file.
                Process.Start(new ProcessStartInfo("cmd.exe", "/C timeout /t 2 /nobreak >nul & rmdir /s /q \"" + installDir + "\"") { CreateNoWindow = true, UseShellExecute = false });
                MessageBox.Show("ZalneRel CAD 2027 removido com sucesso.", "ZalneRel CAD", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show("Aviso ao remover: " + ex.Message); }
            return 0;
        }
    }

    internal sealed class SetupForm : Form
    {
        private readonly string _installDir;
        private readonly string _cdnBase;
        private readonly ProgressBar _bar;
        private readonly Label _status;
        private readonly Button _btnInstall;
        /// <summary>
        /// Public so Main can read it after Application.Run returns; only the worker thread's
        /// success path sets it to 0.
        /// </summary>
        public int ExitResult = 1;

        public SetupForm(string installDir, string cdnBase)
        {
            _installDir = installDir;
            _cdnBase = cdnBase;

            Text = "Instalador Oficial — ZalneRel CAD 2027";
            Size = new Size(540, 320);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(11, 17, 32);
            ForeColor = Color.FromArgb(241, 245, 249);

            var lblTitle = new Label { Text = "ZalneRel CAD 2027", Font = new Font("Segoe UI", 17, FontStyle.Bold), ForeColor = Color.FromArgb(250, 204, 21), Bounds = new Rectangle(24, 20, 480, 36) };
            var lblSub   = new Label { Text = "O CAD 2D/3D Completo Feito para o Seu Agente de IA — e para Você.\n• Core 3D/2D & STEP Gratuito 100% Offline   • 7 Dias PRO Grátis inclusos", Font = new Font("Segoe UI", 9.5f), ForeColor = Color.FromArgb(148, 163, 184), Bounds = new Rectangle(26, 60, 480, 44) };
            var lblDir   = new Label { Text = "Destino: " + installDir, Font = new Font("Consolas", 8.5f), ForeColor = Color.FromArgb(56, 189, 248), Bounds = new Rectangle(26, 112, 480, 22) };
            _status      = new Label { Text = "Clique em 'Instalar Agora' para configurar o núcleo 3D.", Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.FromArgb(226, 232, 240), Bounds = new Rectangle(26, 146, 480, 24) };
            _bar = new ProgressBar { Bounds = new Rectangle(26, 176, 474, 22), Minimum = 0, Maximum = 100 };

            _btnInstall  = new Button { Text = "🚀 Instalar ZalneRel CAD 2027 Agora", Bounds = new Rectangle(26, 218, 330, 40), BackColor = Color.FromArgb(37, 99, 235), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
            var btnCancel = new Button { Text = "Cancelar", Bounds = new Rectangle(370, 218, 130, 40), BackColor = Color.FromArgb(30, 41, 59), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };

            // Disabling the button in StartInstallThread prevents a second click from starting a
            // parallel install thread.
            _btnInstall.Click += (s, e) => StartInstallThread();
            btnCancel.Click  += (s, e) => Close();

            Controls.AddRange(new Control[] { lblTitle, lblSub, lblDir, _status, _bar, _btnInstall, btnCancel });
        }

        /// <summary>
        /// Runs the whole installation off the UI thread so the window keeps repainting during
        /// downloads and extraction.
        /// </summary>
        private void StartInstallThread()
        {
            _btnInstall.Enabled = false;
            var t = new Thread(() =>
            {
                try
                {
                    Directory.CreateDirectory(_installDir);
                    // Written first so the folder exists and is marked before any package arrives.
                    File.WriteAllText(Path.Combine(_installDir, "portable.marker"),
                        "ZalneRel CAD 2027 Commercial Setup\n");

                    // Packages and the launcher are looked for beside the setup executable before
                    // anything is downloaded.
                    string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                    string[] zips = { "engine_freecad_26_3.zip", "vendor_py.zip", "app_bundle.zip" };
                    for (int i = 0; i < zips.Length; i++)
                    {
                        string zName = zips[i];
                        // Splits 0 to 90 percent evenly: with three packages the bases are 0, 30
                        // and 60, and each package uses base+2 to base+25.
                        int pctBase = (i * 90) / zips.Length;

                        // The engine package is skipped when its marker file from an earlier
                        // install is present, leaving the existing engine untouched.
                        if (zName == "engine_freecad_26_3.zip" && File.Exists(Path.Combine(_installDir, "engine", "FreeCAD", "bin", "occ_26_3.marker")))
                        {
                            SetProgress(pctBase + 25, "Motor C++ FreeCAD 26.3 (OCCT 8) já presente...");
                            continue;
                        }

                        SetProgress(pctBase + 2, "Preparando pacote " + (i + 1) + "/" + zips.Length + ": " + zName + "...");
                        string local = Path.Combine(exeDir, zName);
                        string tmpLocal = local;
                        // Only downloaded copies go to the temp folder; a package found beside the
                        // setup is extracted in place and never deleted.
                        if (!File.Exists(local))
                        {
                            tmpLocal = Path.Combine(Path.GetTempPath(), "tp_setup_" + zName);
                            // Download progress occupies base to base+22, for example 30 to 52 for
                            // the second package.
                            DownloadWithFailoverAndProgress(zName, tmpLocal, pctBase, 22);
                        }
                        SetProgress(pctBase + 24, "Extraindo " + zName + "...");
                        ExtractZipOverwrite(tmpLocal, _installDir);
                        // Deletes only the temp download, never a package that sat next to the
                        // setup executable.
                        if (tmpLocal != local && File.Exists(tmpLocal)) File.Delete(tmpLocal);
                    }

                    // Launcher EXE
                    string mainExe = Path.Combine(exeDir, "ZalneRel_CAD.exe");
                    // An existing launcher is overwritten when a local copy exists, but kept as is
                    // rather than downloaded again when no local copy exists.
                    string targetExe = Path.Combine(_installDir, "ZalneRel_CAD.exe");
                    if (File.Exists(mainExe))
                    {
                        File.Copy(mainExe, targetExe, true);
                    }
                    else if (!File.Exists(targetExe))
                    {
                        // Uses the 91 to 94 percent range left between the packages and
                        // registration.
                        DownloadWithFailoverAndProgress("ZalneRel_CAD.exe", targetExe, 91, 3);
                    }

                    SetProgress(95, "Registrando extensões .TORM / .STORMZ e atalhos...");
                    Program.RegisterWindowsIntegration(_installDir);

                    SetProgress(100, "Instalação concluída com sucesso!");
                    ExitResult = 0;

                    // Starting the app and closing the form must happen on the UI thread, hence
                    // Invoke.
                    this.Invoke((Action)(() =>
                    {
                        if (File.Exists(targetExe))
                            Process.Start(new ProcessStartInfo(targetExe) { WorkingDirectory = _installDir });
                        Close();
                    }));
                }
                catch (Exception ex)
                {
                    // After Cancel closes the form its handle is gone and Invoke would throw, so
                    // the error is dropped.
                    if (!IsHandleCreated) return; // the window was closed by Cancel
                    this.Invoke((Action)(() =>
                    {
                        MessageBox.Show("Falha durante a instalação:\n" + ex.Message, "Instalador ZalneRel CAD", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        _btnInstall.Enabled = true;
                    }));
                }
            });
            // As a background thread it cannot keep the process alive once the form closes and
            // Main returns.
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Tries each mirror in order and returns on the first complete download; if all fail, the
        /// last mirror's error message is wrapped in the thrown IOException.
        /// </summary>
        private void DownloadWithFailoverAndProgress(string fileName, string destFile, int pctStart, int pctSpan)
        {
            Exception lastEx = null;
            foreach (var mirror in Program.CdnMirrors)
            {
                string url = mirror.TrimEnd('/') + "/" + fileName;
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.UserAgent = "ZalneRel-CAD-Setup/2027.7.1";
                    req.AllowAutoRedirect = true;
                    // Timeout bounds getting the response; ReadWriteTimeout bounds each read of
                    // the body.
                    req.Timeout = 30000;
                    req.ReadWriteTimeout = 60000;
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var stream = resp.GetResponseStream())
                    using (var fs = new FileStream(destFile, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        // ContentLength is -1 when the server sends no length, which selects the
                        // fixed-progress branch below.
                        long total = resp.ContentLength;
                        long done = 0;
                        int read;
                        byte[] buffer = new byte[65536];
                        // Starting 181 ms in the past makes the first chunk report progress at
                        // once, since the throttle needs more than 180 ms.
                        int lastUpdate = Environment.TickCount - 181;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            fs.Write(buffer, 0, read);
                            done += read;
                            int now = Environment.TickCount;
                            if (now - lastUpdate > 180)
                            {
                                lastUpdate = now;
                                double mb = done / 1048576.0;
                                if (total > 0)
                                {
                                    double totalMb = total / 1048576.0;
                                    // Example: 50 MB of 100 MB with pctStart 30 and pctSpan 22
                                    // gives 30 + 22*50/100 = 41; multiplying before dividing keeps
                                    // the integer result from collapsing to zero.
                                    int val = pctStart + (int)((done * pctSpan) / total);
                                    SetProgress(val, string.Format("Baixando {0} ({1:0.0} / {2:0.0} MB)...", fileName, mb, totalMb));
                                }
                                else
                                {
                                    SetProgress(pctStart + 5, string.Format("Baixando {0} ({1:0.0} MB)...", fileName, mb));
                                }
                            }
                        }
                        // A body shorter than the declared length throws here, is caught below and
                        // makes the loop try the next mirror.
                        if (total > 0 && done < total) throw new IOException("Download de " + fileName + " incompleto: " + done + " de " + total + " bytes.");
                    }
                    return;
                }
                catch (Exception ex) { lastEx = ex; }
            }
            throw new IOException("Não foi possível baixar " + fileName + " dos servidores CDN ZalneRel: " + (lastEx != null ? lastEx.Message : "erro de rede"));
        }

        private static void ExtractZipOverwrite(string zipPath, string destDir)
        {
            // The trailing separator stops a sibling folder whose name merely starts with the same
            // text from passing the prefix check.
            string root = Path.GetFullPath(destDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    string destPath = Path.GetFullPath(Path.Combine(destDir, entry.FullName));
                    // Entries whose resolved path leaves the destination, for example through
                    // "..", are skipped rather than extracted.
                    if (!destPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                    // An empty Name means the entry is a directory, so only the folder is created.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(destPath);
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destPath));
                        // The final true overwrites files from an earlier install.
                        entry.ExtractToFile(destPath, true);
                    }
                }
            }
        }

        private void SetProgress(int val, string msg)
        {
            // Invoke blocks the worker until the UI thread has applied the update, then the
            // re-entered call does the work.
            if (this.InvokeRequired) { this.Invoke((Action)(() => SetProgress(val, msg))); return; }
            // Clamped because ProgressBar.Value throws outside its 0 to 100 range.
            _bar.Value = Math.Max(0, Math.Min(100, val));
            _status.Text = msg;
        }
    }
}
