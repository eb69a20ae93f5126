/*
 * Shows a small fixed-size dialog for picking devices A and B from the currently active outputs
 * and for toggling start at login. The constructor builds the controls, binds both lists to the
 * active devices, then selects the stored values, in that order, because selecting by ID needs the
 * bound data. Save validates the choice and passes all three keys to Program.SaveSettings, which
 * rewrites the file and the shared configuration before the dialog closes. Escape closes without
 * saving.
 */
using AudioSwitcher.AudioApi.CoreAudio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;

namespace EasyAudioToggle
{
    public class SettingsForm : Form
    {
        private readonly CoreAudioController _audioController;
        private ComboBox _comboDeviceA;
        private ComboBox _comboDeviceB;
        private Button _btnSave;
        private Button _btnHelp;
        private CheckBox _chkStartup;

        public SettingsForm(CoreAudioController controller)
        {
            _audioController = controller;
            InitializeUI();
            MinimizeBox = false;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            // KeyPreview lets the form see Escape before the focused control does.
            KeyPreview = true;

            KeyDown += (sender, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    Close();
                }
            };
            PopulateDevices();
            LoadCurrentSettings();
        }

        private void InitializeUI()
        {
            // Each row sits 30 pixels below the previous one: the combos at 10 and 40, the
            // checkbox at 70, Help at 100 and Save at 130.
            int marginY = 10;

            _comboDeviceA = new ComboBox
            {
                Left = 15,
                Top = marginY,
                Width = 300
            };
            marginY += 30;

            _comboDeviceB = new ComboBox
            {
                Left = 15,
                Top = marginY,
                Width = 300
            };
            marginY += 30;

            _chkStartup = new CheckBox
            {
                Text = "Start at login",
                Left = 15,
                Top = marginY,
                Width = 120
            };
            
            // The label and the second button share this x so they line up in a right-hand column
            // beside the checkbox and Save.
            int xstartLabels = 155;

            var lblSupport = new Label
            {
                Text = "Find this app useful?\nWant to support the project?",
                Left = xstartLabels,
                Top = marginY + 10,
                Width = 160,
                Height = 40,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };

            marginY += 30;

            _btnHelp = new Button
            {
                Text = "Show First Run Info",
                Left = 15,
                Top = marginY,
                Width = 120
            };
            
            // Shows the first-run version of the help text.
            _btnHelp.Click += (s, e) => Messages.ShowHelpMessage(true);

            marginY += 30;

            _btnSave = new Button
            {
                Text = "Save",
                Left = 15,
                Top = marginY,
                Width = 100
            };
            _btnSave.Click += BtnSave_Click;
            // Pressing Enter anywhere in the form presses Save.
            this.AcceptButton = _btnSave;

            var btnCoffee = new Button
            {
                Text = "Buy me a Coffee",
                Left = xstartLabels,
                Top = marginY,
                Width = 160
            };
            string url = "https://buymeacoffee.com/alexmorgan";
            // Opens the link through the shell, so the default browser handles it.
            btnCoffee.Click += (s, e) =>
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            };

            Text = "Select Your Audio Devices";
            
            int windowExtraHeight = 75;
            // marginY ends at 130 after the last row, giving a window of 345 by 205 pixels.
            Size = new System.Drawing.Size(345, marginY + windowExtraHeight);
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Controls.Add(_comboDeviceA);
            Controls.Add(_comboDeviceB);
            Controls.Add(_btnHelp);
            Controls.Add(_chkStartup);
            Controls.Add(lblSupport);
            Controls.Add(btnCoffee);
            Controls.Add(_btnSave);
        }

        private void PopulateDevices()
        {
            // Only active outputs are listed, so a stored device that is not active cannot be
            // selected here.
            var playbackDevices = _audioController.GetPlaybackDevices()
                .Where(d => d.State == AudioSwitcher.AudioApi.DeviceState.Active)
                .ToList();

            _comboDeviceA.DataSource = playbackDevices;
            _comboDeviceA.DisplayMember = "Name";
            _comboDeviceA.ValueMember = "Id";

            // B gets its own copy of the list. Binding both combos to the same list object would
            // share one CurrencyManager and move both selections together.
            _comboDeviceB.DataSource = playbackDevices.ToList();
            _comboDeviceB.DisplayMember = "Name";
            _comboDeviceB.ValueMember = "Id";
        }

        private void LoadCurrentSettings()
        {
            var deviceAId = Program.Configuration["DeviceAId"] ?? string.Empty;
            var deviceBId = Program.Configuration["DeviceBId"] ?? string.Empty;
            // A missing StartAtLogin shows the box ticked.
            var startAtLogin = Program.Configuration["StartAtLogin"]?.ToLower() ?? "true";

            if (Guid.TryParse(deviceAId, out var guidA))
            {
                // SelectedValue is matched against each item's Id through ValueMember. An ID not
                // in the list leaves the index at -1, which is handled below.
                _comboDeviceA.SelectedValue = guidA;
            }

            if (Guid.TryParse(deviceBId, out var guidB))
            {
                _comboDeviceB.SelectedValue = guidB;
            }

            _chkStartup.Checked = startAtLogin == "true";

            // Ensure a device is selected by default
            if (_comboDeviceA.SelectedIndex == -1 && _comboDeviceA.Items.Count > 0)
            {
                _comboDeviceA.SelectedIndex = 0;
            }
            if (_comboDeviceB.SelectedIndex == -1 && _comboDeviceB.Items.Count > 0)
            {
                // B falls back to the second device when there is one, so a fresh setup starts
                // with two different choices.
                _comboDeviceB.SelectedIndex = _comboDeviceB.Items.Count > 1 ? 1 : 0;
            }
        }

        /// <summary>
        /// Rejects empty or identical selections with a warning and keeps the dialog open. On
        /// success the form closes; on a save failure it stays open and the error is logged.
        /// </summary>
        private void BtnSave_Click(object sender, EventArgs e)
        {
            var deviceA = _comboDeviceA.SelectedItem as CoreAudioDevice;
            var deviceB = _comboDeviceB.SelectedItem as CoreAudioDevice;

            if (deviceA == null || deviceB == null)
            {
                MessageBox.Show("Please select valid devices.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (deviceA.Id == deviceB.Id)
            {
                MessageBox.Show("Please select two different devices.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // StartAtLogin is written as lowercase true or false, matching the lowercase
                // comparisons used when it is read.
                Program.SaveSettings(new Dictionary<string, string>
                {
                    { "DeviceAId", deviceA.Id.ToString() },
                    { "DeviceBId", deviceB.Id.ToString() },
                    { "StartAtLogin", _chkStartup.Checked.ToString().ToLower() }
                });
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to save settings.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                MainForm.LogEvent($"Settings save failed: {ex.Message}", System.Diagnostics.EventLogEntryType.Error);
            }
        }
    }
}
