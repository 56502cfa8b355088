using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace NorriTo {
internal interface IAdb
{
    Result Run(params string[] args);
}
}

namespace NorriTo
{
    internal static class UsbSetupProgram
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Stays 0 when --port is absent or fails to parse; both options need exactly two
            // arguments, so render mode never gets a parsed port.
            int port = 0;
            if (args.Length == 2 && args[0] == "--port")
            {
                int.TryParse(args[1], out port);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (args.Length == 2 && args[0] == "--render")
            {
                using (EventWaitHandle renderShow = new EventWaitHandle(false, EventResetMode.AutoReset))
                using (UsbSetupWizard renderWizard = new UsbSetupWizard(renderShow, 18765, true))
                {
                    renderWizard.Show();
                    // Processes pending messages so the shown form has laid out and painted before
                    // it is captured.
                    Application.DoEvents();
                    using (Bitmap bitmap = new Bitmap(renderWizard.Width, renderWizard.Height))
                    {
                        renderWizard.DrawToBitmap(bitmap, new Rectangle(0, 0, renderWizard.Width, renderWizard.Height));
                        bitmap.Save(args[1]);
                    }
                    renderWizard.Close();
                }
                return 0;
            }

            bool createdNew;
            // The mutex stays held until Application.Run returns, so the name is taken while the
            // wizard is open.
            using (Mutex single = new Mutex(true, @"Local\NorriToSetup", out createdNew))
            {
                if (!createdNew)
                {
                    // A USB wizard is already open. Bring it forward by signalling the
                    // show event it is waiting on, then exit this duplicate instance.
                    try
                    {
                        using (EventWaitHandle existingShow = EventWaitHandle.OpenExisting(@"Local\NorriToSetupShow"))
                        {
                            existingShow.Set();
                        }
                    }
                    catch { }
                    return 0;
                }

                EventWaitHandle showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\NorriToSetupShow");
                try
                {
                    Application.Run(new UsbSetupWizard(showEvent, port, false));
                }
                finally
                {
                    showEvent.Dispose();
                }

                return 0;
            }
        }
    }
}
