/*
 * Hosts a WinForms window that edits connection settings, saves them after every edit, and polls
 * the bridge every two seconds to show its state. User edits go through Changed into config and
 * are saved. Each poll reloads the settings file, copies any differing saved values into the
 * controls and asks the bridge to reconnect. The updating flag silences Changed while code fills
 * controls, and busy stops polls from the timer, Shown and the reconnect button from overlapping.
 * Bridge work runs off the UI thread on a copy of config, then status, tray text, tablet list and
 * a size-capped log are updated.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NorriTo
{
    internal sealed class MainWindow : Form
    {
        /// <summary>
        /// Value name under the current user's Run key; the startup checkbox writes and deletes it
        /// and IsStartup reads it, so all three must use the same name.
        /// </summary>
        private const string RunName = "NorriTo Connection";

        /// <summary>
        /// Not readonly because Poll replaces it with the reloaded file contents when they differ.
        /// </summary>
        private Settings config;
        private readonly Bridge bridge;
        private readonly NotifyIcon tray;
        private readonly System.Windows.Forms.Timer timer;
        private readonly TextBox adbPath;
        private readonly ComboBox tablets;
        private readonly ComboBox edition;
        private readonly NumericUpDown port;
        private readonly CheckBox automatic;
        private readonly CheckBox openMeter;
        private readonly CheckBox startup;
        private readonly Label status;
        /// <summary>
        /// Set for the whole of Poll, including the awaited bridge call, so timer ticks during a
        /// slow poll return at once.
        /// </summary>
        private bool busy;
        /// <summary>
        /// True while code sets control values, so Changed and the startup handler ignore the
        /// events this raises.
        /// </summary>
        private bool updating;
        /// <summary>
        /// Set only by the tray Exit item; tells FormClosing to really close rather than hide.
        /// </summary>
        private bool exit;
        /// <summary>
        /// A message is appended to the log only when it differs from this, so repeated identical
        /// polls write nothing.
        /// </summary>
        private string lastMessage = "";
        private readonly bool startInTray;

        /// <summary>
        /// Tablet list entry; the combo shows Label through ToString, and an empty Serial stands
        /// for automatic selection.
        /// </summary>
        private sealed class Choice
        {
            public string Serial;
            public string Label;
            public override string ToString() { return Label; }
        }

        public MainWindow(bool startInTray)
        {
            this.startInTray = startInTray;
            config = Settings.Load();
            bridge = new Bridge();
            tray = new NotifyIcon();
            timer = new System.Windows.Forms.Timer();

            Text = "DRAVINORMeter USB Connection";
            ClientSize = new Size(660, 435);
            MinimumSize = Size;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(16, 20, 25);
            ForeColor = Color.FromArgb(230, 237, 243);
            Font = new Font("Segoe UI", 10F);

            Label title = new Label { Text = "DRAVINORMeter USB Connection", Font = new Font("Segoe UI", 22F, FontStyle.Bold), ForeColor = Color.FromArgb(118, 226, 192), Bounds = new Rectangle(20, 14, 610, 45) };
            Controls.Add(title);
            AddLabel("Connect your tablet by USB. The bridge is restored automatically.", 20, 62, 620, 26);

            AddLabel("ADB", 20, 103, 75, 25);
            adbPath = new TextBox { Bounds = new Rectangle(100, 100, 430, 28) };
            Controls.Add(adbPath);
            Button browse = new Button { Text = "Browse…", Bounds = new Rectangle(540, 99, 100, 30) };
            Controls.Add(browse);
            browse.Click += delegate
            {
                using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Android Debug Bridge|adb.exe", Title = "Select adb.exe from Android Platform-Tools" })
                    if (dialog.ShowDialog() == DialogResult.OK) adbPath.Text = dialog.FileName;
            };

            AddLabel("Tablet", 20, 145, 75, 25);
            tablets = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(100, 142, 540, 30) };
            Controls.Add(tablets);
            AddLabel("Edition", 20, 188, 75, 25);
            edition = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(100, 185, 220, 30) };
            edition.Items.AddRange(new object[] { "Meter Free", "Meter", "Meter Pro" });
            Controls.Add(edition);
            AddLabel("PC port", 350, 188, 80, 25);
            port = new NumericUpDown { Minimum = 1024, Maximum = 65535, Bounds = new Rectangle(440, 185, 200, 30) };
            Controls.Add(port);
            adbPath.ForeColor = tablets.ForeColor = edition.ForeColor = port.ForeColor = Color.Black;
            adbPath.BackColor = tablets.BackColor = edition.BackColor = port.BackColor = Color.White;

            automatic = new CheckBox { Text = "Connect automatically", Bounds = new Rectangle(20, 232, 280, 26) };
            openMeter = new CheckBox { Text = "Open Meter and start PC input", Bounds = new Rectangle(320, 232, 320, 26) };
            Controls.Add(automatic);
            Controls.Add(openMeter);
            startup = new CheckBox { Text = "Start with Windows", Bounds = new Rectangle(20, 266, 280, 26) };
            Controls.Add(startup);
            Button reconnect = new Button { Text = "Reconnect now", Bounds = new Rectangle(440, 266, 200, 32), ForeColor = Color.Black };
            Controls.Add(reconnect);
            // Ignored while a poll runs; otherwise the bridge is told to reconnect and a poll runs
            // at once instead of waiting for the next tick.
            reconnect.Click += async delegate
            {
                if (busy) return;
                bridge.Reconnect();
                await Poll();
            };

            status = new Label { Bounds = new Rectangle(20, 310, 620, 70), ForeColor = Color.FromArgb(118, 226, 192) };
            Controls.Add(status);
            AddLabel("USB debugging must be enabled and this PC authorised on the tablet.\r\nClose hides this window in the tray. Right-click its icon to exit.", 20, 380, 620, 48);

            // Controls are filled with updating set and before their handlers are attached, so
            // initial values trigger no saves.
            updating = true;
            adbPath.Text = FindAdb(config.Adb);
            // Kept in config so Poll's copy uses the found file; it is not saved here.
            config.Adb = adbPath.Text;
            // Maps free to 0, meter to 1 and any other value to 2, which Changed writes back as
            // pro.
            edition.SelectedIndex = config.Edition == "free" ? 0 : config.Edition == "meter" ? 1 : 2;
            port.Value = config.Port;
            automatic.Checked = config.Automatic;
            openMeter.Checked = config.OpenMeter;
            startup.Checked = IsStartup();
            // An empty list still yields the Automatic entry, plus the saved serial marked not
            // connected if one is set.
            UpdateDevices(new List<Device>());
            updating = false;
            adbPath.TextChanged += Changed;
            edition.SelectedIndexChanged += Changed;
            port.ValueChanged += Changed;
            automatic.CheckedChanged += Changed;
            openMeter.CheckedChanged += Changed;
            tablets.SelectedIndexChanged += Changed;
            // Writes the quoted executable path with --tray, or deletes the value; DeleteValue
            // with false does not throw if it is absent. Failures show a message box and the
            // checkbox stays as clicked.
            startup.CheckedChanged += delegate
            {
                if (updating) return;
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    {
                        if (startup.Checked) key.SetValue(RunName, "\"" + Application.ExecutablePath + "\" --tray");
                        else key.DeleteValue(RunName, false);
                    }
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "Startup setting"); }
            };

            tray.Icon = SystemIcons.Application;
            tray.Text = "DRAVINORMeter USB: waiting for tablet";
            tray.Visible = true;
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Open connection utility", null, delegate { ShowWindow(); });
            menu.Items.Add("Exit", null, delegate { exit = true; Close(); });
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += delegate { ShowWindow(); };

            // The WinForms timer ticks on the UI thread, so Poll can update controls directly.
            timer.Interval = 2000;
            timer.Tick += async delegate { await Poll(); };
            // The timer starts only once the form is shown and the first poll runs immediately;
            // with startInTray the window hides right after showing.
            Shown += async delegate
            {
                if (startInTray) Hide();
                timer.Start();
                await Poll();
            };
            // A user close is cancelled and the window hidden so polling continues in the tray;
            // Exit or any other close reason stops the timer and removes the icon.
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                if (!exit && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
                else { timer.Stop(); tray.Visible = false; tray.Dispose(); }
            };
        }

        private void AddLabel(string text, int x, int y, int w, int h)
        {
            Controls.Add(new Label { Text = text, Bounds = new Rectangle(x, y, w, h) });
        }

        private void ShowWindow()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// True only if the Run key exists and holds the value, so the checkbox reflects the
        /// registry, not Settings.
        /// </summary>
        private static bool IsStartup()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                return key != null && key.GetValue(RunName) != null;
        }

        /// <summary>
        /// Shared handler for all settings controls: rebuilds every config field from the controls,
        /// not only the changed one, then saves. Save errors go to the status label, which the next
        /// poll overwrites.
        /// </summary>
        private void Changed(object s, EventArgs e)
        {
            if (updating) return;
            config.Adb = adbPath.Text.Trim();
            config.Edition = edition.SelectedIndex == 0 ? "free" : edition.SelectedIndex == 1 ? "meter" : "pro";
            config.Port = (int)port.Value;
            config.Automatic = automatic.Checked;
            config.OpenMeter = openMeter.Checked;
            Choice choice = tablets.SelectedItem as Choice;
            config.Serial = choice == null ? "" : choice.Serial;
            try { config.Save(); }
            catch (Exception ex) { status.Text = "Cannot save settings: " + ex.Message; }
        }

        /// <summary>
        /// Order is Automatic, each connected device, then the saved serial if absent. Selection
        /// starts at Automatic and moves to the last entry matching config.Serial. Example: devices
        /// A and B with saved serial C gives Automatic, A, B, C (not connected), with C selected.
        /// </summary>
        private void UpdateDevices(List<Device> devices)
        {
            updating = true;
            tablets.BeginUpdate();
            tablets.Items.Clear();
            tablets.Items.Add(new Choice { Serial = "", Label = "Automatic (one USB tablet)" });
            foreach (Device device in devices) tablets.Items.Add(new Choice { Serial = device.Serial, Label = device.ToString() });
            if (config.Serial.Length > 0 && !devices.Any(delegate(Device d) { return d.Serial == config.Serial; }))
                tablets.Items.Add(new Choice { Serial = config.Serial, Label = config.Serial + " (not connected)" });
            tablets.SelectedIndex = 0;
            for (int i = 1; i < tablets.Items.Count; i++)
                if (((Choice)tablets.Items[i]).Serial == config.Serial) tablets.SelectedIndex = i;
            tablets.EndUpdate();
            updating = false;
        }

        private async Task Poll()
        {
            // The IsDisposed check also stops a tick that arrives after the form is gone.
            if (busy || IsDisposed) return;
            busy = true;
            try
            {
                // Reloading each poll picks up changes written to the settings file outside this
                // window.
                if (File.Exists(Settings.FileName))
                {
                    Settings saved = Settings.Load();
                    if (saved.Serial != config.Serial || saved.Edition != config.Edition ||
                        saved.Port != config.Port || saved.Adb != config.Adb || saved.Automatic != config.Automatic || saved.OpenMeter != config.OpenMeter)
                    {
                        // Serial has no control set here; UpdateDevices later in this poll selects
                        // it from config.
                        config = saved;
                        updating = true;
                        adbPath.Text = FindAdb(config.Adb);
                        // An adb.exe found in place of the saved one is saved, so the next poll
                        // does not see the file as changed and reconnect again.
                        if (adbPath.Text.Length > 0 && adbPath.Text != config.Adb) { config.Adb = adbPath.Text; try { config.Save(); } catch { } }
                        edition.SelectedIndex = config.Edition == "free" ? 0 : config.Edition == "meter" ? 1 : 2;
                        port.Value = config.Port;
                        automatic.Checked = config.Automatic;
                        openMeter.Checked = config.OpenMeter;
                        updating = false;
                        bridge.Reconnect();
                    }
                }
                // The background call gets this copy rather than config, which Changed and this
                // method may edit or replace during the await.
                Settings snapshot = config.Copy();
                ConnectionState state;
                // Without an existing adb file no bridge work runs; only the message is shown.
                if (!File.Exists(snapshot.Adb))
                {
                    state = new ConnectionState { Message = "Select adb.exe using Browse. Android Platform-Tools must be installed." };
                }
                else
                {
                    // Bridge work runs on a pool thread; the await resumes on the UI thread for
                    // the updates below.
                    state = await Task.Run(delegate { return bridge.Poll(snapshot, new AdbProcess(snapshot.Adb, 6000), false); });
                }
                // The form may have been closed during the await.
                if (IsDisposed) return;
                status.Text = state.Message;
                status.ForeColor = state.Ready ? Color.FromArgb(118, 226, 192) : Color.FromArgb(242, 190, 114);
                // The fixed prefix is 19 characters and at most 44 message characters follow,
                // keeping the text within the 63-character NotifyIcon limit; a 60-character
                // message is cut to 44.
                tray.Text = state.Ready ? "DRAVINORMeter USB: bridge ready" : ("DRAVINORMeter USB: " + state.Message.Substring(0, Math.Min(44, state.Message.Length)));
                // Not rebuilt while open, since clearing the items would disturb the user's pick.
                if (!tablets.DroppedDown) UpdateDevices(state.Devices);
                if (lastMessage != state.Message)
                {
                    lastMessage = state.Message;
                    try
                    {
                        Directory.CreateDirectory(Settings.Folder);
                        string path = Path.Combine(Settings.Folder, "connection.log");
                        // The log is emptied once past 100000 bytes before appending, and line
                        // breaks become " | " so each entry stays on one line; logging errors are
                        // ignored.
                        if (File.Exists(path) && new FileInfo(path).Length > 100000) File.WriteAllText(path, "");
                        File.AppendAllText(path, DateTimeOffset.Now.ToString("u") + " " + state.Message.Replace("\r\n", " | ") + Environment.NewLine);
                    }
                    catch { }
                }
            }
            catch (Exception ex) { if (!IsDisposed) status.Text = "Connection error: " + ex.Message; }
            finally { busy = false; }
        }

        /// <summary>
        /// Returns the first existing candidate in order: saved path, platform-tools beside the
        /// executable, the local app data SDK, a fixed folder, ANDROID_HOME, ANDROID_SDK_ROOT, then
        /// each PATH folder. Returns an empty string when none exists, so a saved path that still
        /// exists always wins.
        /// </summary>
        internal static string FindAdb(string saved)
        {
            List<string> candidates = new List<string> {
                saved,
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "platform-tools", "adb.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Android", "Sdk", "platform-tools", "adb.exe"),
                @"D:\Development\android-tools\sdk\platform-tools\adb.exe"
            };
            foreach (string variable in new[] { "ANDROID_HOME", "ANDROID_SDK_ROOT" })
            {
                string root = Environment.GetEnvironmentVariable(variable);
                if (!string.IsNullOrWhiteSpace(root)) candidates.Add(Path.Combine(root, "platform-tools", "adb.exe"));
            }
            foreach (string folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
            {
                // Path.Combine can throw on folders with invalid characters; such PATH entries are
                // skipped.
                try { candidates.Add(Path.Combine(folder, "adb.exe")); } catch { }
            }
            return candidates.FirstOrDefault(delegate(string path)
                { return !string.IsNullOrEmpty(path) && File.Exists(path); }) ?? "";
        }
    }
}
