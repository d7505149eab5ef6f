/*
 * Tests setup, update, failure handling, uninstall, startup registration and argument parsing
 * against the real registry and special folders. Archives are built in memory around the
 * executable taken from the embedded payload, so an installed copy can actually run. Forms are
 * driven in two ways: by showing them and clicking buttons by their text, or, for updates, by
 * running a message loop that ends when the form closes itself. The tests share the install
 * directory, the current user's registry keys and Environment.ExitCode, which is why parallel runs
 * are turned off.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// test.runsettings points HOME at a test folder: Mono derives the registry and the
// special folders from it.
public class SetupTests {
    /// <summary>
    /// Returns the bytes of the executable entry inside the embedded payload, so tests can install
    /// or place a program that runs.
    /// </summary>
    private static byte[] PayloadExe() {
        using (ZipArchive zip = new ZipArchive(typeof(OverlinkSetupForm).Assembly.GetManifestResourceStream("OVERLINK_payload.zip"))) {
            using (Stream input = zip.GetEntry("OVERLINK.exe").Open()) {
                MemoryStream exe = new MemoryStream();
                input.CopyTo(exe);
                return exe.ToArray();
            }
        }
    }

    /// <summary>
    /// Builds a two-entry archive: the real executable, and data/readme.txt holding the given text,
    /// which tests read back to tell which version got installed.
    /// </summary>
    private static MemoryStream Zip(string text) {
        byte[] exe = PayloadExe();
        MemoryStream stream = new MemoryStream();
        // Passing true for leaveOpen lets the archive be disposed, which writes its central
        // directory, without closing the memory stream. The position is then rewound so the form
        // reads from the start.
        using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true)) {
            using (Stream output = zip.CreateEntry("OVERLINK.exe").Open()) output.Write(exe, 0, exe.Length);
            using (StreamWriter output = new StreamWriter(zip.CreateEntry("data/readme.txt").Open())) output.Write(text);
        }
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// Reads a process's command line from /proc. A process that has exited gives an IOException
    /// and an empty string, so the search simply skips it.
    /// </summary>
    private static string CommandLine(Process process) {
        try {
            return File.ReadAllText("/proc/" + process.Id + "/cmdline");
        } catch (IOException) {
            return "";
        }
    }

    /// <summary>
    /// Single throws unless exactly one button carries the text. The button is returned so a caller
    /// can check whether clicking it disposed it.
    /// </summary>
    private static Button Click(Form form, string text) {
        Button button = form.Controls.OfType<Button>().Single(b => b.Text == text);
        button.PerformClick();
        return button;
    }

    [Fact]
    public void InstallExtractsWritesEntryAndStartupAndStartsTheApplication() {
        string dir = OverlinkUninstall.InstallDir;
        string exe = Path.Combine(dir, "OVERLINK.exe");
        // Process ids taken before the install let the search below ignore programs that were
        // already running.
        int[] running = Process.GetProcesses().Select(p => p.Id).ToArray();
        using (OverlinkSetupForm form = new OverlinkSetupForm(null, Zip("v2"))) {
            form.Show();
            // Checking the box makes the install write the Run value asserted at the end.
            form.Controls.OfType<CheckBox>().Single().Checked = true;
            Click(form, "Kur");
            // A successful fresh install closes the shown form, which disposes it.
            Assert.True(form.IsDisposed);
        }
        // Mono names every managed process after its runtime, so the started one is found by its
        // command line, once it has one.
        Process started = null;
        // Polls for up to ten seconds. If nothing turns up, started stays null and Kill fails the
        // test.
        SpinWait.SpinUntil(() => (started = Process.GetProcesses().FirstOrDefault(p => !running.Contains(p.Id) && CommandLine(p).Contains(exe))) != null, 10000);
        started.Kill();

        Assert.Equal("v2", File.ReadAllText(Path.Combine(dir, "data", "readme.txt")));
        string uninstaller = Path.Combine(dir, OverlinkUninstall.UninstallerName);
        // The written uninstaller is loaded to prove that it carries no copy of the payload
        // resource.
        Assert.Null(Assembly.Load(File.ReadAllBytes(uninstaller)).GetManifestResourceInfo("OVERLINK_payload.zip"));
        using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(OverlinkUninstall.EntryKey)) {
            Assert.Equal("OVERLINK", entry.GetValue("DisplayName"));
            Assert.Equal("1.0.0", entry.GetValue("DisplayVersion"));
            Assert.Equal("\"" + uninstaller + "\" --uninstall", entry.GetValue("UninstallString"));
        }
        using (RegistryKey run = Registry.CurrentUser.OpenSubKey(OverlinkStartupRegistration.RunKey)) {
            Assert.Equal("\"" + exe + "\" --startup-tray", run.GetValue("OVERLINK"));
        }
    }

    [Fact]
    public void UpdateStartsByItselfAndReplacesTheFiles() {
        // With a lone --update the parsed target is the install directory, so the update
        // overwrites a file first seeded with v1.
        string dir = OverlinkUpdateOptions.Parse(new[] { "--update" });
        Directory.CreateDirectory(Path.Combine(dir, "data"));
        File.WriteAllText(Path.Combine(dir, "data", "readme.txt"), "v1");
        // ExitCode is process-wide and earlier tests may have set it, so it is cleared first.
        Environment.ExitCode = 0;
        // Application.Run returns only once the form closes itself after the install that started
        // on Shown.
        Application.Run(new OverlinkSetupForm(dir, Zip("v2")));
        Assert.Equal(0, Environment.ExitCode);
        Assert.Equal("v2", File.ReadAllText(Path.Combine(dir, "data", "readme.txt")));
    }

    [Fact]
    public void FailureShowsTheMessageInTheFormAndExitsWithOne() {
        try {
            // Three bytes are not a readable zip, so opening the archive throws and the fresh
            // install keeps the form open with the error.
            using (OverlinkSetupForm form = new OverlinkSetupForm(null, new MemoryStream(new byte[] { 1, 2, 3 }))) {
                form.Show();
                Click(form, "Kur");
                Assert.Equal(1, Environment.ExitCode);
                Assert.False(form.IsDisposed);
                Assert.Contains(form.Controls.OfType<Label>(), l => l.Text.StartsWith("Kurulum tamamlanamadı: "));
                // Cancel stays usable after a failure, and closing through it disposes the form.
                Assert.True(Click(form, "Vazgeç").IsDisposed);
            }
            // An update closes itself on failure, so that its caller gets the exit code.
            Environment.ExitCode = 0;
            // An empty stream fails the same way. The update form must close by itself, or
            // Application.Run would never return.
            Application.Run(new OverlinkSetupForm(Path.Combine(Path.GetTempPath(), "overlink-none"), new MemoryStream()));
            Assert.Equal(1, Environment.ExitCode);
        } finally {
            // The reset keeps a nonzero exit code from leaking to later tests or the test runner.
            Environment.ExitCode = 0;
        }
    }

    [Fact]
    public void UninstallRemovesEntryStartupAndFilesAndUserDataOnlyWhenAsked() {
        string dir = OverlinkUninstall.InstallDir;
        string exe = Path.Combine(dir, "OVERLINK.exe");
        string roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Brivovik", "OVERLINK");
        string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OVERLINK");
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(exe, PayloadExe());
        OverlinkUninstall.WriteEntry(dir, exe);
        OverlinkStartupRegistration.Write(Registry.CurrentUser, OverlinkStartupRegistration.RunKey, true, exe);
        Directory.CreateDirectory(roaming);
        Directory.CreateDirectory(Path.Combine(local, "AdminPanel"));
        File.WriteAllText(Path.Combine(local, "settings.json"), "{}");

        // Run(false) removes the uninstall entry, the Run value and the installed files, but keeps
        // user data in both the roaming and the local folder.
        OverlinkUninstall.Run(false);
        Assert.Null(Registry.CurrentUser.OpenSubKey(OverlinkUninstall.EntryKey));
        Assert.Equal(false, OverlinkStartupRegistration.Read(Registry.CurrentUser, OverlinkStartupRegistration.RunKey));
        Assert.Empty(Directory.GetFileSystemEntries(dir));
        Assert.True(Directory.Exists(roaming));
        Assert.True(File.Exists(Path.Combine(local, "settings.json")));

        // Run(true) also deletes the roaming folder and the local settings file, yet the
        // AdminPanel subfolder under the local folder must survive.
        OverlinkUninstall.Run(true);
        Assert.False(Directory.Exists(roaming));
        Assert.Equal(new[] { Path.Combine(local, "AdminPanel") }, Directory.GetFileSystemEntries(local));
    }

    [Fact]
    public void StartupRegistrationWritesReadsAndRemovesTheRunValue() {
        const string path = @"Software\OverlinkTests\Run";
        // The test key tree is cleared first so results don't depend on earlier runs. Passing
        // false lets the call succeed when the tree is missing.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\OverlinkTests", false);
        // Disabling startup where no key exists must not create the key.
        OverlinkStartupRegistration.Write(Registry.CurrentUser, path, false, "");
        Assert.Null(Registry.CurrentUser.OpenSubKey(path));

        OverlinkStartupRegistration.Write(Registry.CurrentUser, path, true, "/apps/OVERLINK.exe");
        Assert.Equal(true, OverlinkStartupRegistration.Read(Registry.CurrentUser, path));
        using (RegistryKey run = Registry.CurrentUser.OpenSubKey(path)) {
            // The stored value quotes the path and appends --startup-tray.
            Assert.Equal("\"/apps/OVERLINK.exe\" --startup-tray", run.GetValue("OVERLINK"));
        }
        OverlinkStartupRegistration.Write(Registry.CurrentUser, path, false, "");
        Assert.Equal(false, OverlinkStartupRegistration.Read(Registry.CurrentUser, path));
    }

    [Fact]
    public void UpdateOptionsTakeNothingOrASingleUpdate() {
        // No arguments means a fresh install with a null target, and a single --update maps to the
        // install directory. A repeated or unknown flag is rejected.
        Assert.Null(OverlinkUpdateOptions.Parse(new string[0]));
        Assert.Equal(OverlinkUninstall.InstallDir, OverlinkUpdateOptions.Parse(new[] { "--update" }));
        Assert.Throws<ArgumentException>(() => OverlinkUpdateOptions.Parse(new[] { "--update", "--update" }));
        Assert.Throws<ArgumentException>(() => OverlinkUpdateOptions.Parse(new[] { "--install" }));
    }
}
