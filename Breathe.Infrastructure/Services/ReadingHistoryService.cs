/*
 * Stores and queries ReadingHistory rows, each holding a serial number, a name, a timestamp and a
 * reading, through a generic repository, and keeps the stored names in step with devices published
 * on a message hub. Single-date lookups match the timestamp exactly, while the dashboard query
 * reduces the rows to one entry per calendar day. Errors are logged and rethrown, except for the
 * hub-triggered rename, whose task is discarded.
 */
using Breathe.Core.Interfaces;
using Breathe.Core.Models;
using Breathe.Core.Repositories;
using Breathe.Core.Services;
using Easy.MessageHub;
using Microsoft.Extensions.Logging;

namespace Breathe.Infrastructure.Services;

public class ReadingHistoryService : IReadingHistoryService
{
    private readonly IGenericRepository _genericRepository;
    private readonly IMessageHub _messageHub;
    private readonly ILogger<ReadingHistoryService> _logger;

    public ReadingHistoryService(IGenericRepository genericRepository, IMessageHub messageHub,
        ILogger<ReadingHistoryService> logger)
    {
        _genericRepository = genericRepository;
        _messageHub = messageHub;
        _logger = logger;

        // Each IDevice published on the hub rewrites the stored name on that device's history, so
        // renames carry over to past rows. The task is not awaited: UpdateDeviceNameAsync logs its
        // own failure, and an exception left in an async void handler would end the process.
        _messageHub.Subscribe((IDevice o) =>
        {
            _ = UpdateDeviceNameAsync(o);
        });
    }

    /// <summary>
    /// Matches the timestamp exactly. With no matching rows, Max over an empty sequence throws
    /// InvalidOperationException, which is logged and rethrown.
    /// </summary>
    public async Task<double> GetMaxReadingAsync(string serialNumber, DateTime date)
    {
        try
        {
            var readings = await _genericRepository.GetMultipleItemsAsync<ReadingHistory>(x => x.SerNo == serialNumber && x.Timestamp == date!);
            return readings.Select(y => y.Rdg).Max();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(GetMaxReadingAsync));
            throw;
        }
    }

    /// <summary>
    /// Returns every stored timestamp for the device, duplicates included, in whatever order the
    /// repository gives.
    /// </summary>
    public async Task<IEnumerable<DateTime>> GetReadingDatesForDeviceAsync(string serialNumber)
    {
        try
        {
            var readings = await _genericRepository.GetMultipleItemsAsync<ReadingHistory>(x => x.SerNo == serialNumber);
            return readings.Select(y => y.Timestamp);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(GetReadingDatesForDeviceAsync));
            throw;
        }
    }

    /// <summary>
    /// Exact timestamp match; returns the first matching row or null.
    /// </summary>
    public async Task<IReadingHistory?> GetReadingHistoryAsync(string serialNumber, DateTime date)
    {
        try
        {
            return (await _genericRepository.GetMultipleItemsAsync<ReadingHistory>(x => x.SerNo == serialNumber && x.Timestamp == date))?.FirstOrDefault();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(GetReadingHistoryAsync));
            throw;
        }
    }

    public async Task<bool> SaveAsync(IReadingHistory readingHistory)
    {
        try
        {
            // Casts to the concrete ReadingHistory, so any other IReadingHistory implementation
            // throws InvalidCastException.
            return await _genericRepository.SaveAsync((ReadingHistory)readingHistory);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(SaveAsync));
            throw;
        }
    }

    /// <summary>
    /// Sets the device's current name on every row with its serial number. Returns true when there
    /// are no rows; otherwise true only if the repository reports at least one row updated.
    /// </summary>
    public async Task<bool> UpdateDeviceNameAsync(IDevice device)
    {
        try
        {
            var readingHistories = await _genericRepository.GetMultipleItemsAsync<ReadingHistory>(x => x.SerNo == device.SerNo);
            if (readingHistories?.Count > 0)
            {
                foreach (var readingHistory in readingHistories)
                {
                    readingHistory.Name = device.Name;
                }

                return await _genericRepository.UpdateMultipleAsync(readingHistories) > 0;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(UpdateDeviceNameAsync));
            throw;
        }
    }

    public async Task<List<IReadingHistory>> GetReadingHistoryForDashboardAsync(DateTime startDate, DateTime endDate)
    {
        try
        {
            // Collects one entry per calendar day across all devices: the row with the highest Rdg
            // that day, or a placeholder when the day has none.
            List<IReadingHistory> readingHistories = [];

            //Cover the whole first and last days
            var start = new DateTime(startDate.Year, startDate.Month, startDate.Day, 0, 0, 0);
            var end = new DateTime(endDate.Year, endDate.Month, endDate.Day, 23, 59, 59);

            // For 3 Mar 15:00 to 5 Mar 09:00, the bounds become 3 Mar 00:00 and 5 Mar 23:59:59,
            // and the loop runs for 3, 4 and 5 Mar, giving three entries.
            while (start < end)
            {
                var startOfDay = new DateTime(start.Year, start.Month, start.Day, 0, 0, 0);
                var endOfDay = new DateTime(start.Year, start.Month, start.Day, 23, 59, 59);
                // The day bounds are built without a kind and then marked UTC, matching rows that
                // are saved with UTC timestamps. There is no serial-number filter, so every
                // device's rows compete for the day's highest value.
                var readings = new List<ReadingHistory>(await _genericRepository.GetMultipleItemsAsync<ReadingHistory>(x => x.Timestamp >= DateTime.SpecifyKind(startOfDay, DateTimeKind.Utc) && x.Timestamp <= DateTime.SpecifyKind(endOfDay, DateTimeKind.Utc)));

                if (readings?.Count > 0)
                {
                    readingHistories.Add(readings.OrderByDescending(l => l.Rdg).FirstOrDefault()!);
                }
                else
                {
                    // A placeholder row with serial "1", an empty name and reading 0, stamped with
                    // that day's midnight, so every day in the range still gets an entry.
                    readingHistories.Add(new ReadingHistory("1", string.Empty, start, 0));
                }

                start = start.AddDays(1);
            }

            return readingHistories;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(GetReadingHistoryForDashboardAsync));
            throw;
        }
    }
}
