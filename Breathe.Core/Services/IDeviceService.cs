/*
 * Covers device handling. It creates devices from CSV lines, builds serial numbers from Modbus
 * register data, reads, validates and saves device settings, and keeps sensor lists up to date. It
 * also lists COM ports, baud rates and parities for connection setup, and Parity comes from
 * System.IO.Ports.
 */
using Breathe.Core.Interfaces;
using Breathe.Core.Models;
using MongoDB.Bson;
using System.IO.Ports;

namespace Breathe.Core.Services
{
    public interface IDeviceService
    {
        bool CheckDeviceSettingsAreValid(IDeviceSettings deviceSettings);
        Task<long> CountAllAsync();
        Device CreateDeviceFromCsv(string[] csvData);
        /// <summary>
        /// This takes the same ushort[] register shape that IModbusService returns.
        /// </summary>
        string CreateSerialNumberFromModbusData(ushort[] data);
        Task<bool> DeleteAsync(ObjectId id);
        Task<IEnumerable<IDevice>> GetAllAsync();
        List<string> GetAllPmSensors();
        Task<IDevice?> GetBySerialNumberAsync(string serialNumber);
        List<string> GetComPorts();
        List<int> GetModbusBaudRates();
        Task<IEnumerable<IDevice>> GetMostRecentAsync(int days);
        List<string> GetPmSensors();
        List<Parity> GetParities();
        List<string> GetSensorNamesFromCsv(string[] data);
        /// <summary>
        /// Returns a tuple that pairs a success flag with a string.
        /// </summary>
        Task<Tuple<bool, string>> GetDeviceSettingsAndReadingAsync(IDevice device);
        Task<bool> SaveAsync(Device device);
        Task<bool> SaveDeviceSettingsAsync(IDevice device);
        Task<bool> UpdateAsync(IDevice device);
        Task<bool> CheckIfDeviceAlreadyExistsAsync(string serialNumber);
        /// <summary>
        /// This is synchronous and takes the whole device, whereas UpdateSensorsFromCsvAsync works
        /// from a serial number and a sensor list.
        /// </summary>
        bool UpdateSensors(IDevice device);
        Task<bool> UpdateSensorsFromCsvAsync(string serialNumber, List<string> sensors);
        List<string> GetSensorsForDevices(List<IDevice> devices);
        Task<bool> UpdateDeviceLatestReadingAsync(string serialNumber, IReading reading);
    }
}
