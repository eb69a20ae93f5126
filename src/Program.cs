/*
 * Starts the application: it makes sure a per-user settings file exists under local application
 * data, loads it into the shared Configuration, syncs the login startup entry, and runs MainForm.
 * SaveSettings is the only writer of that file. Each save merges the given keys, rebuilds
 * Configuration and reapplies the startup entry, so readers of Program.Configuration see new
 * values right after the call. Configuration must be built before MainForm is constructed, because
 * the form reads it immediately.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Extensions.Configuration;
using System.IO;

namespace EasyAudioToggle
{
    static class Program
    {
        /// <summary>
        /// Every SaveSettings call replaces this instance wholesale, so callers read values through
        /// the property each time instead of keeping the instance.
        /// </summary>
        public static IConfiguration Configuration { get; private set; }

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Get %localappdata% path
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string appFolderPath = Path.Combine(localAppData, "Easy Audio Toggle");
            string settingsPath = Path.Combine(appFolderPath, "appsettings.json");
            string defaultSettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.default.json");

            // On first launch the shipped default file next to the executable is copied in; later
            // launches keep the user's file.
            if (!File.Exists(settingsPath))
            {
                // Ensure directory exists
                string directory = Path.GetDirectoryName(settingsPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                File.Copy(defaultSettingsPath, settingsPath);
            }

            string settingsDirectory = Path.GetDirectoryName(settingsPath);
            if (string.IsNullOrEmpty(settingsDirectory))
            {
                throw new InvalidOperationException("Unable to determine settings directory path.");
            }

            var builder = new ConfigurationBuilder()
                .SetBasePath(settingsDirectory)
                .AddJsonFile(Path.GetFileName(settingsPath), optional: false, reloadOnChange: true);

            // The startup entry is reapplied on every launch, so a Run value removed or changed
            // outside the app is restored to match StartAtLogin.
            Configuration = builder.Build();

            // Set startup based on configuration
            SetStartup(Configuration["StartAtLogin"]?.ToLower() == "true");

            Application.Run(new MainForm());
        }

        // Save settings to JSON file
        public static void SaveSettings(Dictionary<string, string> updates)
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string appFolderPath = Path.Combine(localAppData, "Easy Audio Toggle");
            string settingsPath = Path.Combine(appFolderPath, "appsettings.json");

            // Read existing settings
            var existingSettings = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(settingsPath));
            // Every value in the file is read as a string, so the file must stay a flat JSON
            // object of string values. Given keys overwrite or add entries, and all other keys are
            // kept.
            foreach (var update in updates)
            {
                existingSettings[update.Key] = update.Value;
            }

            // Serialize and save to JSON file
            File.WriteAllText(settingsPath, System.Text.Json.JsonSerializer.Serialize(existingSettings, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            string settingsDirectory = Path.GetDirectoryName(settingsPath);
            if (string.IsNullOrEmpty(settingsDirectory))
            {
                throw new InvalidOperationException("Unable to determine settings directory path.");
            }

            // Reload configuration to reflect updated settings
            var builder = new ConfigurationBuilder()
                .SetBasePath(settingsDirectory)
                .AddJsonFile(Path.GetFileName(settingsPath), optional: false, reloadOnChange: true);
            // A new configuration root is built instead of waiting for the file watcher, so the
            // new values are visible as soon as this returns. The old root is disposed first, which
            // stops its file watcher.
            (Configuration as IDisposable)?.Dispose();
            Configuration = builder.Build();

            // Update startup
            SetStartup(Configuration["StartAtLogin"]?.ToLower() == "true");
        }

        // Enable/disable startup with Windows
        private static void SetStartup(bool enable)
        {
            // Writes or removes the Easy Audio Toggle value under the current user's Run key,
            // pointing it at this executable's path. A missing key changes nothing, and failures
            // are only logged.
            string appPath = Application.ExecutablePath;
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (key != null)
                    {
                        if (enable)
                        {
                            key.SetValue("Easy Audio Toggle", appPath);
                        }
                        else
                        {
                            // Passing false means a value that is already absent is not an error.
                            key.DeleteValue("Easy Audio Toggle", false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MainForm.LogEvent($"Failed to set startup: {ex.Message}", System.Diagnostics.EventLogEntryType.Error);
            }
        }
    }
}
