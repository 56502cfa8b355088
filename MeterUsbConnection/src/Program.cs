/*
 * Entry point for a Windows tray program that uses adb to keep a TCP forward open to a
 * USB-attached tablet. It has two headless modes, each writing a result file and returning an exit
 * code. The self-test mode drives one Bridge through a scripted sequence against a fake adb. The
 * emulator check makes one real Poll. Otherwise a named mutex keeps a single instance per session
 * before the main window starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace NorriTo
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // The self-test needs exactly two arguments; the second is the result file path. The
            // exit code is 0 on PASS and 1 on FAIL, with the exception text written to the file.
            if (args.Length == 2 && args[0] == "--self-test")
            {
                try { Tests.Run(); File.WriteAllText(args[1], "PASS: discovery, authorisation, reconnect, missing mapping, conflicts, app selection, pause, launch failure and USB-only filtering"); return 0; }
                catch (Exception ex) { File.WriteAllText(args[1], "FAIL: " + ex); return 1; }
            }
            if (args.Length == 5 && args[0] == "--check-emulator")
            {
                // int.Parse throws on a non-numeric port argument, and that exception is not
                // caught here.
                Settings s = new Settings { Adb = args[1], Serial = args[2], Port = int.Parse(args[3]) };
                // This poll passes true as its third argument, where every test poll passes false.
                // The exit code mirrors state.Ready.
                ConnectionState state = new Bridge().Poll(s, new AdbProcess(s.Adb, 6000), true); File.WriteAllText(args[4], state.Message); return state.Ready ? 0 : 1;
            }
            bool created;
            // The "Local\" prefix scopes the mutex to the current Windows session. The created
            // flag tells whether this process owns it.
            using (Mutex mutex = new Mutex(true, "Local\\NorriToConnection", out created))
            {
                if (!created)
                {
                    // Launching with --tray, such as at sign-in, exits silently when an instance
                    // already runs. A manual launch shows this notice instead.
                    if (!args.Contains("--tray")) { MessageBox.Show("DRAVINORMeter USB Connection is already running in the system tray. Open its tray icon to change settings.", "DRAVINORMeter USB Connection"); }
                    return 0;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainWindow(args.Contains("--tray")));
                return 0;
            }
        }
    }

    internal static class Tests
    {
        /// <summary>
        /// Any failed check throws, and Main reports the exception message as the failing case.
        /// </summary>
        private static void Check(bool value, string message) { if (!value) { throw new Exception(message); } }
        /// <summary>
        /// All checks share one Bridge, one Settings and one Fake, so each expectation depends on
        /// the state left by the earlier polls. Reordering the steps changes what they test.
        /// </summary>
        public static void Run()
        {
            Settings s = new Settings();
            Fake fake = new Fake();
            Bridge b = new Bridge();
            Check(!b.Poll(s, fake, false).Ready && fake.Created == 0, "No device");
            fake.Devices = "TAB1 unauthorized usb:1 model:Galaxy_Tab_S8";
            Check(b.Poll(s, fake, false).Message.Contains("Allow USB") && fake.Created == 0, "Authorisation");
            fake.Devices = "TAB1 device usb:1 model:Galaxy_Tab_S8";
            Check(b.Poll(s, fake, false).Ready && fake.Created == 1 && fake.Opened == 1, "Initial connect");
            Check(b.Poll(s, fake, false).Ready && fake.Created == 1 && fake.Opened == 1, "No repeated opening");
            // Clearing both devices and mappings simulates an unplug that also drops adb's
            // forward.
            fake.Devices = ""; fake.Mappings = "";
            Check(!b.Poll(s, fake, false).Ready, "Unplug");
            fake.Devices = "TAB1 device usb:1";
            Check(b.Poll(s, fake, false).Ready && fake.Created == 2 && fake.Opened == 2, "Replug");
            fake.Mappings = "";
            Check(b.Poll(s, fake, false).Ready && fake.Created == 3, "ADB lost mapping");
            fake.Mappings = "OTHER tcp:18765 tcp:18765";
            // The count is captured here so the two conflict cases can prove that no forward was
            // created.
            int created = fake.Created; Check(!b.Poll(s, fake, false).Ready && fake.Created == created, "Do not steal another device port");
            fake.Mappings = "TAB1 tcp:18765 tcp:12345";
            Check(!b.Poll(s, fake, false).Ready && fake.Created == created, "Do not overwrite unrelated forward");
            fake.Mappings = "TAB1 tcp:18765 tcp:18765";
            // Changing Edition must cause exactly one new launch; the next poll must not open it
            // again.
            s.Edition = "free"; Check(b.Poll(s, fake, false).Ready, "Edition selection"); int opened = fake.Opened;
            b.Poll(s, fake, false); Check(fake.Opened == opened, "Open once per edition");
            s.Automatic = false; Check(!b.Poll(s, fake, false).Ready && fake.Opened == opened, "Paused");
            s.Automatic = true;
            fake.FailDevices = true; Check(!b.Poll(s, fake, false).Ready, "ADB failure"); fake.FailDevices = false;
            // The fake returns exit code 0 with error text, so a Ready result here could only come
            // from reading the output.
            fake.FailLaunch = true; Check(!b.Poll(s, fake, false).Ready, "Missing APK reported even when am returns zero"); fake.FailLaunch = false;
            Check(b.Poll(s, fake, false).Ready, "Recovery");
            fake.Devices = "TAB1 device usb:1\nTAB2 device usb:2"; Check(!b.Poll(s, fake, false).Ready, "Multiple devices need selection");
            s.Serial = "TAB2"; s.Port = 18766; Check(b.Poll(s, fake, false).Ready, "Explicit tablet and alternate port");
            // Only the plain serial survives; the emulator and the address:port entry are dropped
            // when the flag is false.
            Check(Bridge.Parse("emulator-5554 device\n192.168.1.2:5555 device\nTAB1 device", false).Count == 1, "USB-only filtering");
        }
        private sealed class Fake : IAdb
        {
            public string Devices = ""; public string Mappings = ""; public bool FailDevices; public bool FailLaunch; public int Created; public int Opened;
            public Result Run(params string[] args)
            {
                // A devices call returns the scripted list, with exit code 1 when FailDevices is
                // set.
                if (args[0] == "devices") { return new Result(FailDevices ? 1 : 0, Devices); }
                // A call starting with "forward" is treated as a listing of the current mappings.
                if (args[0] == "forward") { return new Result(0, Mappings); }
                // A forward call without "forward" first is treated as creating one: args[1] is taken
                // as the serial and args[4], args[5] as the port pair.
                if (args.Contains("forward")) { Created++; Mappings = args[1] + " " + args[4] + " " + args[5]; return new Result(0, ""); }
                // Any other call counts as an app launch.
                Opened++; return new Result(0, FailLaunch ? "Error type 3\nError: Activity class does not exist" : "Starting: Intent");
            }
        }
    }
    internal interface IAdb { Result Run(params string[] args); }
}
