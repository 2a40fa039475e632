/*
 * Downloads a payload as numbered chunk files into a temporary file, checks its SHA-256 and
 * returns the open stream positioned at the start. Open fetches the chunks in order and appends
 * each to the file. A failed chunk is retried after the file is cut back to where that chunk
 * began. Progress goes out through the caller's callback. The returned FileStream uses
 * DeleteOnClose, so the caller owns it and the temporary file is removed once it is disposed.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;

static class OnlinePayload
{
    /// <summary>
    /// Total, Expected and BaseUrl can each be overridden by an environment variable; Total must
    /// parse as an int or the type initializer throws.
    /// </summary>
    static readonly int Total = int.Parse(Environment.GetEnvironmentVariable("SETUP_PAYLOAD_SIZE") ?? "94949158");
    const int ChunkSize = 16777216;
    /// <summary>
    /// This is compared ordinally with BitConverter output, which is uppercase hex, so an override
    /// must also be uppercase.
    /// </summary>
    static readonly string Expected = Environment.GetEnvironmentVariable("SETUP_PAYLOAD_SHA256") ?? "730D62BBC80575AA351816D5D1CFB98644A4FFD222C21AAFBB60CACFDCC04E8F";
    static readonly string BaseUrl = Environment.GetEnvironmentVariable("SETUP_PAYLOAD_URL") ?? "https://downloads.example/launcher-v1/";

    internal static Stream Open(Action<int, int, string> report)
    {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        string path = Path.Combine(Path.GetTempPath(), "Infinity-" + Guid.NewGuid().ToString("N") + ".zip");
        FileStream file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose);
        try
        {
            byte[] buffer = new byte[81920];
            int chunk = 0;
            // The file length is the resume point. Chunk n covers the bytes from n*ChunkSize up to
            // the next boundary or Total. With the default Total of 94949158 that gives chunks 0
            // to 5, and the last one is 11063078 bytes long.
            while (file.Length < Total)
            {
                int start = checked((int)file.Length);
                int end = Math.Min(Total, start + ChunkSize);
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BaseUrl + chunk + ".bin");
                        request.Timeout = request.ReadWriteTimeout = 30000;
                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        using (Stream input = response.GetResponseStream())
                        {
                            int read;
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                // InvalidDataException is not an IOException, so an oversized
                                // chunk fails at once instead of being retried.
                                if (file.Position + read > end) throw new InvalidDataException("Taille inattendue.");
                                file.Write(buffer, 0, read);
                                // Reports only when the position crosses a million-byte boundary;
                                // moving from 999000 to 1080920 reports once, with 1.
                                if (file.Position / 1000000L != (file.Position - read) / 1000000L) report((int)file.Position, Total, "Téléchargement du launcher · " + file.Position / 1000000L + " / 95 Mo");
                            }
                            if (file.Position != end) throw new IOException("Téléchargement incomplet.");
                        }
                        break;
                    }
                    catch (Exception error)
                    {
                        // Only IOException and WebException are retried, for up to three attempts
                        // in all, and the short-read IOException above is one of them.
                        if (attempt >= 3 || !(error is IOException) && !(error is WebException)) throw;
                        // Drops what the failed attempt wrote so the retry appends from the
                        // chunk's start; chunk is not incremented, so the same chunk file is
                        // requested again.
                        file.SetLength(start);
                        file.Position = start;
                    }
                }
                chunk++;
            }
            // Rewinds for hashing and again afterwards, because ComputeHash reads to the end and
            // the caller reads from the start.
            file.Position = 0;
            using (SHA256 sha = SHA256.Create())
                if (BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "") != Expected) throw new InvalidDataException("Les fichiers téléchargés n’ont pas passé la vérification.");
            file.Position = 0;
            return file;
        }
        catch
        {
            // Disposing also deletes the temporary file through DeleteOnClose.
            file.Dispose();
            throw;
        }
    }
}
