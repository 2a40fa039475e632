// Stand-in for Windows Script Host's WScript.Shell, which this machine lacks. It holds only what
// Setup.Shortcut calls: CreateShortcut, and on the shortcut TargetPath, WorkingDirectory,
// IconLocation and Save. Save writes plain text lines holding the three values, not a .lnk file.
using System.IO;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
public class WshShell
{
    public WshShortcut CreateShortcut(string path) => new WshShortcut(path);
}

public class WshShortcut
{
    readonly string path;
    public WshShortcut(string path) { this.path = path; }
    public string TargetPath { get; set; }
    public string WorkingDirectory { get; set; }
    public string IconLocation { get; set; }
    public void Save() => File.WriteAllLines(path, new[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory, "IconLocation=" + IconLocation });
}
