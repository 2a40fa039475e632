using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

// Serves an archive from memory on 127.0.0.1 the way OnlinePayload asks for it: 16 MiB pieces as
// 0.bin, 1.bin, ... Alter may change a piece before it is sent, given its chunk and attempt number.
sealed class PayloadServer : IDisposable
{
    const int ChunkSize = 16777216;
    readonly HttpListener listener = new HttpListener();
    readonly byte[] archive;
    public readonly Dictionary<int, int> Requests = new Dictionary<int, int>();
    public Func<int, int, byte[], byte[]> Alter = (chunk, attempt, piece) => piece;
    public readonly string Url;

    public PayloadServer(byte[] archive)
    {
        this.archive = archive;
        TcpListener free = new TcpListener(IPAddress.Loopback, 0); free.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/"; free.Stop();
        listener.Prefixes.Add(Url); listener.Start();
        Task.Run(() => { try { while (true) Answer(listener.GetContext()); } catch (Exception) { } });
    }

    void Answer(HttpListenerContext context)
    {
        int chunk = int.Parse(Path.GetFileNameWithoutExtension(context.Request.Url.AbsolutePath));
        int attempt;
        lock (Requests) Requests[chunk] = attempt = Requests.TryGetValue(chunk, out int count) ? count + 1 : 1;
        byte[] piece = Alter(chunk, attempt, archive.Skip(chunk * ChunkSize).Take(ChunkSize).ToArray());
        context.Response.ContentLength64 = piece.Length;
        context.Response.OutputStream.Write(piece, 0, piece.Length);
        context.Response.Close();
    }

    // The three settings OnlinePayload reads; sha256 replaces the archive's own hash when given.
    public Dictionary<string, string> Settings(string sha256 = null) => new Dictionary<string, string>
    {
        ["SETUP_PAYLOAD_URL"] = Url,
        ["SETUP_PAYLOAD_SIZE"] = archive.Length.ToString(),
        ["SETUP_PAYLOAD_SHA256"] = sha256 ?? Sha256(archive).ToUpperInvariant(),
    };

    public void Dispose() => listener.Close();

    public static string Sha256(byte[] data)
    {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    public static string Manifest(IDictionary<string, byte[]> files) => string.Concat(files.Select(file => Sha256(file.Value) + "  " + file.Key + "\n"));

    // A zip of the entries as given.
    public static byte[] Zip(IDictionary<string, byte[]> entries)
    {
        using (MemoryStream memory = new MemoryStream())
        {
            using (ZipArchive zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                foreach (KeyValuePair<string, byte[]> entry in entries)
                    using (Stream stream = zip.CreateEntry(entry.Key).Open()) stream.Write(entry.Value, 0, entry.Value.Length);
            return memory.ToArray();
        }
    }

    // The files with a package.sha256 that lists each of them, as the real download holds them.
    public static byte[] Package(IDictionary<string, byte[]> files) => Zip(new Dictionary<string, byte[]>(files) { ["package.sha256"] = Encoding.UTF8.GetBytes(Manifest(files)) });
}
