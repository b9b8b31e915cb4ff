/*
 * Derives alarm values either from CSV lines or from a Modbus ushort array, each returned as a
 * dictionary for the given sensor names. It then turns CSV readings or live device data into
 * stored IAlarm records. It also queries alarms by id, device, sensor, recent days and date range.
 */
using Breathe.Core.Interfaces;
using Breathe.Core.Models;
using MongoDB.Bson;

namespace Breathe.Core.Services
{
    public interface IAlarmService
    {
        Task<long> CountAllAsync();
        Dictionary<string, double> GetAlarmsFromCsvFile(string[] csvFile, List<string> sensorNames);
        Dictionary<string, double> GetAlarmsFromModbus(ushort[] modbusData,  List<string> sensorNames);
        Task<IEnumerable<IAlarm>> GetAllAsync();
        Task<IEnumerable<IAlarm>> GetAllForDeviceAsync(string serialNumber);
        Task<IAlarm?> GetByIdAsync(ObjectId id);
        Task<IEnumerable<IAlarm>> GetMostRecentAsync(int days);
        /// <summary>
        /// The alarms argument has the same dictionary shape that GetAlarmsFromCsvFile returns, and
        /// the result is an int count.
        /// </summary>
        Task<int> ProcessCsvAlarmsAsync(List<Reading> readings, IDevice device, Dictionary<string, double> alarms);
        /// <summary>
        /// This takes two alarm lists next to the device and returns an int count.
        /// </summary>
        Task<int> ProcessLiveDataAsync(IDevice device, List<IAlarm> existingAlarms, List<IAlarm> historicalAlarms);
        Task<bool> SaveAsync(Alarm alarm);
        Task<bool> SaveMultipleAsync(List<Alarm> alarms);
        Task<bool> UpdateAsync(IAlarm alarm);
        Task<IEnumerable<IAlarm>> GetAlarmsForDeviceBetweenDatesAsync(string serialNumber, DateTime startDate, DateTime endDate);
        Task<IEnumerable<IAlarm>> GetAlarmsForSensorBetweenDatesAsync(string serialNumber, string sensor, DateTime startDate, DateTime endDate);
        /// <summary>
        /// Unlike the bool returned by the matching Airx file and reading-history name updates,
        /// this returns a long.
        /// </summary>
        Task<long> UpdateAlarmsDeviceNameAsync(IDevice device);
    }
}
