/*
 * Tests the Payload download and validation code and the SetupForm install flow against a local
 * HTTPS release server, whose root folder and port come from environment variables. Helpers write
 * reproducible random packages into the server root, hash them as uppercase hex SHA-256, and give
 * each download a fresh temp target. Each test checks either a successful result or the expected
 * refusal. The form test drives a real WinForms message loop on its own STA thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ZalvoVia.Tests
{
    // Runs inside stubs/release-server.py, which serves RELEASE_SERVER_ROOT on RELEASE_SERVER_PORT.
    public class PayloadTests
    {
        /// <summary>
        /// Both values are read once when the type initialises; the tests assume the server has set
        /// them.
        /// </summary>
        private static readonly string Root = Environment.GetEnvironmentVariable("RELEASE_SERVER_ROOT");
        private static readonly string Port = Environment.GetEnvironmentVariable("RELEASE_SERVER_PORT");

        /// <summary>
        /// Keeps every progress value in arrival order, and OnReport lets a test react from inside
        /// a report, as the cancel test does.
        /// </summary>
        private sealed class Reports : IProgress<int>
        {
            public readonly List<int> Values = new List<int>();
            public Action OnReport = delegate { };
            public void Report(int value) { Values.Add(value); OnReport(); }
        }

        private static byte[] Package(string name, int size)
        {
            byte[] bytes = new byte[size];
            // Seeding with the size makes the content the same for a given size on every run, and
            // the file lands where the server serves it as /name.
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(Root, name), bytes);
            return bytes;
        }

        private static string Hash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        }

        private static string Target()
        {
            // A new unique folder per call keeps tests apart; only the folder exists, not
            // package.exe.
            string directory = Path.Combine(Path.GetTempPath(), "ZalvoVia.Tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return Path.Combine(directory, "package.exe");
        }

        [Fact]
        public void FormShowsSizeMessageAndRemovesItsFolder()
        {
            // Serves the five-byte text "short" at the path of Release.Url, so the form meets a
            // package of unexpected size.
            string release = Path.Combine(Root, new Uri(Release.Url).AbsolutePath.TrimStart('/'));
            Directory.CreateDirectory(Path.GetDirectoryName(release));
            File.WriteAllText(release, "short");
            // This snapshot is compared with the one taken before closing, proving the form
            // removed the TordaRel folder it created.
            string[] before = Directory.GetDirectories(Path.GetTempPath(), "TordaRel-*");
            string status = null, action = null;
            string[] after = null;
            // The form needs an STA thread with its own message loop; results are copied to locals
            // and asserted after Join.
            Thread ui = new Thread(delegate()
            {
                SetupForm form = new SetupForm();
                Control.ControlCollection controls = form.Controls;
                Button button = controls.OfType<Button>().Single(b => b.Text == "Unduh dan pasang");
                DateTime deadline = DateTime.UtcNow.AddSeconds(60);
                System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer { Interval = 100 };
                poll.Tick += delegate
                {
                    // Checks every 100 ms until the button reads "Coba lagi" or 60 seconds pass;
                    // on timeout the assertions below fail.
                    if (button.Text != "Coba lagi" && DateTime.UtcNow < deadline) return;
                    poll.Stop();
                    action = button.Text;
                    status = controls.OfType<Label>().Single(l => l.Top == 124).Text;
                    after = Directory.GetDirectories(Path.GetTempPath(), "TordaRel-*");
                    form.Close();
                };
                // Clicking after Shown ensures the window and message loop exist before the
                // download starts.
                form.Shown += delegate { button.PerformClick(); poll.Start(); };
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ui.Join();
            Assert.Equal("Coba lagi", action);
            Assert.Equal("Ukuran paket di server berbeda. Hubungi admin.", status);
            Assert.Equal(before, after);
        }

        [Fact]
        public void DownloadWritesPackageAndReportsRisingProgress()
        {
            byte[] bytes = Package("whole.bin", 1000003);
            string file = Target();
            Reports reports = new Reports();
            Payload.Download("https://localhost:" + Port + "/whole.bin", file, bytes.Length, Hash(bytes), reports, CancellationToken.None);
            Assert.Equal(bytes, File.ReadAllBytes(file));
            // Sorting and removing duplicates must leave the list unchanged, so progress rose
            // strictly with no repeats.
            Assert.Equal(reports.Values.OrderBy(v => v).Distinct(), reports.Values);
            Assert.Equal(100, reports.Values.Last());
        }

        [Fact]
        public void DownloadRefusesBadAddressesAndWrongHash()
        {
            byte[] bytes = Package("refused.bin", 4096);
            string good = "https://localhost:" + Port + "/refused.bin";
            // Plain http, a user part, a query and a fragment must each throw before anything is
            // written to the target.
            foreach (string url in new[] { "http://localhost:" + Port + "/refused.bin", "https://user@localhost:" + Port + "/refused.bin", good + "?v=1", good + "#top" })
            {
                string file = Target();
                Assert.Throws<InvalidDataException>(() => Payload.Download(url, file, bytes.Length, Hash(bytes), new Reports(), CancellationToken.None));
                Assert.False(File.Exists(file), url);
            }
            InvalidDataException error = Assert.Throws<InvalidDataException>(() => Payload.Download(good, Target(), bytes.Length, new string('0', 64), new Reports(), CancellationToken.None));
            Assert.Equal("Verifikasi file gagal. File tidak akan dijalankan.", error.Message);
        }

        [Fact]
        public void CancelStopsDownloadBeforeThePackageIsWhole()
        {
            byte[] bytes = Package("cancelled.bin", 1000003);
            string file = Target();
            CancellationTokenSource cancellation = new CancellationTokenSource();
            // Cancelling inside the first report stops the transfer midway; FileInfo.Length also
            // throws if no file was written, so the partial file must exist.
            Reports reports = new Reports { OnReport = cancellation.Cancel };
            Assert.ThrowsAny<Exception>(() => Payload.Download("https://localhost:" + Port + "/cancelled.bin", file, bytes.Length, Hash(bytes), reports, cancellation.Token));
            Assert.True(new FileInfo(file).Length < bytes.Length);
        }

        [Fact]
        public void ValidateTakesLowerCaseHashAndRefusesOtherSize()
        {
            byte[] bytes = Package("valid.bin", 2048);
            string file = Path.Combine(Root, "valid.bin");
            // A lowercase hash passes, while the right hash with a size one byte too large is
            // refused.
            Payload.Validate(file, bytes.Length, Hash(bytes).ToLowerInvariant());
            Assert.Throws<InvalidDataException>(() => Payload.Validate(file, bytes.Length + 1, Hash(bytes)));
        }
    }
}
