/*
 * Runs a two-step setup window: download and verify the package, then run it. Download runs
 * Payload.Download on a pool thread into a fresh temp folder. On success it sets verified, so the
 * next button click calls Install. Install checks the file again, starts it through the shell and
 * waits for it to exit. The working, installing and verified flags decide what the buttons and
 * window closing do, and Cleanup deletes the file and folder and clears verified.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZalvoVia
{
    public sealed class SetupForm : Form
    {
        private Label status;
        private Label caption;
        private ProgressBar progress;
        private Button action;
        private Button cancel;
        private CancellationTokenSource cancellation;
        private bool working;
        private bool installing;
        private bool verified;
        private string directory;
        private string file;

        public SetupForm()
        {
            Text = "TordaRel";
            ClientSize = new Size(500, 255);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Font = new Font("Segoe UI", 10);
            BackColor = Color.White;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            Label title = new Label();
            title.Text = "Pasang Talsavio";
            title.Font = new Font("Segoe UI", 19, FontStyle.Bold);
            title.AutoSize = true;
            title.Location = new Point(25, 22);

            caption = new Label();
            caption.SetBounds(25, 67, 450, 52);
            caption.Text = "Aplikasi dan engine diunduh otomatis.\nData tugas lama tetap tersimpan.";

            status = new Label();
            status.SetBounds(25, 124, 450, 42);
            status.Text = "Unduhan " + (Release.Size / 1000000D).ToString("0.0") + " MB · Internet diperlukan";

            progress = new ProgressBar();
            progress.SetBounds(25, 170, 450, 9);

            action = new Button();
            action.SetBounds(315, 198, 160, 36);
            action.Text = "Unduh dan pasang";
            action.BackColor = Color.RoyalBlue;
            action.ForeColor = Color.White;
            action.FlatStyle = FlatStyle.Flat;
            // Cleanup clears verified, so after a failure or an install the same button downloads
            // again.
            action.Click += async delegate
            {
                if (verified)
                    await Install();
                else
                    await Download();
            };

            cancel = new Button();
            cancel.SetBounds(205, 198, 100, 36);
            cancel.Text = "Batal";
            cancel.Click += delegate
            {
                // A running installer cannot be cancelled from here; when idle, the button closes
                // the window.
                if (working && !installing)
                {
                    cancellation.Cancel();
                    cancel.Enabled = false;
                    status.Text = "Membatalkan…";
                }
                else if (!working)
                {
                    Close();
                }
            };

            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // The window stays open while busy; during a download, closing only requests
                // cancellation, and the user can close once the download has stopped.
                if (working)
                {
                    e.Cancel = true;
                    if (!installing) cancellation.Cancel();
                }
                else
                {
                    // Closing while idle deletes any downloaded package that was not installed.
                    Cleanup();
                }
            };

            Controls.AddRange(new Control[] { title, caption, status, progress, action, cancel });
        }

        private async Task Download()
        {
            if (working)
            {
                return;
            }
            working = true;
            action.Enabled = false;
            cancel.Enabled = true;
            progress.Value = 0;
            cancellation = new CancellationTokenSource();
            // Removes the previous package and clears verified before the new folder replaces the
            // fields.
            Cleanup();
            // A fresh GUID folder keeps Payload's CreateNew from meeting an old file.
            directory = Path.Combine(Path.GetTempPath(), "TordaRel-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(directory);
                file = Path.Combine(directory, "Talsavio-Package.exe");
                status.Text = "Menghubungkan ke server…";
                var report = new Progress<int>(delegate(int value)
                {
                    // Progress callbacks are posted to the UI thread and can arrive after the
                    // download ends; this guard stops late ones from overwriting the final status
                    // or bar.
                    if (!working || verified || installing || cancellation.IsCancellationRequested) return;
                    progress.Value = value;
                    // 100% means all bytes arrived while Validate is still hashing, so it shows a
                    // checking message.
                    status.Text = value == 100 ? "Memeriksa file…" : "Mengunduh komponen · " + value + "%";
                });
                await Task.Run(delegate { Payload.Download(Release.Url, file, Release.Size, Release.Hash, report, cancellation.Token); });
                // Catches a cancel that arrives after the last read but before this resumes.
                cancellation.Token.ThrowIfCancellationRequested();
                verified = true;
                status.Text = "Unduhan terverifikasi. Siap dipasang.";
                action.Text = "Pasang";
            }
            catch (Exception error)
            {
                // Uses the token and not the exception type, because an aborted request can
                // surface as a different exception.
                bool canceled = cancellation.IsCancellationRequested;
                // InvalidDataException messages from Payload are shown as written; other errors
                // get a generic message.
                status.Text = canceled ? "Unduhan dibatalkan." : error is InvalidDataException ? error.Message : "Unduhan gagal. Periksa internet atau hubungi admin.";
                action.Text = "Coba lagi";
                Cleanup();
            }
            finally
            {
                working = false;
                action.Enabled = true;
                cancel.Enabled = true;
                // Disposed after each run; the next Download creates a new source before anything
                // uses it.
                cancellation.Dispose();
            }
        }

        private async Task Install()
        {
            if (working) return;
            working = true;
            installing = true;
            action.Enabled = false;
            cancel.Enabled = false;
            try
            {
                // Hashes the file again, since it sat in the temp folder between download and
                // install.
                Payload.Validate(file, Release.Size, Release.Hash);
                ProcessStartInfo info = new ProcessStartInfo(file);
                info.UseShellExecute = true;
                info.WorkingDirectory = directory;
                status.Text = "Ikuti langkah pada jendela pemasangan.";
                using (Process process = Process.Start(info))
                {
                    // Waits on a pool thread so the window keeps painting while the installer
                    // runs.
                    await Task.Run(delegate { process.WaitForExit(); });
                    status.Text = process.ExitCode == 0 ? "Pemasang selesai. Buka Talsavio dari shortcut." : "Pemasangan dibatalkan atau gagal. Anda dapat mencoba lagi.";
                }
            }
            catch
            {
                status.Text = "Pemasang belum dapat dijalankan. Coba lagi atau hubungi admin.";
            }
            finally
            {
                // The package is removed even after success, so the next click downloads it again.
                Cleanup();
                working = false;
                installing = false;
                action.Enabled = true;
                action.Text = "Unduh ulang";
                cancel.Enabled = true;
                cancel.Text = "Tutup";
            }
        }

        private void Cleanup()
        {
            try
            {
                if (file != null && File.Exists(file)) File.Delete(file);
                // Non-recursive delete fails if the folder holds other files; errors are
                // swallowed, and the fields are reset regardless so retry and close still work.
                if (directory != null && Directory.Exists(directory)) Directory.Delete(directory, false);
            }
            catch { }
            file = null;
            directory = null;
            verified = false;
        }
    }
}
