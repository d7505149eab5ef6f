/*
 * Installs or updates the application from a zip payload through a small dialog. The constructor
 * picks the mode. With no update target it shows a startup checkbox and install and cancel
 * buttons, then waits for a click. With a target it shows only text and starts Install as soon as
 * the form is shown. Install extracts every archive entry into the target folder, writes the
 * uninstall entry and creates shortcuts; on a fresh install it also records the startup choice and
 * launches the extracted executable. Failures are reported in the detail label and through
 * Environment.ExitCode, which an update's caller reads after the form closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed class OverlinkSetupForm : Form {
    private readonly string updateTarget;
    private readonly Stream payload;
    private readonly Label detail = new Label();
    private readonly CheckBox startup = new CheckBox();
    private readonly Button install = new Button();
    private readonly Button cancel = new Button();

    public OverlinkSetupForm(string updateTarget, Stream payload) {
        this.updateTarget = updateTarget;
        // A null payload falls back to the archive embedded in this assembly. If that resource is
        // absent too, the stream stays null and Install reports the failure instead of the
        // constructor throwing.
        this.payload = payload ?? Assembly.GetExecutingAssembly().GetManifestResourceStream("OVERLINK_payload.zip");
        Text = updateTarget == null ? "OVERLINK Kurulum" : "OVERLINK Güncelleme";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96f, 96f);
        ClientSize = new Size(460, 230);
        BackColor = Color.FromArgb(13, 20, 37);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10f);
        // The icon is only cosmetic, so any failure to read it leaves the default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch {}

        PictureBox logo = new PictureBox();
        logo.Image = OverlinkSetup.LoadLogo(64, 64);
        logo.Location = new Point(24, 22);
        logo.Size = new Size(64, 64);
        Controls.Add(logo);

        Label title = new Label();
        title.Text = updateTarget == null ? "OVERLINK kurulsun mu?" : "OVERLINK güncelleniyor";
        title.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
        title.AutoSize = false;
        title.Location = new Point(104, 22);
        title.Size = new Size(332, 30);
        Controls.Add(title);

        detail.Text = updateTarget == null ? "Uygulama dosyaları ve kısayollar oluşturulur." : "Lütfen bekleyin, yeni sürüm kuruluyor.";
        detail.ForeColor = Color.FromArgb(185, 198, 220);
        detail.AutoSize = false;
        detail.Location = new Point(104, 58);
        detail.Size = new Size(332, 64);
        Controls.Add(detail);

        if (updateTarget != null) {
            // Nobody is at the keyboard during an update, so it starts as soon as the form shows.
            Shown += delegate { Install(); };
            // Returning here means the checkbox and buttons are never added, so an update shows
            // nothing the user could press while it runs.
            return;
        }

        startup.Text = "Windows açılınca OVERLINK'i başlat";
        startup.AutoSize = true;
        startup.FlatStyle = FlatStyle.Flat;
        startup.Location = new Point(24, 130);
        // Only a true result checks the box, so an install that never registered startup, or has
        // removed it, starts unchecked.
        startup.Checked = OverlinkStartupRegistration.Read(Registry.CurrentUser, OverlinkStartupRegistration.RunKey) == true;
        Controls.Add(startup);

        install.Text = "Kur";
        install.FlatStyle = FlatStyle.Flat;
        install.FlatAppearance.BorderSize = 0;
        install.BackColor = Color.FromArgb(40, 110, 220);
        install.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        install.Location = new Point(234, 172);
        install.Size = new Size(96, 38);
        install.Click += delegate { Install(); };
        Controls.Add(install);

        cancel.Text = "Vazgeç";
        cancel.FlatStyle = FlatStyle.Flat;
        cancel.FlatAppearance.BorderColor = Color.FromArgb(38, 54, 84);
        cancel.BackColor = Color.FromArgb(22, 32, 58);
        cancel.Location = new Point(340, 172);
        cancel.Size = new Size(96, 38);
        cancel.Click += delegate { Close(); };
        Controls.Add(cancel);
        CancelButton = cancel;
    }

    private void Install() {
        // Setup runs on the UI thread, like the uninstall.
        install.Enabled = false;
        cancel.Enabled = false;
        UseWaitCursor = true;
        // An update installs into the folder it was given, and a fresh install uses the fixed
        // install directory.
        string folder = updateTarget ?? OverlinkUninstall.InstallDir;
        string exePath = Path.Combine(folder, "OVERLINK.exe");
        try {
            if (payload == null) throw new InvalidOperationException("Kurulum paketi bulunamadı.");
            using (ZipArchive zip = new ZipArchive(payload, ZipArchiveMode.Read)) {
                Directory.CreateDirectory(folder);
                foreach (ZipArchiveEntry entry in zip.Entries) {
                    string target = Path.Combine(folder, entry.FullName);
                    // The parent folder is created before the name check. A directory entry such
                    // as data/, whose Name is empty, still yields its folder this way, and only
                    // entries with a file name are then written.
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (entry.Name.Length == 0) continue;
                    using (Stream input = entry.Open()) {
                        // File.Create truncates an existing file, which is how an update replaces
                        // a file that is already installed with the archived one.
                        using (FileStream output = File.Create(target)) {
                            input.CopyTo(output);
                        }
                    }
                }
            }
            OverlinkUninstall.WriteEntry(folder, exePath);
            CreateShortcuts(exePath);
            // Startup registration and launching happen only on a fresh install, so an update
            // leaves the existing Run value untouched.
            if (updateTarget == null) {
                OverlinkStartupRegistration.Write(Registry.CurrentUser, OverlinkStartupRegistration.RunKey, startup.Checked, exePath);
                Process.Start(exePath);
            }
        } catch (Exception e) {
            UseWaitCursor = false;
            detail.Text = "Kurulum tamamlanamadı: " + e.Message;
            detail.ForeColor = Color.FromArgb(240, 110, 125);
            // Exit code 1 marks the failure for whoever started the process.
            Environment.ExitCode = 1;
            // An update closes itself so that its caller gets the exit code.
            if (updateTarget == null) {
                // Install stays disabled while cancel is enabled again, so a failed fresh install
                // can only be dismissed, not retried.
                cancel.Enabled = true;
                return;
            }
        }
        Close();
    }

    private static void CreateShortcuts(string exePath) {
        // Shortcuts go through the Windows shell's COM object. Where it is missing, they are
        // skipped, and it is asked for first so that no empty Start menu folder is left.
        object shell;
        try {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        } catch {
            return;
        }
        string menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "OVERLINK");
        foreach (string link in new string[] { Path.Combine(menu, "OVERLINK.lnk"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "OVERLINK.lnk") }) {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(link));
                // The COM object is late-bound, so each member is reached by name through
                // reflection. A failure on one link is swallowed and the other link is still
                // tried.
                object shortcut = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { link });
                shortcut.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { exePath });
                shortcut.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
            } catch {}
        }
    }
}
