/*
 * Saves reading-history records, fetches them for the dashboard by date range, and updates stored
 * history from an IDevice.
 */
using Breathe.Core.Interfaces;
using Breathe.Core.Models;

namespace Breathe.Core.Services
{
    public interface IReadingHistoryService
    {
        Task<bool> SaveAsync(IReadingHistory readingHistory);
        Task<List<IReadingHistory>> GetReadingHistoryForDashboardAsync(DateTime startDate, DateTime endDate);
        Task<bool> UpdateDeviceNameAsync(IDevice device);
    }
}
