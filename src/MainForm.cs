/*
 * Runs a hidden, tray-only window that switches the system default playback output between two
 * stored device IDs. The constructor waits for at least two active outputs. It then reconciles the
 * stored IDs with the active devices and writes them back, builds the tray icon, and subscribes to
 * default-device changes so the tooltip follows switches made anywhere in the system. A
 * double-click reads the IDs from Program.Configuration every time, so changes saved in the
 * settings window apply without a restart. LogEvent and the help text are shared with the other
 * classes.
 */
using AudioSwitcher.AudioApi.CoreAudio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;
using System.Diagnostics;
using System.Reactive.Linq;

namespace EasyAudioToggle
{
    public class MainForm : Form
    {
        private NotifyIcon _trayIcon;
        private ContextMenuStrip _contextMenu;
        private CoreAudioController _audioController;
        private SettingsForm _settingsForm;
        private IDisposable _audioDeviceChangedSubscription;

        /// <summary>
        /// Together with _delayMs these give waits of 100, 200, 400 … 25600 ms, one after each
        /// failed attempt including the last. That is up to 100 × (2^9 − 1) = 51,100 ms, about 51
        /// seconds, before giving up.
        /// </summary>
        private readonly int _maxAttempts = 9;
        private readonly int _delayMs = 100;

        public MainForm()
        {
            // The window is hidden and kept out of the taskbar because the notify icon is the only
            // user interface.
            WindowState = FormWindowState.Minimized;
            ShowInTaskbar = false;
            Visible = false;

            _audioController = new CoreAudioController();
            
            // Wait for at least two active devices
            if (!WaitForDevices())
            {
                MessageBox.Show("Could not find at least two active audio output devices after multiple attempts.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
                return;
            }

            // The device list is queried again here rather than reused from WaitForDevices;
            // LoadSettings uses it as the pool of fallback devices.
            var activeDevices = _audioController.GetPlaybackDevices().Where(d => d.State == AudioSwitcher.AudioApi.DeviceState.Active).ToList();
            // This must run before the tray icon exists, so that a double-click always finds a
            // stored pair that was reconciled against the active devices.
            LoadSettings(activeDevices);

            InitializeTrayIcon();

            // Subscribe to device changes using extension method
            _audioDeviceChangedSubscription = _audioController.AudioDeviceChanged.Subscribe(args =>
            {
                // Only default changes on playback devices refresh the tooltip; other change types
                // and capture devices are ignored.
                if (args.ChangedType == AudioSwitcher.AudioApi.DeviceChangedType.DefaultChanged && args.Device.IsPlaybackDevice)
                {
                    UpdateTrayIconText();
                }
            });

            // Sets the initial tooltip, because the subscription only reacts to later changes.
            UpdateTrayIconText();

            // Show first-run message if FirstRun is true
            var firstRun = Program.Configuration?["FirstRun"] ?? "true";
            // A missing configuration or key counts as a first run. The flag is written back as
            // false so the notice appears only once.
            if (firstRun == "true")
            {
                Messages.ShowHelpMessage(isFirstRun: true);
                Program.SaveSettings(new Dictionary<string, string> { { "FirstRun", "false" } });
            }

            LogEvent("Application started", EventLogEntryType.Information);
        }

        /// <summary>
        /// Polls the active playback devices, sleeping and doubling the delay between tries, and
        /// returns true as soon as two or more are active. The sleeps are synchronous, so the
        /// constructor, and with it startup, blocks until this returns.
        /// </summary>
        private bool WaitForDevices()
        {
            int currentDelay = _delayMs;

            for (int attempt = 0; attempt < _maxAttempts; attempt++)
            {
                var activeDevices = _audioController.GetPlaybackDevices()
                    .Where(d => d.State == AudioSwitcher.AudioApi.DeviceState.Active)
                    .ToList();
                if (activeDevices.Count >= 2)
                {
                    LogEvent($"Found at least two active devices after {attempt + 1} attempts.", EventLogEntryType.Information);
                    return true;
                }
                System.Threading.Thread.Sleep(currentDelay);
                currentDelay *= 2; // Exponential backoff
            }

            LogEvent($"Failed to find at least two active devices after {_maxAttempts} attempts.", EventLogEntryType.Warning);
            return false;
        }

        /// <summary>
        /// Builds the tray icon from the executable's own icon. Double-click is wired to switching,
        /// and the menu offers settings, help and exit.
        /// </summary>
        private void InitializeTrayIcon()
        {
            _trayIcon = new NotifyIcon
            {
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath),
                Visible = true
            };

            _trayIcon.DoubleClick += TrayIcon_DoubleClick;
            _trayIcon.MouseClick += TrayIcon_MouseClick;

            _contextMenu = new ContextMenuStrip();
            _contextMenu.Items.Add("Settings", null, Settings_Click);
            _contextMenu.Items.Add("Help", null, (s, e) => Messages.ShowHelpMessage());
            _contextMenu.Items.Add("Exit", null, Exit_Click);

            _trayIcon.ContextMenuStrip = _contextMenu;
        }

