/*
 * Keeps the tablet link's settings in an XML file under local application data, runs the adb
 * executable with quoted arguments and a timeout, and turns each poll into a ConnectionState.
 * Bridge.Poll lists devices, picks one, makes sure a PC port is forwarded to tcp:18765 on the
 * tablet, and can launch the Android Meter activity. Poll talks to adb only through the runner
 * passed in. The field lastOpened lives across polls, so Meter is launched once per serial, port
 * and package until a failure, pause or Reconnect clears it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace NorriTo
{
    sealed class Settings
    {
        /// <summary>
        /// These initial values are the defaults used when the settings file is missing or an
        /// attribute is absent.
        /// </summary>
        public string Adb = "", Serial = "", Edition = "pro";
        public int Port = 18765;
        public bool Automatic = true, OpenMeter = true;
        public static string FileName { get { return Path.Combine(Folder, "settings.xml"); } }
        public static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DRAVINOR", "Meter USB Connection");

        /// <summary>
        /// Any read or parse failure is swallowed, so fields read before it keep their loaded
        /// values and the rest keep defaults. An unknown edition falls back to "pro". The port is
        /// clamped to 1024–65535, so 80 becomes 1024 and 70000 becomes 65535.
        /// </summary>
        public static Settings Load()
        {
            Settings set = new Settings();
            try
            {
                XElement x = XElement.Load(FileName);
                set.Adb = (string)x.Attribute("adb") ?? "";
                set.Serial = (string)x.Attribute("serial") ?? "";
                set.Edition = (string)x.Attribute("edition") ?? "pro";
                set.Port = (int?)x.Attribute("port") ?? 18765;
                set.Automatic = (bool?)x.Attribute("automatic") ?? true;
                set.OpenMeter = (bool?)x.Attribute("openMeter") ?? true;
            }
            catch { }
            if (!new[] { "free", "meter", "pro" }.Contains(set.Edition)) set.Edition = "pro";
            set.Port = Math.Max(1024, Math.Min(65535, set.Port));
            return set;
        }

        /// <summary>
        /// The XML is written to a .tmp file first and only then copied over the real file, so a
        /// failed write leaves the old settings intact. Exceptions reach the caller.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Folder);
            string tmp = FileName + ".tmp";
            new XElement("connection",
                new XAttribute("adb", Adb), new XAttribute("serial", Serial),
                new XAttribute("edition", Edition), new XAttribute("port", Port),
                new XAttribute("automatic", Automatic), new XAttribute("openMeter", OpenMeter)
            ).Save(tmp);
            File.Copy(tmp, FileName, true);
            File.Delete(tmp);
        }

        /// <summary>
        /// Every field is a string, int or bool, so the clone shares no mutable state with the
        /// original.
        /// </summary>
        public Settings Copy() { return (Settings)MemberwiseClone(); }
        public string Package
        {
            // "meter" maps to the base package. "pro" gives com.garlaro.meter.android.pro.
            get { return "com.garlaro.meter.android" + (Edition == "meter" ? "" : "." + Edition); }
        }
    }

    /// <summary>
    /// Code holds the process exit code, or -1 when AdbProcess could not run adb, timed out or
    /// rejected an argument.
    /// </summary>
    sealed class Result
    {
        public int Code;
        public string Text;
        public Result(int code, string text) { Code = code; Text = text; }
    }

    sealed class AdbProcess : IAdb
    {
        readonly string path;
        readonly int timeout;
        public AdbProcess(string path, int timeout = 6000)
        {
            this.path = path; this.timeout = timeout;
        }

        /// <summary>
        /// Each argument is wrapped in double quotes and joined with spaces, so ("devices", "-l")
        /// becomes "devices" "-l". An argument containing a quote or newline would break those
        /// boundaries, so it is rejected with -1 before anything runs.
        /// </summary>
        public Result Run(params string[] args)
        {
            if (args.Any(a => a.IndexOf('"') >= 0 || a.IndexOf('\n') >= 0))
                return new Result(-1, "Invalid command argument");
            ProcessStartInfo si = new ProcessStartInfo(path,
                string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, CreateNoWindow = true,
              RedirectStandardOutput = true, RedirectStandardError = true };
            // This variable is set only in the child process's environment, not in this program's.
            si.EnvironmentVariables["ADB_USB_LEGACY"] = "1";
            try
            {
                using (Process p = Process.Start(si))
                {
                    // Both pipes are drained asynchronously before waiting, so a child that fills
                    // one pipe's buffer cannot stall while WaitForExit is blocking.
                    Task<string> output = p.StandardOutput.ReadToEndAsync();
                    Task<string> error = p.StandardError.ReadToEndAsync();
                    // On timeout the process is killed and any output gathered so far is
                    // discarded.
                    if (!p.WaitForExit(timeout)) {
                        try { p.Kill(); } catch { }
                        return new Result(-1, "ADB timed out. Check the cable and USB authorisation.");
                    }
                    // Both streams get up to one more second. A stream that is still unfinished
                    // contributes an empty string, and Text is stdout, a newline, then stderr.
                    Task.WaitAll(new[] { output, error }, 1000);
                    return new Result(p.ExitCode, (output.IsCompleted ? output.Result : "") + "\n" +
                                                  (error.IsCompleted ? error.Result : ""));
                }
            }
            catch (Exception e) { return new Result(-1, e.Message); }
        }
    }

    sealed class Device
    {
        public string Serial, State, Model;
        /// <summary>
        /// For example, Model "Pixel_Tablet", Serial "ABC" and State "unauthorized" give "Pixel
        /// Tablet (ABC) — unauthorized".
        /// </summary>
        public override string ToString()
        {
            string pretty = string.IsNullOrEmpty(Model) ? Serial : Model.Replace('_', ' ') + " (" + Serial + ")";
            return pretty + (State == "device" ? "" : " — " + State);
        }
    }

    /// <summary>
    /// Ready is set only at the very end of a fully successful Poll, and Message is set on every
    /// path.
    /// </summary>
    sealed class ConnectionState
    {
        public string Message;
        public bool Ready;
        public List<Device> Devices = new List<Device>();
    }

    sealed class Bridge
    {
        string lastOpened = "";   // serial/port/package already launched
        public void Reconnect()
        {
            // Forget the launch memo so the next poll opens Meter again.
            lastOpened = "";
        }

        /// <summary>
        /// Reads "adb devices -l" output line by line and keeps only lines in the device,
        /// unauthorized or offline state. For example, "R52N device product:x model:SM_T500" yields
        /// Serial R52N, State device, Model SM_T500. A line without model: gives an empty Model.
        /// </summary>
        public static List<Device> Parse(string text, bool allowEmulator)
        {
            var list = new List<Device>();
            foreach (string line in text.Split('\n'))
            {
                Match m = Regex.Match(line.Trim(), @"^([A-Za-z0-9_.:-]+)\s+(device|unauthorized|offline)\b(.*)$");
                if (!m.Success) continue;
                string serial = m.Groups[1].Value;
                // Serials containing a colon are always dropped, whatever allowEmulator says.
                if (serial.Contains(":")) continue;
                if (!allowEmulator && serial.StartsWith("emulator-", StringComparison.Ordinal)) continue;
                Match model = Regex.Match(m.Groups[3].Value, @"\bmodel:(\S+)");
                list.Add(new Device { Serial = serial, State = m.Groups[2].Value,
                    Model = model.Success ? model.Groups[1].Value : "" });
            }
            return list;
        }

        /// <summary>
        /// Each early return clears lastOpened and leaves Ready false, so the next successful poll
        /// relaunches Meter.
        /// </summary>
        public ConnectionState Poll(Settings settings, IAdb adb, bool allowEmulator = false)
        {
            ConnectionState st = new ConnectionState();
            Result devices = adb.Run("devices", "-l");
            if (devices.Code != 0)
            {
                lastOpened = "";
                st.Message = "ADB unavailable: " + devices.Text.Trim();
                return st;
            }
            st.Devices = Parse(devices.Text, allowEmulator);
            if (!settings.Automatic)
            {
                lastOpened = "";
                st.Message = "Automatic connection paused";
                return st;
            }
            Device chosen = null;
            // A saved serial wins even when other devices are attached, and yields null if that
            // serial is absent. Without one, a single device is taken automatically, and two or
            // more stop the poll.
            if (settings.Serial.Length > 0) chosen = st.Devices.FirstOrDefault(d => d.Serial == settings.Serial);
            else if (st.Devices.Count == 1) chosen = st.Devices[0];
            else if (st.Devices.Count > 1)
            {
                lastOpened = "";
                st.Message = "More than one tablet detected — choose your tablet";
                return st;
            }
            if (chosen == null)
            {
                lastOpened = "";
                st.Message = "No USB tablet detected" + (settings.Serial.Length > 0 ? " (" + settings.Serial + ")" : "")
                      + ". Check data cable, USB debugging and Windows driver.";
                return st;
            }
            if (chosen.State != "device")
            {
                lastOpened = "";
                st.Message = chosen.State == "unauthorized"
                    ? "Unlock tablet and accept ‘Allow USB debugging’ for this PC"
                    : "Tablet is offline — check the USB data cable";
                return st;
            }

            Result forwards = adb.Run("forward", "--list");
            if (forwards.Code != 0) { lastOpened = ""; st.Message = "Cannot inspect USB bridge: " + forwards.Text.Trim(); return st; }
            string local = "tcp:" + settings.Port;
            bool exact = false;
            // Each "forward --list" line reads "serial local remote". Only entries whose local
            // side is tcp:Port matter. For example, with Port 18800, "R52N tcp:18800 tcp:18765"
            // counts as exact when R52N is chosen, while the same local port under another serial
            // or remote is a conflict.
            foreach (string line in forwards.Text.Split('\n'))
            {
                string[] parts = Regex.Split(line.Trim(), @"\s+");
                if (parts.Length < 3 || parts[1] != local) continue;
                // The tablet side is always tcp:18765. Only the PC side follows settings.Port.
                if (parts[0] != chosen.Serial || parts[2] != "tcp:18765")
                {
                    lastOpened = "";
                    st.Message = "PC port " + settings.Port + " is already assigned to another connection. Choose another port here and in Meter VST3.";
                    return st;
                }
                exact = true;
            }
            // --no-rebind keeps adb from taking over a port mapping that appeared meanwhile. A
            // newly created forward also clears lastOpened, so Meter is reopened on it.
            if (!exact)
            {
                lastOpened = "";
                Result fw = adb.Run("-s", chosen.Serial, "forward", "--no-rebind", local, "tcp:18765");
                if (fw.Code != 0) { st.Message = "Could not restore USB bridge: " + fw.Text.Trim(); return st; }
            }

            // For example, "R52N/18765/com.garlaro.meter.android.pro". Changing the tablet, port
            // or edition produces a new key and a fresh launch.
            string launchKey = chosen.Serial + "/" + settings.Port + "/" + settings.Package;
            if (settings.OpenMeter && launchKey != lastOpened)
            {
                Result open = adb.Run("-s", chosen.Serial, "shell", "am", "start",
                    "--activity-single-top", "-n", settings.Package + "/com.garlaro.meter.android.MainActivity",
                    "--ez", "meter_usb_listen", "true");
                // am start can exit with 0 yet print an Error or Exception line, so the text is
                // checked line by line as well as the exit code.
                if (open.Code != 0 || Regex.IsMatch(open.Text, @"(?im)^\s*(Error|Exception)"))
                {
                    lastOpened = "";
                    st.Message = "USB bridge ready, but Meter could not open. Install the selected edition from Google Play when available. "
                                 + open.Text.Trim();
                    return st;
                }
                lastOpened = launchKey;
            }
            // Ready is true only when a forward exists and, if requested, Meter was launched now
            // or already launched with the same key.
            st.Ready = true;
            st.Message = "USB bridge ready — " + chosen.Serial + " — PC port " + settings.Port
                         + (settings.OpenMeter ? "\r\nMeter opened. Enable Tablet USB sender in the main VST3." : "\r\nSelect Listen for PC in Android Meter.");
            return st;
        }
    }

}
