/*
 * Turns raw input into readings. The input is either CSV lines with a serial number, a file date,
 * sensor names and an alarm dictionary, or a Modbus ushort array with its device. It also saves
 * readings per serial number, queries them by date range, and formats a tooltip string for a
 * reading in given PmUnits.
 */
using Breathe.Core.Enums;
using Breathe.Core.Interfaces;
using Breathe.Core.Models;

namespace Breathe.Core.Services
{
    public interface IReadingService
    {
        IReading CreateCsvReading(string[] csvData, string serialNumber, DateTime fileDate, List<string> sensorNames, Dictionary<string, double> alarms);
        IReading CreateLiveReading(ushort[] data, IDevice device);
        /// <summary>
        /// Yields many readings from one CSV array where CreateCsvReading returns one. It returns
        /// the concrete Reading type that fits the List&lt;Reading&gt; taken by SaveMultipleAsync
        /// and IAlarmService.ProcessCsvAlarmsAsync.
        /// </summary>
        IEnumerable<Reading> ProcessCsvReadings(string[] data, string serialNumber, DateTime fileDate, List<string> sensorNames, Dictionary<string, double> alarms);
        Task<bool> SaveAsync(string serialNumber, IReading item);
        Task<bool> SaveMultipleAsync(string serialNumber, List<Reading> items);
        Task<IEnumerable<IReading>> GetReadingsForDeviceBetweenDatesAsync(string serialNumber, DateTime startDate, DateTime endDate);
        string GenerateTooltipFromReading(string deviceName, Reading reading, PmUnits units);
    }
}
