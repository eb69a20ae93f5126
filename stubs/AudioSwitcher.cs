/*
 * Stand-in for AudioSwitcher.AudioApi.CoreAudio, the wrapper of the Windows Core Audio API, which
 * no registry here serves and whose devices Mono on Linux does not have. It holds only the members
 * that the program calls. The system's outputs are a text file, one output a line, Id|State|Name,
 * the default output marked by a leading '*'. The file is the one that AUDIO_DEVICES names, else
 * devices.txt beside the executable. Every call reads it afresh, so an edit by hand is a change
 * made elsewhere in the system.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using AudioSwitcher.AudioApi.CoreAudio;

namespace AudioSwitcher.AudioApi
{
    public enum DeviceState
    {
        Active,
        Disabled,
        NotPresent,
        Unplugged
    }

    public enum DeviceChangedType
    {
        DefaultChanged
    }

    public class DeviceChangedArgs
    {
        public DeviceChangedArgs(CoreAudioDevice device, DeviceChangedType changedType)
        {
            Device = device;
            ChangedType = changedType;
        }

        public CoreAudioDevice Device { get; }
        public DeviceChangedType ChangedType { get; }
    }
}

namespace AudioSwitcher.AudioApi.CoreAudio
{
    public class CoreAudioController
    {
        private readonly string _path;
        private readonly Dictionary<Guid, CoreAudioDevice> _devices = new Dictionary<Guid, CoreAudioDevice>();
        private readonly Subject<DeviceChangedArgs> _audioDeviceChanged = new Subject<DeviceChangedArgs>();
        private readonly FileSystemWatcher _watcher;
        private readonly object _lock = new object();
        private Guid _defaultId;

        public CoreAudioController()
        {
            _path = Path.GetFullPath(Environment.GetEnvironmentVariable("AUDIO_DEVICES")
                ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.txt"));
            Read();
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(_path), Path.GetFileName(_path));
            _watcher.Changed += (s, e) => ReadQuietly();
            _watcher.Created += (s, e) => ReadQuietly();
            _watcher.Renamed += (s, e) => ReadQuietly();
            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>Raises DefaultChanged whenever the default output in the file changes.</summary>
        public IObservable<DeviceChangedArgs> AudioDeviceChanged => _audioDeviceChanged;

        public CoreAudioDevice DefaultPlaybackDevice => Read().FirstOrDefault(d => d.Id == _defaultId);

        public IEnumerable<CoreAudioDevice> GetPlaybackDevices() => Read();

        public CoreAudioDevice GetDevice(Guid id) => Read().FirstOrDefault(d => d.Id == id);

        internal void SetDefault(CoreAudioDevice device)
        {
            lock (_lock)
            {
                var lines = File.ReadAllLines(_path)
                    .Select(l => l.TrimStart('*'))
                    .Select(l => Guid.TryParse(l.Split('|')[0].Trim(), out var id) && id == device.Id ? "*" + l : l);
                File.WriteAllLines(_path, lines);
            }
            Read();
        }

        private void ReadQuietly()
        {
            // The file may be caught half written by another hand; the next event reads it whole.
            try { Read(); } catch (IOException) { }
        }

        /// <summary>
        /// Parses the file, keeping one device object per Id, and raises DefaultChanged when the
        /// marked default differs from the one last seen.
        /// </summary>
        private List<CoreAudioDevice> Read()
        {
            var list = new List<CoreAudioDevice>();
            CoreAudioDevice newDefault = null;
            lock (_lock)
            {
                Guid defaultId = Guid.Empty;
                foreach (var line in File.ReadAllLines(_path))
                {
                    var parts = line.Split(new[] { '|' }, 3);
                    if (parts.Length < 3 || !Guid.TryParse(parts[0].TrimStart('*').Trim(), out var id)
                        || !Enum.TryParse(parts[1].Trim(), true, out DeviceState state))
                    {
                        continue;
                    }
                    if (!_devices.TryGetValue(id, out var device))
                    {
                        device = _devices[id] = new CoreAudioDevice(this, id);
                    }
                    device.State = state;
                    device.Name = parts[2].Trim();
                    if (parts[0].StartsWith("*"))
                    {
                        defaultId = id;
                    }
                    list.Add(device);
                }
                if (defaultId != _defaultId)
                {
                    _defaultId = defaultId;
                    _devices.TryGetValue(defaultId, out newDefault);
                }
            }
            if (newDefault != null)
            {
                _audioDeviceChanged.OnNext(new DeviceChangedArgs(newDefault, DeviceChangedType.DefaultChanged));
            }
            return list;
        }
    }

    public class CoreAudioDevice
    {
        private readonly CoreAudioController _controller;

        internal CoreAudioDevice(CoreAudioController controller, Guid id)
        {
            _controller = controller;
            Id = id;
        }

        public Guid Id { get; }
        public string Name { get; internal set; }
        public DeviceState State { get; internal set; }

        /// <summary>The file lists playback outputs only.</summary>
        public bool IsPlaybackDevice => true;

        public void SetAsDefault() => _controller.SetDefault(this);
    }
}
