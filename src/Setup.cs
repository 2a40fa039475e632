/*
 * Runs a per-user installer for a launcher, either as a small WinForms window or, with --test and
 * a folder, without any window. Install checks the target folder and takes the verified archive
 * from OnlinePayload.Open. It extracts only the entries listed in the archive's package.sha256
 * manifest and rehashes each file before moving it into place. With register set, it then adds
 * Start menu shortcuts, an optional desktop shortcut and an uninstall entry under the current
 * user's registry hive. Download and extraction progress both flow through one report callback,
 * which the window marshals onto its own thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

public static class Setup
{
    const string RegPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RenbeRenLauncher";
    /// <summary>
    /// A non-empty target folder is accepted only if it holds this file, which lets a later run
    /// reinstall into the same folder.
    /// </summary>
    const string Marker = ".infinity-launcher-install";
    static Form form;
    static TextBox folder;
    static Label status;
    static ProgressBar progress;
    static Button install;
    static CheckBox desktop;
    /// <summary>
    /// Set while Install runs so that FormClosing can refuse to close the window.
    /// </summary>
    static bool busy;

    [STAThread]
    public static int Main(string[] args)
    {
        // Test mode installs into args[1] without shortcuts or registry changes and writes a pass
        // file there. On failure it writes the exception next to the installer executable and
        // returns 1.
        if (args.Length == 2 && args[0] == "--test")
        {
            try
            {
                Install(args[1], false, false, (i, total, message) => { });
                File.WriteAllText(Path.Combine(args[1], "installer-test.txt"), "PASS: installation and SHA256 verification completed");
                return 0;
            }
            catch (Exception error)
            {
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "installer-test-error.txt"), error.ToString());
                return 1;
            }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        form = new Form { Text = "Installer RenbeRen", Width = 660, Height = 430, StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, BackColor = Color.FromArgb(18, 20, 31), ForeColor = Color.White };
        form.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        Label title = new Label { Text = "RENBEREN", Left = 30, Top = 25, Width = 560, Height = 40, Font = new Font("Segoe UI", 24, FontStyle.Bold) };
        Label subtitle = new Label { Text = "Minecraft 1.21.1 · Create Aeronautics · Combat", Left = 32, Top = 76, Width = 560, Height = 30 };
        Label info = new Label { Text = "Le launcher et Java seront téléchargés (95 Mo).\nLes mods et Minecraft seront préparés au premier lancement.", Left = 32, Top = 113, Width = 560, Height = 45 };
        folder = new TextBox { Left = 32, Top = 177, Width = 455, Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "InfinityLauncher") };
        Button browse = new Button { Left = 500, Top = 175, Width = 115, Height = 28, Text = "Parcourir…" };
        browse.Click += (s, e) => { using (FolderBrowserDialog dlg = new FolderBrowserDialog { Description = "Choisir le dossier du launcher", SelectedPath = folder.Text }) { if (dlg.ShowDialog(form) == DialogResult.OK) folder.Text = dlg.SelectedPath; } };
        desktop = new CheckBox { Left = 32, Top = 218, Width = 550, Text = "Créer un raccourci sur le Bureau", Checked = true };
        progress = new ProgressBar { Left = 32, Top = 258, Width = 582, Height = 20 };
        status = new Label { Left = 32, Top = 288, Width = 582, Height = 35, Text = "Prêt à installer. Aucun droit administrateur nécessaire." };
        install = new Button { Left = 442, Top = 332, Width = 172, Height = 36, Text = "Installer", BackColor = Color.FromArgb(154, 45, 174), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        install.Click += async (s, e) =>
        {
            // After a successful run the button reads "Terminer", so the next click only closes
            // the form.
            if (install.Text == "Terminer") { form.Close(); return; }
            busy = true; install.Enabled = false; folder.Enabled = false; browse.Enabled = false; desktop.Enabled = false;
            // The control values are read here on the UI thread, because Install runs on a pool
            // thread and must not touch the controls.
            string path = folder.Text; bool shortcut = desktop.Checked;
            try
            {
                // report runs on the worker thread, so its updates go through BeginInvoke. The
                // percentage is computed in long to avoid overflow: 47000000 of 94949158 shows 49.
                // During extraction the same bar shows the file count instead.
                await System.Threading.Tasks.Task.Run(() => Install(path, shortcut, true, (i, total, message) => form.BeginInvoke((Action)(() => { progress.Value = total == 0 ? 0 : (int)(i * 100L / total); status.Text = message; }))));
                status.Text = "Installation terminée. Lance RenbeRen depuis le menu Démarrer."; install.Text = "Terminer";
            }
            catch (Exception error)
            {
                MessageBox.Show(form, error.Message, "Installation interrompue", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // After a failure the inputs are enabled again, and the finally block re-enables
                // the button in either case.
                status.Text = "Installation interrompue. Tu peux réessayer."; folder.Enabled = true; browse.Enabled = true; desktop.Enabled = true;
            }
            finally { busy = false; install.Enabled = true; }
        };
        form.FormClosing += (s, e) => { if (busy) { e.Cancel = true; MessageBox.Show(form, "L’installation est en cours. Attends la fin de la copie."); } };
        form.Controls.AddRange(new Control[] { title, subtitle, info, folder, browse, desktop, progress, status, install });
        Application.Run(form);
        return 0;
    }

    /// <summary>
    /// Maps a manifest name to a full path under root. Rooted names and names containing a colon
    /// are rejected, then GetFullPath resolves ".." before the prefix check. With root C:\A\L,
    /// "../x" becomes C:\A\x, which lacks the "C:\A\L\" prefix and throws. The check relies on root
    /// having no trailing separator.
    /// </summary>
    static string SafePath(string root, string relative)
    {
        if (Path.IsPathRooted(relative) || relative.Contains(":")) throw new IOException("Chemin de fichier invalide.");
        string path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Chemin hors du dossier d’installation.");
        return path;
    }
    /// <summary>
    /// Returns lowercase hex so the result matches the manifest's hash format.
    /// </summary>
    static string Hash(Stream stream)
    {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
    static void Install(string requested, bool desktopShortcut, bool register, Action<int, int, string> report)
    {
        // Trimming the trailing separator keeps SafePath's root-plus-separator prefix test
        // correct.
        string root = Path.GetFullPath(requested).TrimEnd(Path.DirectorySeparatorChar);
        // Refuses a drive root or a very short path: "C:\" becomes "C:" after trimming, which is
        // shorter than 6 and also equals its own root.
        if (root.Length < 6 || root.Equals(Path.GetPathRoot(root).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) throw new IOException("Choisis un sous-dossier dédié au launcher.");
        if (Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any() && !File.Exists(Path.Combine(root, Marker))) throw new IOException("Ce dossier contient déjà des fichiers. Choisis un dossier vide dédié à RenbeRen.");
        Directory.CreateDirectory(root); if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new IOException("Choisis un dossier local standard.");
        // The marker is written before the download, so a failed attempt still leaves a folder
        // that the check above accepts next time.
        File.WriteAllText(Path.Combine(root, Marker), "RenbeRen Launcher 1.4.0");
        List<string> manifest = new List<string>();
        using (Stream payloadStream = OnlinePayload.Open(report))
        using (ZipArchive zip = new ZipArchive(payloadStream, ZipArchiveMode.Read))
        {
            ZipArchiveEntry manifestEntry = zip.GetEntry("package.sha256"); if (manifestEntry == null) throw new IOException("Archive incomplète.");
            Dictionary<string, string> expected = new Dictionary<string, string>(StringComparer.Ordinal);
            // Each line holds 64 hash characters and two separator characters, with the entry name
            // starting at index 66. Shorter lines are skipped, and a repeated name makes
            // Dictionary.Add throw. Because Hash returns lowercase, the listed hashes must be
            // lowercase to match.
            using (StreamReader reader = new StreamReader(manifestEntry.Open())) { string line; while ((line = reader.ReadLine()) != null) if (line.Length > 66) expected.Add(line.Substring(66), line.Substring(0, 64)); }
            int completed = 0;
            // Only names listed in the manifest are extracted; other archive entries are ignored.
            foreach (KeyValuePair<string, string> pair in expected)
            {
                string destination = SafePath(root, pair.Key);
                ZipArchiveEntry entry = zip.GetEntry(pair.Key); if (entry == null) throw new IOException("Fichier manquant : " + pair.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                // Walks from the file's folder up to root and refuses any reparse point along the
                // way. The break stops the walk at root, and the length condition stops it if the
                // path ever becomes shorter than root.
                for (string part = Path.GetDirectoryName(destination); part.Length >= root.Length; part = Path.GetDirectoryName(part))
                {
                    if ((File.GetAttributes(part) & FileAttributes.ReparsePoint) != 0) throw new IOException("Lien de dossier non autorisé.");
                    if (part.Equals(root, StringComparison.OrdinalIgnoreCase)) break;
                }
                // Each entry is extracted to a sibling temporary name and verified before the
                // existing file is touched, so a corrupted entry never replaces an installed one.
                string temp = destination + ".installing";
                using (Stream input = entry.Open())
                using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write))
                    input.CopyTo(output);
                using (FileStream output = File.OpenRead(temp))
                    if (Hash(output) != pair.Value) { File.Delete(temp); throw new IOException("Fichier corrompu : " + pair.Key); }
                if (File.Exists(destination))
                {
                    if ((File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0) throw new IOException("Lien de fichier non autorisé.");
                    // File.Move throws if the destination exists, hence the delete first. A link
                    // at the destination is refused rather than deleted.
                    File.Delete(destination);
                }
                File.Move(temp, destination);
                // Records each installed file in the same "hash  name" layout as the input
                // manifest.
                manifest.Add(pair.Value + "  " + pair.Key);
                // Extraction progress counts files, not bytes.
                completed++; report(completed, expected.Count, "Installation : " + pair.Key);
            }
        }
        Directory.CreateDirectory(Path.Combine(root, "pack", "mods"));
        // This list is written only after every listed file is in place.
        File.WriteAllLines(Path.Combine(root, "installed-files.sha256"), manifest, Encoding.UTF8);
        // Skipped in test mode.
        if (register)
        {
            string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "RenbeRen"); Directory.CreateDirectory(programs);
            Shortcut(Path.Combine(programs, "RenbeRen.lnk"), Path.Combine(root, "combat-launcher.exe"), root);
            Shortcut(Path.Combine(programs, "Désinstaller.lnk"), Path.Combine(root, "Uninstall.exe"), root);
            if (desktopShortcut) Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RenbeRen.lnk"), Path.Combine(root, "combat-launcher.exe"), root);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegPath))
            {
                key.SetValue("DisplayName", "RenbeRen Launcher"); key.SetValue("DisplayVersion", "1.4.0"); key.SetValue("Publisher", "RenbeRen"); key.SetValue("InstallLocation", root);
                // UninstallString is quoted so a root containing spaces still resolves. NoModify
                // and NoRepair are stored as DWORD values from the int 1.
                key.SetValue("DisplayIcon", Path.Combine(root, "logo.ico")); key.SetValue("UninstallString", "\"" + Path.Combine(root, "Uninstall.exe") + "\""); key.SetValue("NoModify", 1); key.SetValue("NoRepair", 1);
            }
        }
    }
    /// <summary>
    /// Creates a .lnk through the WScript.Shell COM object by late binding. It sets the target, the
    /// working directory and an icon taken from logo.ico in that directory, then saves.
    /// </summary>
    static void Shortcut(string file, string target, string directory)
    {
        object shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell"); Type type = shell.GetType(); object link = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { file }); Type linkType = link.GetType();
        linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { target }); linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { directory }); linkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { Path.Combine(directory, "logo.ico") }); linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
    }
}
