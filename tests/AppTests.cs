/*
 * Drives the tray program end to end against the file-backed audio controller. Each test points
 * the per-user folder and the device file at a fresh temporary directory and writes three outputs:
 * A and B active, C disabled. It stores settings through Program.SaveSettings, then builds
 * MainForm or SettingsForm and calls their private handlers by reflection. Results are checked in
 * the device file, Program.Configuration, the tooltip and the registry Run key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AudioSwitcher.AudioApi.CoreAudio;
using EasyAudioToggle;
using Microsoft.Win32;
using Xunit;

// Each test gets its own per-user folder and device file through XDG_DATA_HOME and AUDIO_DEVICES;
// the tests of this one class run one after another, so the process-wide variables do not clash.
public class AppTests
{
    private static readonly Guid A = new Guid("11111111-1111-1111-1111-111111111111");
    private static readonly Guid B = new Guid("22222222-2222-2222-2222-222222222222");
    private static readonly Guid C = new Guid("33333333-3333-3333-3333-333333333333");
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own directory.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "eat-tests-" + Guid.NewGuid());
    private readonly string _devices;
    private readonly string _settings;

    public AppTests()
    {
        _devices = Path.Combine(_dir, "devices.txt");
        // The program is expected to write appsettings.json here, since the tests read this file
        // after saving; the folder must exist before anything is written to it.
        _settings = Path.Combine(_dir, "Easy Audio Toggle", "appsettings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_settings));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
        Environment.SetEnvironmentVariable("AUDIO_DEVICES", _devices);
        // The file must exist before any CoreAudioController is built, because its constructor
        // reads the file and watches its folder.
        WriteDevices(A, "Speakers", "Headphones");
    }

    /// <summary>
    /// Exactly one line is marked; for example WriteDevices(B, "x", "y") gives A|Active|x,
    /// *B|Active|y and C|Disabled|HDMI.
    /// </summary>
    private void WriteDevices(Guid defaultId, string nameA, string nameB) =>
        File.WriteAllLines(_devices, new[]
        {
            $"{(defaultId == A ? "*" : "")}{A}|Active|{nameA}",
            $"{(defaultId == B ? "*" : "")}{B}|Active|{nameB}",
            $"{(defaultId == C ? "*" : "")}{C}|Disabled|HDMI",
        });

    /// <summary>
    /// Single throws unless exactly one line carries '*', so this also checks that a switch leaves
    /// one mark only.
    /// </summary>
    private Guid DefaultInFile() =>
        Guid.Parse(File.ReadAllLines(_devices).Single(l => l.StartsWith("*")).Substring(1).Split('|')[0]);

    /// <summary>Writes the per-user file and loads it through the program's own save.</summary>
    private void StoreSettings(string deviceA, string deviceB, string startAtLogin = "false")
    {
        // Resets the file to one key so nothing from earlier content carries over, then
        // SaveSettings merges the three keys in.
        File.WriteAllText(_settings, "{ \"FirstRun\": \"false\" }");
        Program.SaveSettings(new Dictionary<string, string>
        {
            { "DeviceAId", deviceA }, { "DeviceBId", deviceB }, { "StartAtLogin", startAtLogin }
        });
    }

    /// <summary>
    /// Passes a null sender and EventArgs.Empty, the same arguments the handlers receive from their
    /// events.
    /// </summary>
    private static void Click(object form, string handler) =>
        form.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(form, new object[] { null, EventArgs.Empty });

    private static T Field<T>(object form, string name) =>
        (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

    [Fact]
    public void SaveSettings_MergesKeys_AndKeepsRunEntryInStep()
    {
        File.WriteAllText(_settings, "{ \"FirstRun\": \"false\", \"Other\": \"kept\" }");
        const string run = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";
        // CreateSubKey opens the key if it already exists, so the Run key is there before the
        // program writes to it.
        Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").Dispose();

        Program.SaveSettings(new Dictionary<string, string> { { "DeviceAId", "x" }, { "StartAtLogin", "true" } });
        Assert.Equal("x", Program.Configuration["DeviceAId"]);
        Assert.Equal("kept", Program.Configuration["Other"]);
        Assert.Contains("\"kept\"", File.ReadAllText(_settings));
        Assert.Equal(Application.ExecutablePath, Registry.GetValue(run, "Easy Audio Toggle", null));

        // Only StartAtLogin is passed here; the DeviceAId check below shows that keys left out are
        // kept.
        Program.SaveSettings(new Dictionary<string, string> { { "StartAtLogin", "false" } });
        Assert.Null(Registry.GetValue(run, "Easy Audio Toggle", null));
        Assert.Equal("x", Program.Configuration["DeviceAId"]);
    }

    [Fact]
    public void StartUp_ReplacesEmptyAndInactiveIdsWithTheActiveOutputs()
    {
        // With an empty A and a disabled C, start-up picks the two active outputs in file order.
        StoreSettings("", C.ToString());
        using (new MainForm())
        {
            Assert.Equal(A.ToString(), Program.Configuration["DeviceAId"]);
            Assert.Equal(B.ToString(), Program.Configuration["DeviceBId"]);
        }
    }

    [Fact]
    public void DoubleClick_TogglesBetweenAAndB_AndFromAThirdOutputToA()
    {
        StoreSettings(A.ToString(), B.ToString());
        using (var form = new MainForm())
        {
            Click(form, "TrayIcon_DoubleClick");
            Assert.Equal(B, DefaultInFile());
            Click(form, "TrayIcon_DoubleClick");
            Assert.Equal(A, DefaultInFile());

            // Clears every mark, marks C and makes it Active. Every controller call rereads the
            // file, so the next click sees C as the default at once.
            File.WriteAllText(_devices, File.ReadAllText(_devices).Replace("*", "").Replace(C.ToString(), "*" + C).Replace("Disabled", "Active"));
            Click(form, "TrayIcon_DoubleClick");
            Assert.Equal(A, DefaultInFile());
        }
    }

    [Fact]
    public void Tooltip_FollowsADefaultChangedElsewhere_AndCutsLongNamesToFit()
    {
        // "Current Device: " has 16 characters. 16+47 = 63 fits whole, while 16+60 = 76 is cut to
        // 44 characters plus "...", which is 63 again.
        string name47 = new string('s', 47), name60 = new string('h', 60);
        WriteDevices(A, name47, name60);
        StoreSettings(A.ToString(), B.ToString());
        using (var form = new MainForm())
        {
            var icon = Field<NotifyIcon>(form, "_trayIcon");
            Assert.Equal("Current Device: " + name47, icon.Text);

            WriteDevices(B, name47, name60);
            var expected = "Current Device: " + name60.Substring(0, 44) + "...";
            // The change arrives through the file watcher on another thread, so the test polls for
            // up to 100 × 100 ms.
            for (int i = 0; i < 100 && icon.Text != expected; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(expected, icon.Text);
        }
    }

    [Fact]
    public void SettingsWindow_ListsActiveOutputs_ShowsStoredPair_AndSaves()
    {
        StoreSettings(B.ToString(), A.ToString(), "true");
        var form = new SettingsForm(new CoreAudioController());
        form.Show();
        var comboA = Field<ComboBox>(form, "_comboDeviceA");
        var checkBox = Field<CheckBox>(form, "_chkStartup");
        // Two items, because the disabled C is not offered.
        Assert.Equal(2, comboA.Items.Count);
        Assert.Equal(B, comboA.SelectedValue);
        Assert.Equal(A, Field<ComboBox>(form, "_comboDeviceB").SelectedValue);
        Assert.True(checkBox.Checked);

        checkBox.Checked = false;
        Click(form, "BtnSave_Click");
        Assert.Equal(B.ToString(), Program.Configuration["DeviceAId"]);
        Assert.Equal(A.ToString(), Program.Configuration["DeviceBId"]);
        Assert.Equal("false", Program.Configuration["StartAtLogin"]);
        Assert.True(form.IsDisposed || !form.Visible);
    }

    [Fact]
    public void SettingsWindow_RefusesTwoIdenticalOutputs()
    {
        StoreSettings(A.ToString(), A.ToString());
        var before = File.ReadAllText(_settings);
        using (var form = new SettingsForm(new CoreAudioController()))
        using (var timer = new System.Windows.Forms.Timer { Interval = 200 })
        {
            form.Show();
            Form warning = null;
            timer.Tick += (s, e) =>
            {
                warning = warning ?? Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Warning");
                warning?.Close();
            };
            timer.Start();
            Click(form, "BtnSave_Click");
            Assert.NotNull(warning);
            // A refused save leaves the file unchanged and keeps the window open.
            Assert.Equal(before, File.ReadAllText(_settings));
            Assert.True(form.Visible);
        }
    }
}
