/*
 * Runs as a setup or uninstall program depending on its arguments and on whether a payload
 * resource is embedded in the executable. It also provides shared helpers: logo loading from an
 * embedded icon, uninstall registry entry creation, per-user startup registration, and full
 * removal of the installed files, shortcuts and registry keys. Uninstall mode shows a confirmation
 * dialog that calls the removal routine on the UI thread. Setup and update mode hand the derived
 * target folder to the setup form.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class OverlinkSetup {
    /// <summary>
    /// Picks the mode from the arguments. With no arguments and no embedded payload, the executable
    /// can only act as the uninstaller, so it opens the uninstall dialog. Any exception from
    /// argument parsing or from running a form is shown in a message box, and the process exits
    /// with 1.
    /// </summary>
    [STAThread]
    private static int Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try {
            bool hasPayload = Assembly.GetExecutingAssembly().GetManifestResourceInfo("OVERLINK_payload.zip") != null;
            // The explicit flag is checked first, so a payload-bearing executable can still be run
            // as an uninstaller with the uninstall flag.
            if ((args.Length == 1 && args[0] == "--uninstall") || (args.Length == 0 && !hasPayload)) {
                Application.Run(new OverlinkUninstallForm());
                return 0;
            }
            // A null result means a normal interactive setup. A non-null result means update mode,
            // and the value is the install folder.
            string updateTarget = OverlinkUpdateOptions.Parse(args);
            if (updateTarget != null) {
                // Lowering priority is best-effort; failure to change it does not stop the update.
                try {
                    Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;
                } catch {}
            }
            Application.Run(new OverlinkSetupForm(updateTarget, null));
            // Returns whatever Environment.ExitCode holds once the setup form's message loop ends,
            // so the form decides the result.
            return Environment.ExitCode;
        } catch (Exception e) {
            MessageBox.Show(e.Message, "OVERLINK Güncelleme", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Returns a new bitmap of exactly width by height that the caller must dispose, or null. The
    /// closest embedded PNG icon frame is scaled with high-quality resampling. If that fails, the
    /// executable's associated icon is used at its native size.
    /// </summary>
    internal static Image LoadLogo(int width, int height) {
        try {
            byte[] iconData = BestIconFrame("OVERLINK_icon.ico", Math.Max(width, height));
            if (iconData != null) {
                using (MemoryStream stream = new MemoryStream(iconData)) {
                    using (Image source = Image.FromStream(stream)) {
                        Bitmap bitmap = new Bitmap(width, height);
                        using (Graphics g = Graphics.FromImage(bitmap)) {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                            g.SmoothingMode = SmoothingMode.HighQuality;
                            g.DrawImage(source, new Rectangle(0, 0, width, height));
                        }
                        return bitmap;
                    }
                }
            }
        } catch {}
        try {
            Icon icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            return icon == null ? null : icon.ToBitmap();
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Parses the embedded .ico container: a 6-byte header with the entry count at offset 4, then
    /// 16-byte directory entries. It returns a copy of the PNG-encoded frame closest to
    /// minimumSize. Bitmap-encoded frames are ignored, and null is returned when the resource is
    /// missing or has no usable PNG frame.
    /// </summary>
    private static byte[] BestIconFrame(string resourceName, int minimumSize) {
        byte[] data;
        using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)) {
            if (input == null) return null;
            using (MemoryStream buffer = new MemoryStream()) {
                input.CopyTo(buffer);
                data = buffer.ToArray();
            }
        }
        // A buffer shorter than the header cannot hold the entry count.
        if (data.Length < 6) return null;
        int count = BitConverter.ToUInt16(data, 4);
        int best = 0; int selectedOffset = -1, selectedLength = 0;
        // The loop stops at the declared count or at the last entry that fits in the buffer,
        // whichever comes first.
        for (int i = 0; i < count && 6 + i * 16 + 16 <= data.Length; i++) {
            int entry = 6 + i * 16;
            // In a directory entry, a width byte of 0 means 256 pixels.
            int size = data[entry] == 0 ? 256 : data[entry];
            int length = BitConverter.ToInt32(data, entry + 8);
            int offset = BitConverter.ToInt32(data, entry + 12);
            // Entries whose byte range falls outside the buffer, or that are too short to hold a
            // PNG signature, are skipped.
            if (offset < 0 || length <= 8 || offset + length > data.Length) continue;
            // Requires the first four bytes of the PNG signature.
            if (data[offset] != 137 || data[offset + 1] != 80 || data[offset + 2] != 78 || data[offset + 3] != 71) continue;
            // Keeps the smallest frame at least minimumSize wide, or else the largest frame found.
            // For example, with minimum 64 and frames 16, 48, 256, 128 in that order: 16 is taken
            // first, then 48, then 256 because 48 is below 64, then 128 because it is still at
            // least 64 but smaller than 256.
            if (selectedOffset >= 0 && (best >= minimumSize ? (size < minimumSize || size >= best) : size <= best)) continue;
            best = size; selectedOffset = offset; selectedLength = length;
        }
        if (selectedOffset < 0) return null;
        byte[] frame = new byte[selectedLength];
        Buffer.BlockCopy(data, selectedOffset, frame, 0, selectedLength);
        return frame;
    }
}

internal static class OverlinkUpdateOptions {
    /// <summary>
    /// Accepts either no arguments or the single update flag. Anything else throws, and Main
    /// reports it.
    /// </summary>
    internal static string Parse(string[] args) {
        if (args.Length == 0) return null;
        if (args.Length != 1 || args[0] != "--update") throw new ArgumentException("Geçersiz güncelleme seçenekleri.");
        string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(root, "Programs", "OVERLINK");
    }
}

internal static class OverlinkUninstall {
    internal const string EntryKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\OVERLINK";
    internal const string UninstallerName = "OVERLINK-Kaldir.exe";

    internal static string InstallDir {
        get {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "OVERLINK");
        }
    }

    /// <summary>
    /// Copies the embedded uninstaller into installDir and writes the per-user Add/Remove Programs
    /// entry. If the uninstaller resource is absent, neither the file nor the registry entry is
    /// written.
    /// </summary>
    internal static void WriteEntry(string installDir, string exePath) {
        string uninstaller = Path.Combine(installDir, UninstallerName);
        using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("OVERLINK_uninstall.exe")) {
            if (input == null) return;
            using (FileStream output = File.Create(uninstaller)) {
                input.CopyTo(output);
            }
        }

        string version = "";
        try {
            // Drops any build metadata after '+'; for example "1.4.2+abc" becomes "1.4.2". On
            // failure the version stays empty and DisplayVersion is not written.
            version = (FileVersionInfo.GetVersionInfo(exePath).ProductVersion ?? "").Split('+')[0].Trim();
        } catch {}

        long sizeBytes = 0;
        try {
            // The total includes the uninstaller copied just above. An enumeration error leaves a
            // partial or zero sum.
            foreach (string file in Directory.GetFiles(installDir, "*", SearchOption.AllDirectories)) {
                sizeBytes += new FileInfo(file).Length;
            }
        } catch {}

        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(EntryKey)) {
            if (key == null) return;
            key.SetValue("DisplayName", "OVERLINK", RegistryValueKind.String);
            if (version.Length > 0) key.SetValue("DisplayVersion", version, RegistryValueKind.String);
            key.SetValue("Publisher", "Brivovik", RegistryValueKind.String);
            key.SetValue("DisplayIcon", "\"" + exePath + "\",0", RegistryValueKind.String);
            key.SetValue("InstallLocation", installDir, RegistryValueKind.String);
            key.SetValue("UninstallString", "\"" + uninstaller + "\" --uninstall", RegistryValueKind.String);
            key.SetValue("URLInfoAbout", "https://overlink.brivovik.com.tr", RegistryValueKind.String);
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is in kilobytes; for example, 5,242,880 bytes is stored as 5120. The
            // value is clamped so the cast to int cannot overflow.
            key.SetValue("EstimatedSize", (int)Math.Min(sizeBytes / 1024, int.MaxValue), RegistryValueKind.DWord);
            // Only the first call sets the date, so rewriting the entry later keeps the original
            // install date.
            if (key.GetValue("InstallDate") == null) {
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"), RegistryValueKind.String);
            }
        }
    }

    /// <summary>
    /// Stops running copies of the application started from the install folder. It then removes
    /// shortcuts, the startup value, the per-user class key and the uninstall entry, and optionally
    /// user data. Finally it deletes the install folder. Most steps swallow their own errors so one
    /// failure does not stop the rest.
    /// </summary>
    internal static void Run(bool removeUserData) {
        string installDir = InstallDir;
        foreach (Process process in Process.GetProcessesByName("OVERLINK")) {
            try {
                // Processes with the same name but started from another folder are left running.
                // Access errors reading MainModule also skip that process.
                if (!string.Equals(Path.GetDirectoryName(process.MainModule.FileName), installDir, StringComparison.OrdinalIgnoreCase))
                    continue;
                process.CloseMainWindow();
                // Asks the process to close gracefully, waits up to 5 seconds, then kills it and
                // waits up to 5 seconds more.
                if (!process.WaitForExit(5000)) {
                    process.Kill();
                    process.WaitForExit(5000);
                }
            } catch {
            } finally {
                try { process.Dispose(); } catch {}
            }
        }

        TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "OVERLINK"));
        TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "OVERLINK.lnk"));
        try {
            // Passing enabled as false deletes only the startup value. An empty exe path is not
            // used in that case.
            OverlinkStartupRegistration.Write(Registry.CurrentUser, OverlinkStartupRegistration.RunKey, false, "");
        } catch {}
        try {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\overlink", false);
        } catch {}
        try {
            Registry.CurrentUser.DeleteSubKeyTree(EntryKey, false);
        } catch {}

        // Roaming data is removed outright. In the local folder, every entry except AdminPanel is
        // deleted, and the folder itself is removed only if that left it empty.
        if (removeUserData) {
            TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Brivovik", "OVERLINK"));
            string localDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OVERLINK");
            try {
                foreach (string entry in Directory.GetFileSystemEntries(localDir)) {
                    if (string.Equals(Path.GetFileName(entry), "AdminPanel", StringComparison.OrdinalIgnoreCase)) continue;
                    TryDelete(entry);
                }
                if (Directory.GetFileSystemEntries(localDir).Length == 0) Directory.Delete(localDir);
            } catch {}
        }

        string self = Assembly.GetExecutingAssembly().Location;
        try {
            foreach (string entry in Directory.GetFileSystemEntries(installDir)) {
                // The running uninstaller's own file cannot be deleted while it runs, so it is
                // skipped here.
                if (string.Equals(entry, self, StringComparison.OrdinalIgnoreCase)) continue;
                TryDelete(entry);
            }
        } catch {}
        string cmd = Path.Combine(Environment.SystemDirectory, "cmd.exe");
        try {
            // A hidden shell waits about two seconds with three pings, then removes the whole
            // install folder. By then this process has usually exited, which releases its own
            // file.
            Process.Start(new ProcessStartInfo { FileName = cmd, Arguments = "/c ping -n 3 127.0.0.1 >nul & rd /s /q \"" + installDir + "\"", CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, UseShellExecute = false });
        } catch {}
    }

    /// <summary>
    /// Deletes a folder recursively or a single file. Missing paths and errors are ignored.
    /// </summary>
    private static void TryDelete(string path) {
        try {
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else if (File.Exists(path)) File.Delete(path);
        } catch {}
    }
}

internal static class OverlinkStartupRegistration {
    internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Returns true when the value exists and is not blank, and false when the key or value is
    /// absent. Null means the registry could not be read, such as on an access error.
    /// </summary>
    internal static bool? Read(RegistryKey root, string path) {
        try {
            using (RegistryKey key = root.OpenSubKey(path)) {
                return key != null && !String.IsNullOrWhiteSpace(Convert.ToString(key.GetValue("OVERLINK")));
            }
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Sets or removes the startup value under root\path, then reads it back and throws if the
    /// result differs from what was asked. Disabling when the key does not exist is a no-op, but
    /// enabling creates the key and throws if that fails.
    /// </summary>
    internal static void Write(RegistryKey root, string path, bool enabled, string exe) {
        using (RegistryKey key = enabled ? root.CreateSubKey(path) : root.OpenSubKey(path, true)) {
            if (key == null) {
                if (enabled) throw new IOException("Windows başlangıç kaydı oluşturulamadı.");
                return;
            }
            // The exe path is quoted so paths with spaces survive, followed by the tray-start flag
            // the application receives at login.
            string value = "\"" + exe + "\" --startup-tray";
            if (enabled) {
                key.SetValue("OVERLINK", value, RegistryValueKind.String);
            } else {
                key.DeleteValue("OVERLINK", false);
            }
            string actual = Convert.ToString(key.GetValue("OVERLINK"));
            if (enabled ? actual != value : !String.IsNullOrEmpty(actual)) throw new IOException("Windows başlangıç ayarı doğrulanamadı.");
        }
    }
}

internal sealed class OverlinkUninstallForm : Form {
    public OverlinkUninstallForm() {
        Text = "OVERLINK'i kaldır";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        // Layout coordinates below are in 96-DPI units and are scaled to the monitor's DPI.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        ClientSize = new Size(460, 210);
        BackColor = Color.FromArgb(13, 20, 37);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10f);
        try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch {}

        Label title = new Label();
        title.Text = "OVERLINK bu bilgisayardan kaldırılsın mı?";
        title.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
        title.AutoSize = false;
        title.Location = new Point(24, 22);
        title.Size = new Size(412, 30);
        Controls.Add(title);

        Label detail = new Label();
        detail.Text = "Uygulama dosyaları ve kısayollar silinir. Hesabın ve mesajların sunucuda kalır.";
        detail.ForeColor = Color.FromArgb(185, 198, 220);
        detail.AutoSize = false;
        detail.Location = new Point(24, 58);
        detail.Size = new Size(412, 44);
        Controls.Add(detail);

        CheckBox removeData = new CheckBox();
        removeData.Text = "Bu bilgisayardaki ayarlarımı ve verilerimi de sil";
        removeData.AutoSize = true;
        removeData.FlatStyle = FlatStyle.Flat;
        removeData.Location = new Point(24, 110);
        Controls.Add(removeData);

        Button remove = new Button();
        remove.Text = "Kaldır";
        remove.FlatStyle = FlatStyle.Flat;
        remove.FlatAppearance.BorderSize = 0;
        remove.BackColor = Color.FromArgb(220, 60, 80);
        remove.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        remove.Location = new Point(234, 152);
        remove.Size = new Size(96, 38);
        Controls.Add(remove);

        Button cancel = new Button();
        cancel.Text = "Vazgeç";
        cancel.FlatStyle = FlatStyle.Flat;
        cancel.FlatAppearance.BorderColor = Color.FromArgb(38, 54, 84);
        cancel.BackColor = Color.FromArgb(22, 32, 58);
        cancel.Location = new Point(340, 152);
        cancel.Size = new Size(96, 38);
        cancel.Click += delegate { Close(); };
        Controls.Add(cancel);
        CancelButton = cancel;

        // Both buttons are disabled before removal to prevent a second click or a cancel mid-run.
        // Run executes synchronously on the UI thread, so the window is unresponsive until it
        // returns, and then the dialog closes.
        remove.Click += delegate {
            remove.Enabled = false;
            cancel.Enabled = false;
            UseWaitCursor = true;
            OverlinkUninstall.Run(removeData.Checked);
            UseWaitCursor = false;
            MessageBox.Show(this, "OVERLINK kaldırıldı.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        };
    }
}
