/*
 * Runs the built Setup program under mono in its --test mode as a child process, giving it a
 * target folder and, through its environment, the settings of a PayloadServer holding the archive.
 * Each test then checks the exit code, the message in the error file and what ended up in the
 * target. Some tests alter the served chunks to see which faults are retried. xUnit builds a new
 * instance for each test, so each gets its own temporary work folder, removed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// Every test-mode run writes installer-test-error.txt next to the one Setup.exe, and the window
// test sets the settings in this process, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the built Setup.exe in its test mode, as a child process, against a payload served here.
public class InstallTests : IDisposable
{
    /// <summary>
    /// The assembly that holds Setup is the program that runs, so the tests exercise the built
    /// executable itself.
    /// </summary>
    static readonly string Exe = typeof(Setup).Assembly.Location;
    static readonly string ErrorFile = Path.Combine(Path.GetDirectoryName(Exe), "installer-test-error.txt");
    readonly string work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"))).FullName;
    static readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]> { ["combat-launcher.exe"] = Encoding.UTF8.GetBytes("launcher"), ["data/config.txt"] = Encoding.UTF8.GetBytes("config") };

    public void Dispose() => Directory.Delete(work, true);

    static int Run(PayloadServer server, string target, string sha256 = null)
    {
        // Cleared first, so a message left by an earlier run can never satisfy a later Contains
        // check.
        File.Delete(ErrorFile);
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Exe + "\" --test \"" + target + "\"") { UseShellExecute = false };
        // The child gets the URL, size and hash as environment variables; a non-null sha256
        // replaces the archive's real hash.
        foreach (KeyValuePair<string, string> setting in server.Settings(sha256)) start.EnvironmentVariables[setting.Key] = setting.Value;
        using (Process process = Process.Start(start)) { process.WaitForExit(); return process.ExitCode; }
    }

    static int Run(byte[] archive, string target)
    {
        // The server lives for this run only and stops once the process has exited.
        using (PayloadServer server = new PayloadServer(archive)) return Run(server, target);
    }

    [Fact]
    public void PayloadOfSeveralChunksInstallsEveryFile()
    {
        // Random bytes do not compress, so the archive stays over one 16 MiB chunk.
        byte[] large = new byte[17000000]; new Random(1).NextBytes(large);
        Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(Files) { ["runtime/java.bin"] = large };
        string target = Path.Combine(work, "launcher");
        using (PayloadServer server = new PayloadServer(PayloadServer.Package(files)))
        {
            Assert.Equal(0, Run(server, target));
            // Both chunks, and no others, must have been asked for: 17,000,000 bytes is past
            // 16,777,216 but under twice that.
            Assert.Equal(new[] { 0, 1 }, server.Requests.Keys.OrderBy(chunk => chunk));
        }
        Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(target, "installer-test.txt")));
        foreach (KeyValuePair<string, byte[]> file in files) Assert.Equal(file.Value, File.ReadAllBytes(Path.Combine(target, file.Key)));
        // ReadAllLines drops the line breaks, so each line gets its \n back before the text is
        // compared with what Manifest writes.
        Assert.Equal(PayloadServer.Manifest(files), string.Concat(File.ReadAllLines(Path.Combine(target, "installed-files.sha256")).Select(line => line + "\n")));
        // This folder is expected even though no payload entry lies in it.
        Assert.True(Directory.Exists(Path.Combine(target, "pack", "mods")));
    }

    [Fact]
    public void PayloadWhoseHashDiffersIsRefused()
    {
        string target = Path.Combine(work, "launcher");
        using (PayloadServer server = new PayloadServer(PayloadServer.Package(Files)))
            Assert.Equal(1, Run(server, target, PayloadServer.Sha256(new byte[1]).ToUpperInvariant()));
        Assert.Contains("vérification", File.ReadAllText(ErrorFile));
        Assert.False(File.Exists(Path.Combine(target, "combat-launcher.exe")));
    }

    [Fact]
    public void OnlyEmptyOrMarkedFoldersAreInstalledInto()
    {
        string foreign = Directory.CreateDirectory(Path.Combine(work, "documents")).FullName;
        File.WriteAllText(Path.Combine(foreign, "notes.txt"), "mine");
        // A folder holding a file the installer did not put there is refused, and the checks below
        // show it is left exactly as it was.
        Assert.Equal(1, Run(PayloadServer.Package(Files), foreign));
        Assert.Contains("contient déjà des fichiers", File.ReadAllText(ErrorFile));
        Assert.Equal(new[] { Path.Combine(foreign, "notes.txt") }, Directory.GetFileSystemEntries(foreign));

        string target = Path.Combine(work, "launcher");
        Assert.Equal(0, Run(PayloadServer.Package(Files), target));
        // Installing again into a folder the first run filled must still succeed.
        Assert.Equal(0, Run(PayloadServer.Package(Files), target));
    }

    [Fact]
    public void FileWhoseHashDiffersIsRefusedAndTheInstalledOneKept()
    {
        string target = Path.Combine(work, "launcher");
        Assert.Equal(0, Run(PayloadServer.Package(Files), target));
        // The manifest lists the hash of "launcher 2" while the entry holds "tampered", so the
        // content check fails for that file.
        byte[] manifest = Encoding.UTF8.GetBytes(PayloadServer.Manifest(new Dictionary<string, byte[]> { ["combat-launcher.exe"] = Encoding.UTF8.GetBytes("launcher 2") }));
        Assert.Equal(1, Run(PayloadServer.Zip(new Dictionary<string, byte[]> { ["combat-launcher.exe"] = Encoding.UTF8.GetBytes("tampered"), ["package.sha256"] = manifest }), target));
        Assert.Contains("Fichier corrompu : combat-launcher.exe", File.ReadAllText(ErrorFile));
        Assert.Equal("launcher", File.ReadAllText(Path.Combine(target, "combat-launcher.exe")));
        // The installed file keeps its old content and no .installing copy is left behind.
        Assert.False(File.Exists(Path.Combine(target, "combat-launcher.exe.installing")));
    }

    [Fact]
    public void ManifestPathLeavingTheFolderIsRefused()
    {
        // A manifest entry named ../x would land in the work folder beside the target.
        Assert.Equal(1, Run(PayloadServer.Package(new Dictionary<string, byte[]> { ["../x"] = Encoding.UTF8.GetBytes("outside") }), Path.Combine(work, "launcher")));
        Assert.Contains("hors du dossier", File.ReadAllText(ErrorFile));
        Assert.False(File.Exists(Path.Combine(work, "x")));
    }

    [Fact]
    public void ArchiveWithoutManifestIsRefused()
    {
        // Zip, unlike Package, adds no package.sha256.
        Assert.Equal(1, Run(PayloadServer.Zip(Files), Path.Combine(work, "launcher")));
        Assert.Contains("Archive incomplète", File.ReadAllText(ErrorFile));
    }

    [Fact]
    public void ShortChunkIsRetriedButOverlongChunkIsNot()
    {
        using (PayloadServer server = new PayloadServer(PayloadServer.Package(Files)))
        {
            // Each chunk's first request gets half its bytes and any later one the full piece;
            // this small archive has only chunk 0, asked for twice.
            server.Alter = (chunk, attempt, piece) => attempt == 1 ? piece.Take(piece.Length / 2).ToArray() : piece;
            Assert.Equal(0, Run(server, Path.Combine(work, "retried")));
            Assert.Equal(2, server.Requests[0]);
        }
        using (PayloadServer server = new PayloadServer(PayloadServer.Package(Files)))
        {
            // Every response carries one extra byte; chunk 0 is asked for only once, so a too-long
            // piece ends the run instead of being retried.
            server.Alter = (chunk, attempt, piece) => piece.Concat(new byte[1]).ToArray();
            Assert.Equal(1, Run(server, Path.Combine(work, "overlong")));
            Assert.Equal(1, server.Requests[0]);
            Assert.Contains("Taille inattendue", File.ReadAllText(ErrorFile));
        }
    }
}
