/*
 * Describes a monitored device. Its identity, name, position, comms and selection state come from
 * the base interfaces. This contract adds its settings, latest reading, reading history and live
 * alarm values.
 */
using Breathe.Core.BaseInterfaces;
using Breathe.Core.Enums;
using Breathe.Core.Models;

namespace Breathe.Core.Interfaces
{
    public interface IDevice : IId, ISerialNumber, IName, IGps, IComms, ISelected
    {
        string Color { get; set; }
        DateTime LastSeen { get; set; }
        string Location { get; set; }
        /// <summary>
        /// The enum is qualified as Enums.Models because, inside Breathe.Core.Interfaces, the bare
        /// name Models would bind to the Breathe.Core.Models namespace.
        /// </summary>
        Enums.Models Model { get; set; }
        DateTime Added { get; set; }
        DeviceSettings Settings { get; set; }
        Reading LatestReading { get; set; }
        List<Reading> ReadingHistory { get; set; }
        /// <summary>
        /// This uses the same string-to-double shape that IAlarmService returns when it parses
        /// alarms from CSV or Modbus data.
        /// </summary>
        Dictionary<string, double> LiveAlarms { get; set; }
        double MaxReading { get; set; }
        bool SendEmailAlerts { get; set; }
        string EmailAddress { get; set; }
        string Marker { get; set; }
        string Tooltip { get; set; }
    }
}
