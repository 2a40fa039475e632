/*
 * Drives the real setup window on a background STA thread of this process. It waits for the form,
 * types the target folder into its text box and clicks Installer. Once the button reads Terminer,
 * it checks the uninstall registry key and the three shortcut files, then clicks again and expects
 * Main to return 0. Dispose removes the key, the Start-menu folder, the desktop shortcut and the
 * target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Runs the window in this process, under the display in DISPLAY, and installs through it.
public class WindowTests : IDisposable
{
    const string RegPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RenbeRenLauncher";
    readonly string target = Path.Combine(Path.GetTempPath(), "setup-window-" + Guid.NewGuid().ToString("N"));
    readonly string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "RenbeRen");
    readonly string desktop = Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)).FullName;

    public void Dispose()
    {
        // false keeps this from throwing when the key was never written.
        Registry.CurrentUser.DeleteSubKeyTree(RegPath, false);
        if (Directory.Exists(programs)) Directory.Delete(programs, true);
        File.Delete(Path.Combine(desktop, "RenbeRen.lnk"));
        if (Directory.Exists(target)) Directory.Delete(target, true);
    }

    /// <summary>
    /// Shortcuts are read as text lines; Single throws unless exactly one TargetPath= line is
    /// present.
    /// </summary>
    static string Target(string shortcut) => File.ReadAllLines(shortcut).Single(line => line.StartsWith("TargetPath=")).Substring("TargetPath=".Length);

    [Fact]
    public void InstallFromTheWindowAddsShortcutsAndUninstallEntry()
    {
        using (PayloadServer server = new PayloadServer(PayloadServer.Package(new[] { "combat-launcher.exe", "Uninstall.exe", "logo.ico" }.ToDictionary(name => name, Encoding.UTF8.GetBytes))))
        {
            // OnlinePayload reads these once, when the window's install first reaches it.
            foreach (KeyValuePair<string, string> setting in server.Settings()) Environment.SetEnvironmentVariable(setting.Key, setting.Value);
            int exit = -1;
            // Windows Forms needs an STA thread; marking it background keeps a hung window from
            // holding the test process open.
            Thread ui = new Thread(() => exit = Setup.Main(new string[0])) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA); ui.Start();
            Form form = null;
            // Polls every 100 ms for at most 30 s; if no form appears, form stays null and the
            // next line throws.
            for (int wait = 0; form == null && wait < 300; wait++) { Thread.Sleep(100); form = Application.OpenForms.Cast<Form>().FirstOrDefault(); }
            // Controls are read and changed through Invoke, on the thread that owns the form.
            Button install = (Button)form.Invoke((Func<Button>)(() => form.Controls.OfType<Button>().Single(button => button.Text == "Installer")));
            form.Invoke((Action)(() => { form.Controls.OfType<TextBox>().Single().Text = target; install.PerformClick(); }));
            Func<string> text = () => (string)form.Invoke((Func<string>)(() => install.Text));
            // Up to 600 polls of 100 ms, one minute, for the install to finish.
            for (int wait = 0; text() != "Terminer" && wait < 600; wait++) Thread.Sleep(100);
            Assert.Equal("Terminer", text());

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegPath))
            {
                Assert.Equal("RenbeRen Launcher", key.GetValue("DisplayName"));
                Assert.Equal(target, key.GetValue("InstallLocation"));
                Assert.Equal("\"" + Path.Combine(target, "Uninstall.exe") + "\"", key.GetValue("UninstallString"));
            }
            Assert.Equal(Path.Combine(target, "combat-launcher.exe"), Target(Path.Combine(programs, "RenbeRen.lnk")));
            Assert.Equal(Path.Combine(target, "Uninstall.exe"), Target(Path.Combine(programs, "Désinstaller.lnk")));
            Assert.Equal(Path.Combine(target, "combat-launcher.exe"), Target(Path.Combine(desktop, "RenbeRen.lnk")));

            // A second click, on the button now reading Terminer, is expected to end Main within
            // 10 s with exit code 0.
            form.Invoke((Action)(() => install.PerformClick()));
            Assert.True(ui.Join(10000));
            Assert.Equal(0, exit);
        }
    }
}
