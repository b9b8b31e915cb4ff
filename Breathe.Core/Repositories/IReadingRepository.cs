/*
 * Stores and fetches readings per device. Every call is keyed by the device serial number. Saves
 * take the concrete Reading, and the date-range query returns IReading.
 */
using Breathe.Core.Interfaces;
using Breathe.Core.Models;

namespace Breathe.Core.Repositories
{
    public interface IReadingRepository
    {
        Task<bool> SaveReadingAsync(string serialNumber, Reading item);
        Task<bool> SaveMultipleReadingsAsync(string serialNumber, List<Reading> items);
        Task<IEnumerable<IReading>> GetReadingsForDeviceBetweenDatesAsync(string serialNumber, DateTime startDate, DateTime endDate);
    }
}
