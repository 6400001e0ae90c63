/*
 * Starts the setup window if no other copy holds the session mutex and the OS is 64-bit.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace ZalvoVia
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            bool created;
            // Created is false when another process in this session already owns the named mutex;
            // holding it until Run returns blocks a second copy.
            using (Mutex once = new Mutex(true, @"Local\ZalvoViaSetup", out created))
            {
                if (!created)
                {
                    MessageBox.Show("TordaRel sudah terbuka.", "Talsavio");
                    return;
                }
                if (!Environment.Is64BitOperatingSystem)
                {
                    MessageBox.Show("Talsavio memerlukan Windows 64-bit.", "Talsavio");
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new SetupForm());
            }
        }
    }
}
