// Stand-in for RaySafe's X2 SDK and the X2 meter on USB, which can't be had here.
// Only the members that X2Handler, X2Data and X2.cs use. The meter is a recorded one:
// its identity, sensors and finished measurement sessions are read from the JSON file
// named by the environment variable X2_SESSIONS; without it no meter is connected.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using X2Sdk.Devices;
using X2Sdk.Enums;
using X2Sdk.Models;

namespace X2Sdk.Interfaces
{
}

namespace X2Sdk.Enums
{
    public enum MeasurementType { Single, SessionFinished }
}

namespace X2Sdk.Connections
{
    public class UsbSdkConnection
    {
        public string RecordingFile { get; private set; }
        public bool IsOpen { get; private set; }

        public UsbSdkConnection(string recordingFile)
        {
            RecordingFile = recordingFile;
        }

        public void Open(Dispatcher dispatcher)
        {
            if (!File.Exists(RecordingFile)) throw new IOException("X2 meter not found: " + RecordingFile);
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
        }
    }

    public class UsbConnectionManager
    {
        public static UsbConnectionManager Instance { get; } = new UsbConnectionManager();

        public event Action<UsbSdkConnection> ConnectionAvailable;
        public event Action<UsbSdkConnection> ConnectionUnavailable;

        // The meter is plugged in while its recording file is there
        public List<UsbSdkConnection> AvailableConnections
        {
            get { return meter != null && File.Exists(meter.RecordingFile) ? new List<UsbSdkConnection> { meter } : new List<UsbSdkConnection>(); }
        }

        private readonly UsbSdkConnection meter;

        private UsbConnectionManager()
        {
            string recording = Environment.GetEnvironmentVariable("X2_SESSIONS");
            if (!string.IsNullOrEmpty(recording))
            {
                meter = new UsbSdkConnection(recording);
            }
        }
    }
}

namespace X2Sdk.Models
{
    public class Identity
    {
        public string Model { get; set; }
        public string SerialNumber { get; set; }
    }

    public class Firmware
    {
        public string Version { get; set; }
    }

    public class NamedString
    {
        public string Text { get; set; }
    }

    public class Metadata
    {
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
        public List<Metadata> Children { get; set; } = new List<Metadata>();

        [JsonIgnore]
        public bool HasChildren { get { return Children.Count > 0; } }

        public object this[string name]
        {
            get { return Values.ContainsKey(name) ? new NamedString { Text = Values[name] } : null; }
        }
    }

    public class Measurement
    {
        public string Id { get; set; }
        public MeasurementType Type { get; set; }
        public string SensorName { get; set; }
        public Dictionary<string, string> Values { get; set; }
        public Metadata Metadata { get; set; } = new Metadata();
    }

    public class MeasurementSession
    {
        public int Id { get; set; }
        public DateTime StopDate { get; set; }
        public List<string> Measurements { get; set; } = new List<string>();
        [JsonIgnore]
        public List<Measurement> Recorded { get; set; } = new List<Measurement>();
    }
}

namespace X2Sdk.Devices
{
    public class Sensor : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Name and Status never raise PropertyChanged here, though INotifyPropertyChanged promises
        /// that event on each property change, so a sensor's status stays at its recorded value.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }

    public class BaseUnit
    {
        private readonly List<MeasurementSession> sessions;

        public Identity Identity { get; private set; }
        public Firmware Firmware { get; private set; }
        public List<Sensor> Sensors { get; private set; }

        public event Action<Sensor> SensorConnected;
        public event Action<Sensor> SensorDisconnected;

        // The meter hands each finished session to whoever listens, as when a session ends.
        public event Action<Measurement> MeasurementReceived
        {
            add
            {
                foreach (var measurement in sessions.SelectMany(s => s.Recorded).Where(m => m.Type == MeasurementType.SessionFinished))
                {
                    value(measurement);
                }
            }
            remove { }
        }

        public BaseUnit(Connections.UsbSdkConnection connection)
        {
            JObject recording = JObject.Parse(File.ReadAllText(connection.RecordingFile));
            Identity = recording["Identity"].ToObject<Identity>();
            Firmware = recording["Firmware"].ToObject<Firmware>();
            Sensors = recording["Sensors"].ToObject<List<Sensor>>();
            sessions = new List<MeasurementSession>();
            foreach (JObject s in recording["Sessions"])
            {
                var session = new MeasurementSession { Id = (int)s["Id"], StopDate = (DateTime)s["StopDate"] };
                session.Recorded = s["Measurements"].ToObject<List<Measurement>>();
                session.Measurements = session.Recorded.Select(m => m.Id).ToList();
                sessions.Add(session);
            }
            sessions = sessions.OrderBy(s => s.StopDate).ToList();
        }

        public List<KeyValuePair<int, DateTime>> ReadSessionList()
        {
            return sessions.Select(s => new KeyValuePair<int, DateTime>(s.Id, s.StopDate)).ToList();
        }

        public MeasurementSession ReadSession(int key)
        {
            return sessions.First(s => s.Id == key);
        }

        public Measurement ReadMeasurement(int sessionId, string name)
        {
            return ReadSession(sessionId).Recorded.First(m => m.Id == name);
        }
    }
}
