/*
 * Downloads one release file over HTTPS into a new file, then checks its size and SHA-256 before
 * callers may use it. Download rejects any URL other than plain https with no user info, query or
 * fragment. It streams the body while enforcing the expected byte count and reporting whole
 * percentages, and finishes by calling Validate, which callers can also run again on its own
 * later.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace ZalvoVia
{
    public static class Payload
    {
        public static void Download(string url, string file, long size, string hash, IProgress<int> progress, CancellationToken cancel)
        {
            Uri uri = new Uri(url);
            if (uri.Scheme != "https" || uri.UserInfo != "" || uri.Fragment != "" || uri.Query != "")
                throw new InvalidDataException("Alamat unduhan tidak valid.");
            // Sets the process-wide protocol setting, so every later WebRequest in the process
            // also uses TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            // Redirects are not followed, so any 3xx answer fails the OK check below.
            request.AllowAutoRedirect = false;
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            request.UserAgent = "TordaRel/1.0.70";
            // Cancelling aborts the request, which also breaks a Read that is blocked waiting on
            // the network.
            using (cancel.Register(request.Abort))
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new IOException("Server unduhan belum siap. Hubungi admin.");
                // ContentLength is -1 when the server sends no length, so the check is skipped and
                // the loop's size cap applies instead.
                if (response.ContentLength >= 0 && response.ContentLength != size)
                    throw new InvalidDataException("Ukuran paket di server berbeda. Hubungi admin.");
                using (Stream input = response.GetResponseStream())
                using (FileStream output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[131072];
                    long total = 0;
                    int last = -1;
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        cancel.ThrowIfCancellationRequested();
                        total += read;
                        // Stops as soon as the stream passes the expected size, before the extra
                        // bytes are written.
                        if (total > size)
                            throw new InvalidDataException("Paket melebihi ukuran yang diizinkan.");
                        output.Write(buffer, 0, read);
                        int percent = (int)(total * 100 / size);
                        // Reports only when the whole percent changes, so at most about 101
                        // reports are made for any size.
                        if (percent != last)
                        {
                            progress.Report(percent);
                            last = percent;
                        }
                    }
                }
            }
            cancel.ThrowIfCancellationRequested();
            Validate(file, size, hash);
        }

        public static void Validate(string file, long size, string hash)
        {
            // The cheap length check comes before hashing, so a truncated file fails fast.
            if (new FileInfo(file).Length != size)
                throw new InvalidDataException("Ukuran unduhan tidak sesuai. Coba lagi.");
            using (FileStream stream = File.OpenRead(file))
            using (SHA256 sha = SHA256.Create())
            {
                // Produces 64 uppercase hex digits without dashes, compared case-insensitively
                // with the expected hash.
                string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                if (!string.Equals(actual, hash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Verifikasi file gagal. File tidak akan dijalankan.");
            }
        }
    }
}
