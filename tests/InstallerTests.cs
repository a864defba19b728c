/*
 * Tests run the built installer under mono in a fresh temporary folder and check its exit code,
 * console output and the files it leaves behind. The constructor copies the program and the
 * powershell.exe stub into that folder, and Run starts the installer there with that folder's Work
 * subfolder as both working directory and HOME. Each run can be made as another user through
 * setpriv.
 */
using System.Diagnostics;
using Xunit;

// Starts the built installer under mono, as a user would, in a fresh working folder that is also HOME.
public class InstallerTests
{
    /// <summary>
    /// Four levels above the test binary folder is taken as the folder holding src and stubs.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    readonly string Work;
    readonly string Folder;

    public InstallerTests()
    {
        // The built program and the stand-ins are copied so that an unprivileged user can read them.
        Folder = Directory.CreateTempSubdirectory().FullName;
        // 0b111_101_101 gives the owner full rights and everyone else read and execute, so another
        // user can reach the copied files.
        File.SetUnixFileMode(Folder, (UnixFileMode)0b111_101_101);
        File.Copy(Path.Combine(Root, "src/bin/Debug/net48/Installer.exe"), Path.Combine(Folder, "Installer.exe"));
        Directory.CreateDirectory(Path.Combine(Folder, "stubs"));
        File.Copy(Path.Combine(Root, "stubs/powershell.exe"), Path.Combine(Folder, "stubs/powershell.exe"));
        // A backslash in the working folder's name, which is HOME, reaches the shortcut paths, as on Windows.
        Work = Directory.CreateDirectory(Path.Combine(Folder, @"work\folder")).FullName;
        // Full rights for everyone let a run under another user id write into this folder.
        File.SetUnixFileMode(Work, (UnixFileMode)0b111_111_111);
    }

    (int ExitCode, string Output) Run(params string[] asUser)
    {
        // With no arguments, mono runs as the test user; otherwise setpriv takes the given
        // arguments and then starts mono.
        string[] command = asUser.Length > 0 ? ["setpriv", .. asUser, "mono"] : ["mono"];
        var psi = new ProcessStartInfo(command[0], [.. command[1..], Path.Combine(Folder, "Installer.exe")]) { WorkingDirectory = Work, RedirectStandardOutput = true };
        psi.Environment["HOME"] = Work;
        // Putting the stubs folder first makes the powershell.exe stub the one found on PATH.
        psi.Environment["PATH"] = Path.Combine(Folder, "stubs") + ":" + psi.Environment["PATH"];
        using var process = Process.Start(psi)!;
        // Output is read to the end before waiting, so a full pipe cannot block the child while
        // the test waits on it.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    /// <summary>
    /// Builds the expected shortcut text, with one key=value line per field, each ending in a
    /// newline.
    /// </summary>
    static string Shortcut(string installDir) =>
        $"TargetPath={installDir}/fenlaren-mind.exe\nWorkingDirectory={installDir}\nIconLocation={installDir}/fenlaren-mind-icon.ico\n";

    [Fact]
    public void MachineWideInstallExtractsBothFilesAndShortcuts_AndRunsAgainOverIt()
    {
        // The expected install path is relative to the working folder, so the shortcut text
        // compares against the relative form "FenlaRen/Mind".
        string exe = Path.Combine(Work, "FenlaRen/Mind/fenlaren-mind.exe");
        byte[] bundled = File.ReadAllBytes(Path.Combine(Root, "stubs/fenlaren-mind.exe"));
        var first = Run();
        Assert.Equal(0, first.ExitCode);
        Assert.Contains("Verzeichnis erstellt: FenlaRen/Mind", first.Output);
        Assert.DoesNotContain("HINWEIS", first.Output);
        Assert.Equal(bundled, File.ReadAllBytes(exe));
        Assert.Equal(File.ReadAllBytes(Path.Combine(Root, "src/fenlaren-mind-icon.ico")), File.ReadAllBytes(Path.Combine(Work, "FenlaRen/Mind/fenlaren-mind-icon.ico")));
        Assert.Equal(Shortcut("FenlaRen/Mind"), File.ReadAllText(Path.Combine(Work, "FenlaRen/Mind.lnk")));
        Assert.Equal(Shortcut("FenlaRen/Mind"), File.ReadAllText(Path.Combine(Work, "Desktop/FenlaRen Mind.lnk")));

        // Replacing the installed exe with other content shows that a second run overwrites it
        // with the bundled bytes. The missing message shows that the existing folder is reused.
        File.WriteAllText(exe, "old");
        var again = Run();
        Assert.Equal(0, again.ExitCode);
        Assert.DoesNotContain("Verzeichnis erstellt", again.Output);
        Assert.Equal(bundled, File.ReadAllBytes(exe));
    }

    [Fact]
    public void PerUserInstallGoesUnderLocalApplicationDataWithHint()
    {
        string installDir = Path.Combine(Work, ".local/share/FenlaRen/Mind");
        // This runs under user and group id 65534 with no supplementary groups.
        var run = Run("--reuid=65534", "--regid=65534", "--clear-groups");
        Assert.Equal(0, run.ExitCode);
        // This run must print the full per-user path under HOME, and the shortcut must use that
        // same path.
        Assert.Contains($"HINWEIS: Installation ohne Admin-Rechte in {installDir}", run.Output);
        Assert.True(File.Exists(Path.Combine(installDir, "fenlaren-mind.exe")));
        Assert.Equal(Shortcut(installDir), File.ReadAllText(Path.Combine(Work, "Desktop/FenlaRen Mind.lnk")));
    }

    [Fact]
    public void FailedStepPrintsErrorAndExitsWithOne()
    {
        // A plain file named FenlaRen sits where the install folder would be created, so the step
        // fails and the installer must exit with 1.
        File.WriteAllText(Path.Combine(Work, "FenlaRen"), "");
        var run = Run();
        Assert.Equal(1, run.ExitCode);
        Assert.Contains("FEHLER: ", run.Output);
    }
}
