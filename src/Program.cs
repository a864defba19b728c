/*
 * Installs a bundled program for the whole machine or for the current user. Main checks whether
 * the process runs as an administrator and picks the install folder from that. It copies two
 * embedded resources into that folder, then creates two shortcuts by starting PowerShell. The
 * steps run in a fixed order because the shortcuts point at the extracted program and use the icon
 * only if its file exists. An exception from any step other than the icon extraction prints its
 * message and ends the process with exit code 1.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Diagnostics;

class Program
{
    static void Main(string[] args)
    {
        try
        {
            Console.WriteLine("FenlaRen Mind Installer");
            Console.WriteLine("======================");
            Console.WriteLine();

            // Prüfe Administrator-Rechte
            bool isAdmin = IsAdministrator();

            // Installiere in Program Files (Admin) oder LocalAppData (Normal User)
            string installDir;
            // Administrators get the Program Files location and everyone else gets a folder under
            // the per-user local application data, so a non-admin run does not need to write to
            // Program Files.
            if (isAdmin)
            {
                installDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "FenlaRen",
                    "Mind"
                );
            }
            else
            {
                installDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FenlaRen",
                    "Mind"
                );
            }

            Console.WriteLine($"Installationsverzeichnis: {installDir}");
            Console.WriteLine();

            // Erstelle Verzeichnis
            if (!Directory.Exists(installDir))
            {
                // CreateDirectory also creates missing parent folders, so the intermediate folder
                // need not exist first.
                Directory.CreateDirectory(installDir);
                Console.WriteLine($"Verzeichnis erstellt: {installDir}");
            }

            // Extrahiere EXE aus Ressource
            string targetExePath = Path.Combine(installDir, "fenlaren-mind.exe");
            
            string iconPath = Path.Combine(installDir, "fenlaren-mind-icon.ico");

            // Extrahiere Ressourcen aus dieser Assembly
            ExtractResource("fenlaren_mind_exe", targetExePath);
            Console.WriteLine($"EXE extrahiert nach {targetExePath}");

            // Extrahiere Icon falls vorhanden
            try
            {
                // A failure here is caught and only reported, so setup continues, and the
                // shortcuts then leave out the icon because CreateShortcutPS checks that the file
                // exists.
                ExtractResource("fenlaren_mind_icon_ico", iconPath);
                Console.WriteLine($"Icon extrahiert");
            }
            catch
            {
                Console.WriteLine($"Icon nicht in Ressourcen gefunden");
            }

            // Erstelle Startmenu-Verknüpfung
            string startMenuPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                "FenlaRen",
                "Mind.lnk"
            );
            // The Start menu shortcut sits in its own subfolder, which CreateShortcutPS creates if
            // it is missing.
            CreateShortcutPS(startMenuPath, targetExePath, installDir, iconPath);
            Console.WriteLine($"Startmenu-Verknuepfung erstellt");

            // Für Desktop-Verknüpfung
            string desktopPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "FenlaRen Mind.lnk"
            );
            CreateShortcutPS(desktopPath, targetExePath, installDir, iconPath);
            Console.WriteLine($"Desktop-Verknuepfung erstellt");

            Console.WriteLine();
            
            // The hint about a system-wide install is printed only for per-user installs.
            if (!isAdmin)
            {
                Console.WriteLine($"HINWEIS: Installation ohne Admin-Rechte in {installDir}");
                Console.WriteLine("Für eine Systemweite Installation bitte als Administrator ausführen.");
            }
            
            Console.WriteLine($"Installation abgeschlossen!");
            Console.WriteLine($"FenlaRen Mind wurde installiert in: {installDir}");
        }
        catch (Exception ex)
        {
            // Exit code 1 lets a calling script tell a failed install from a successful one.
            Console.WriteLine($"FEHLER: {ex.Message}");
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Returns true only when the current token is in the built-in Administrators role, and any
    /// exception is treated as non-admin, which sends the install to the per-user folder.
    /// </summary>
    static bool IsAdministrator()
    {
        try
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// File.Create truncates, so an existing file at targetPath is overwritten. A missing resource
    /// returns a null stream and throws before any file is created, which the icon step's catch
    /// relies on.
    /// </summary>
    static void ExtractResource(string resourceName, string targetPath)
    {
        using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream(resourceName))
        {
            if (stream == null)
                throw new Exception($"Ressource nicht gefunden: {resourceName}");

            using (FileStream fileStream = File.Create(targetPath))
            {
                stream.CopyTo(fileStream);
            }
        }
    }

    /// <summary>
    /// Builds a one-line PowerShell script that creates a WScript.Shell shortcut, sets its
    /// properties and saves it. Single quotes in the paths are doubled so they stay inside
    /// PowerShell single-quoted strings.
    /// </summary>
    static void CreateShortcutPS(string shortcutPath, string targetPath, string workingDir, string iconPath)
    {
        var shortcutDir = Path.GetDirectoryName(shortcutPath);
        if (!Directory.Exists(shortcutDir))
            Directory.CreateDirectory(shortcutDir);

        // PowerShell Command zum Erstellen der Verknüpfung
        string psCommand = $@"$WshShell = New-Object -ComObject WScript.Shell; " +
            $@"$shortcut = $WshShell.CreateShortcut('{shortcutPath.Replace("'", "''")}'); " +
            $@"$shortcut.TargetPath = '{targetPath.Replace("'", "''")}'; " +
            $@"$shortcut.WorkingDirectory = '{workingDir.Replace("'", "''")}';";

        // Without IconLocation the shortcut shows the target program's own icon.
        if (File.Exists(iconPath))
        {
            psCommand += $@"$shortcut.IconLocation = '{iconPath.Replace("'", "''")}';";
        }

        // Save must come last because it writes the properties set so far to the .lnk file.
        psCommand += @"$shortcut.Save()";

        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-Command {psCommand}",
            CreateNoWindow = true,
            UseShellExecute = false
        };

        // Waiting lets this shortcut be written before the next step runs, and a failed script
        // fails the install.
        var process = Process.Start(psi);
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new Exception($"Verknüpfung nicht erstellt: {shortcutPath}");
    }
}
