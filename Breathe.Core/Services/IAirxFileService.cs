/*
 * Handles Airx files. It builds an AirxFile from CSV lines, a title and a string-to-double alarm
 * dictionary, saves it, checks for an existing filename under a serial number, and queries files
 * by device and date range.
 */
using Breathe.Core.Interfaces;
using Breathe.Core.Models;

namespace Breathe.Core.Services
{
    public interface IAirxFileService
    {
        Task<long> CountAllAsync();
        AirxFile CreateFileFromCsv(string[] csvData, string fileTitle, Dictionary<string, double> alarms);
        Task<IEnumerable<IAirxFile>> GetAllAsync();
        Task<bool> SaveFileAsync(AirxFile airXFile);
        Task<IEnumerable<IAirxFile>> GetAllFilesForDeviceAsync(string serialNumber);
        Task<IEnumerable<IAirxFile>> GetFilesForDeviceBetweenDatesAsync(string serialNumber, DateTime startDate, DateTime endDate);
        Task<bool> CheckIfFileAlreadyExistsAsync(string filename, string serialNumber);
        /// <summary>
        /// This is one of three device-name updates, alongside
        /// IAlarmService.UpdateAlarmsDeviceNameAsync and
        /// IReadingHistoryService.UpdateDeviceNameAsync.
        /// </summary>
        Task<bool> UpdateFilesDeviceNameAsync(IDevice device);
    }
}