        private void UpdateTrayIconText()
        {
            try
            {
                var currentDevice = _audioController.DefaultPlaybackDevice?.Name;
                // A null default device or name falls back to placeholder text and logs a warning.
                if (currentDevice == null)
                {
                    currentDevice = "No default device";
                    LogEvent("No default audio device found", EventLogEntryType.Warning);
                }
                else if (currentDevice.Length > 47) // Truncate long names
                {
                    // NotifyIcon.Text must stay under 64 characters, so the name is kept to 47
                    // after the 16-character prefix: a 60-character name becomes its first 44
                    // characters plus three dots.
                    currentDevice = currentDevice.Substring(0, 44) + "...";
                }
                _trayIcon.Text = $"Current Device: {currentDevice}";
            }
            catch (Exception ex)
            {
                // A failure still leaves readable tooltip text and is logged instead of thrown,
                // since this also runs from the device-change callback.
                _trayIcon.Text = "Error retrieving device info.";
                LogEvent($"Failed to update tray icon text: {ex.Message}", EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Resolves the stored A and B IDs to devices, replaces any that are missing, unparseable
        /// or not active with active ones, then writes the pair back. With active devices X and Y
        /// and no stored IDs, A becomes X and B becomes Y. With only X active, both become X and X
        /// is made the default.
        /// </summary>
        private void LoadSettings(IList<CoreAudioDevice> activeDevices)
        {
            var deviceAId = Program.Configuration["DeviceAId"] ?? string.Empty;
            var deviceBId = Program.Configuration["DeviceBId"] ?? string.Empty;

            // An unparseable or absent ID is looked up as Guid.Empty. Any lookup result that is
            // null or not active is replaced just below.
            Guid guidA = Guid.TryParse(deviceAId, out var parsedA) ? parsedA : Guid.Empty;
            Guid guidB = Guid.TryParse(deviceBId, out var parsedB) ? parsedB : Guid.Empty;

            var deviceA = _audioController.GetDevice(guidA);
            var deviceB = _audioController.GetDevice(guidB);

            if (deviceA == null || deviceA.State != AudioSwitcher.AudioApi.DeviceState.Active)
            {
                deviceA = activeDevices.FirstOrDefault();
            }
            if (deviceB == null || deviceB.State != AudioSwitcher.AudioApi.DeviceState.Active)
            {
                // B prefers an active device other than A and falls back to A itself when there is
                // none.
                deviceB = activeDevices.FirstOrDefault(d => d != deviceA) ?? deviceA;
            }

            // If only one device is available, set it as default and log
            if (activeDevices.Count == 1 && deviceA != null)
            {
                deviceA.SetAsDefault();
                LogEvent($"Only one device available, set as default: {deviceA.Name}", EventLogEntryType.Information);
            }

            // Saving only when both devices resolved leaves the stored IDs untouched when no
            // active device exists. The save also rebuilds Program.Configuration.
            if (deviceA != null && deviceB != null)
            {
                Program.SaveSettings(new Dictionary<string, string>
                {
                    { "DeviceAId", deviceA.Id.ToString() },
                    { "DeviceBId", deviceB.Id.ToString() }
                });
            }
        }

        /// <summary>
        /// Reads the pair fresh from configuration on every double-click, so the latest saved
        /// settings are used.
        /// </summary>
        private void TrayIcon_DoubleClick(object sender, EventArgs e)
        {
            var defaultDevice = _audioController.DefaultPlaybackDevice;
            if (defaultDevice == null)
            {
                MessageBox.Show("No default audio device found.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Retrieve the current settings from the configuration
            var deviceAId = Program.Configuration["DeviceAId"] ?? string.Empty;
            var deviceBId = Program.Configuration["DeviceBId"] ?? string.Empty;

            // Parse the GUIDs from the settings
            Guid deviceAGuid = Guid.TryParse(deviceAId, out var parsedA) ? parsedA : Guid.Empty;
            Guid deviceBGuid = Guid.TryParse(deviceBId, out var parsedB) ? parsedB : Guid.Empty;

            // Get the device instances
            var deviceAInstance = _audioController.GetDevice(deviceAGuid);
            var deviceBInstance = _audioController.GetDevice(deviceBGuid);

            // If the current default is A the target is B; in every other case, including a
            // default that is neither, the target is A. With default C, one double-click moves to
            // A and the next moves to B.
            var targetDevice = defaultDevice.Id == deviceAGuid ? deviceBInstance : deviceAInstance;
            if (targetDevice != null && targetDevice.State == AudioSwitcher.AudioApi.DeviceState.Active)
            {
                try
                {
                    targetDevice.SetAsDefault();
                    // Refreshes the tooltip directly instead of relying only on the change
                    // subscription.
                    UpdateTrayIconText();
                    LogEvent($"Switched audio to {targetDevice.Name}", EventLogEntryType.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to switch audio device.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    LogEvent($"Switching failed: {ex.Message}", EventLogEntryType.Error);
                }
            }
            else
            {
                MessageBox.Show("Target device is not available.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                LogEvent("Switch attempted but target device unavailable", EventLogEntryType.Warning);
            }
        }

        private void TrayIcon_MouseClick(object sender, MouseEventArgs e)
        {
            // Left clicks do nothing here; only the right button opens the menu, at the pointer
            // position.
            if (e.Button == MouseButtons.Right)
            {
                _contextMenu.Show(Cursor.Position);
            }
        }

        private void Settings_Click(object sender, EventArgs e)
        {
            // A new window is created only when none exists or the last one was disposed.
            // FormClosed clears the field, so the next click builds a fresh window.
            if (_settingsForm == null || _settingsForm.IsDisposed)
            {
                // Places the window near the bottom-right of the working area of the screen under
                // the pointer, 100 pixels in from the right edge and 50 up from the bottom.
                var workingArea = Screen.GetWorkingArea(Cursor.Position);
                _settingsForm = new SettingsForm(_audioController);
                _settingsForm.StartPosition = FormStartPosition.Manual;
                _settingsForm.Location = new System.Drawing.Point(
                    workingArea.Right - _settingsForm.Width - 100,
                    workingArea.Bottom - _settingsForm.Height - 50
                );
                _settingsForm.FormClosed += (s, ev) => _settingsForm = null;
                // ShowDialog returns only after the window closes; the window is then disposed.
                using (_settingsForm)
                {
                    _settingsForm.ShowDialog();
                }
            }
            else
            {
                _settingsForm.BringToFront();
                _settingsForm.Focus();
            }
        }

        private void Exit_Click(object sender, EventArgs e)
        {
            // Hiding the icon before leaving removes it from the tray at once.
            _trayIcon.Visible = false;
            LogEvent("Application exited", EventLogEntryType.Information);
            Application.ExitThread();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Disposing the subscription first stops device-change callbacks from writing to the
            // tray icon, which is disposed next.
            _audioDeviceChangedSubscription?.Dispose();
            _trayIcon?.Dispose();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Writes to the event log under the Easy Audio Toggle source. It is public and static so
        /// Program and SettingsForm can use it. Any exception is swallowed, so logging never breaks
        /// the caller.
        /// </summary>
        public static void LogEvent(string message, EventLogEntryType type)
        {
            try
            {
                EventLog.WriteEntry("Easy Audio Toggle", message, type);
            }
            catch (Exception)
            {
                // Silently fail if logging fails (e.g., due to permissions)
            }
        }
    }

    public static class Messages
    {
        /// <summary>
        /// First-run mode puts the tray-visibility notice first and uses a warning icon and the
        /// first-run title. Otherwise the text starts with a usage heading and the title ends in
        /// Help.
        /// </summary>
        public static void ShowHelpMessage(bool isFirstRun = false)
        {
            const string subTitle = "First Run Information"; // Sub-title text for the first run message
            string helpText = $"{(isFirstRun ? "IMPORTANT!\n\nIt's highly recommended you make the Easy Audio Toggle system tray icon always visible. You can do this in the Taskbar section of Windows Settings or by dragging the app icon from the overflow system tray menu into the system tray.\n\n\n" : "Using Easy Audio Toggle:\n\n")}" +
                "Double Click the tray icon to switch between your audio outputs.\n\n" +
                                "To change settings, Right Click the tray icon and select Settings.\n" +
                                "There, you simply select your two audio outputs from the dropdown menus. You can also choose to start Easy Audio Toggle when Windows starts.\n" +
                                "Click Save or Press the Enter key to save your changes.\n\n" +
                                "\nCopyright © 2025 Alex Morgan. All rights reserved.";
            var iconLevel = isFirstRun ? MessageBoxIcon.Warning : MessageBoxIcon.Information;
            string title = $"Easy Audio Toggle: {(isFirstRun ? subTitle : "Help")}";

            MessageBox.Show(helpText, title, MessageBoxButtons.OK, iconLevel);
        }
    }
}
