/*
 * Wraps the generic repository for AirxFile records: checking for duplicates, counting, listing,
 * filtering by serial number and date range, saving, and building a new record from CSV lines.
 * Every public method catches any exception, logs it with the method's name as the message and
 * rethrows it, so callers still see the failure. The constructor subscribes to the message hub, so
 * a published IDevice leads to its stored files being renamed. CreateFileFromCsv touches no
 * storage, so its result is only kept once it is passed to SaveFileAsync.
 */
using Breathe.Core.Interfaces;
using Breathe.Core.Models;
using Breathe.Core.Repositories;
using Breathe.Core.Services;
using Easy.MessageHub;
using Microsoft.Extensions.Logging;

namespace Breathe.Infrastructure.Services
{
    /// <summary>
    /// <see cref="IAirxFileService"/>
    /// </summary>
    public class AirxFileService : IAirxFileService
    {
        /// <summary>
        /// <see cref="IGenericRepository"/>
        /// </summary>
        private readonly IGenericRepository _genericRepository;

        /// <summary>
        /// <see cref="IMessageHub"/>
        /// </summary>
        private readonly IMessageHub _messageHub;
        /// <summary>
        /// <see cref="ILogger{TCategoryName}"/>
        /// </summary>
        private readonly ILogger<AirxFileService> _logger;

        /// <summary>
        /// These are zero-based indexes into the csvData line array, and each named value sits in
        /// the second comma-separated field of its line.
        /// </summary>
        private const int FileCreationRow = 5;
        private const int LatitudeRow = 6;
        private const int LongitudeRow = 7;
        private const int SerialNumberRow = 2;
        /// <summary>
        /// The highest line index read is 7, so eight lines are the least that avoids an
        /// out-of-range read.
        /// </summary>
        private const int MinimumCsvDataLength = 8;

        /// <summary>
        /// <see cref="AirxFileService"/>
        /// </summary>
        /// <param name="injectedGenericRepository"><inheritdoc cref="IGenericRepository" path="/summary"/></param>
        public AirxFileService(IGenericRepository injectedGenericRepository, IMessageHub messageHub, ILogger<AirxFileService> logger)
        {
            _genericRepository = injectedGenericRepository;
            _messageHub = messageHub;
            _logger = logger;

            // Any IDevice published on the hub renames every file with that device's serial
            // number. The task is not awaited, so publishing does not wait for the rename.
            // UpdateFilesDeviceNameAsync logs its own failure, and an exception left in an async
            // void handler would end the process.
            _messageHub.Subscribe<IDevice>(o => _ = UpdateFilesDeviceNameAsync(o));
        }

        /// <inheritdoc />
        public async Task<bool> CheckIfFileAlreadyExistsAsync(string filename, string serialNumber)
        {
            try
            {
                // A file counts as a duplicate only when both filename and serial number match, so
                // the same filename under another device is not a duplicate.
                return await _genericRepository.CountAsync<AirxFile>(x => x.Filename == filename && x.SerNo == serialNumber) > 0;
            }
            catch (Exception e)
            {
                _logger.LogError(e, nameof(CheckIfFileAlreadyExistsAsync));
                throw;
            }
        }

        /// <inheritdoc />
        public async Task<long> CountAllAsync()
        {
            try
            {
                return await _genericRepository.CountAllAsync<AirxFile>();
            }
            catch (Exception e)
            {
                _logger.LogError(e, nameof(CountAllAsync));
                throw;
            }
        }
        /// <inheritdoc />
        public AirxFile CreateFileFromCsv(string[] csvData, string fileTitle, Dictionary<string, double> alarms)
        {
            try
            {
                // A null or empty title, a null line array or a null alarm dictionary all raise
                // the same ArgumentNullException.
                if (csvData == null || string.IsNullOrEmpty(fileTitle) || alarms == null)
                {
                    throw new ArgumentNullException(nameof(csvData));
                }

                if (csvData.Length < MinimumCsvDataLength)
                {
                    throw new Exception($"The csv data does not contain enough elements, a minimum of {MinimumCsvDataLength} elements is needed.");
                }

                // Extract the serial number, latitude, longitude from the csv data
                var serialNumberRow = csvData[SerialNumberRow].Split(',');
                // Each line is split on commas and only index 1 is used, so a line with no comma
                // throws IndexOutOfRangeException, which is logged and rethrown below.
                var fileCreationRow = csvData[FileCreationRow].Split(',');
                var latitudeRow = csvData[LatitudeRow].Split(',');
                // For example a longitude line "Longitude,-0.12" splits into two fields, and
                // "-0.12" becomes -0.12.
                var longitudeRow = csvData[LongitudeRow].Split(',');

                // Return new AirXFile
                return new AirxFile(serialNumberRow[1],
                                    DateTime.ParseExact(fileCreationRow[1], "yy/MM/dd", null),
                                    Convert.ToDouble(latitudeRow[1]),
                                    Convert.ToDouble(longitudeRow[1]),
                                    fileTitle,
                                    alarms);
            }
            catch (Exception e)
            {
                _logger.LogError(e, nameof(CreateFileFromCsv));
                throw;
            }
        }


        /// <inheritdoc />
        public async Task<IEnumerable<IAirxFile>> GetAllAsync()
        {
            try
            {
                return await _genericRepository.GetAllAsync<AirxFile>();
            }
            catch (Exception e)
            {
                _logger.LogError(e, nameof(GetAllAsync));
                throw;
            }
        }

        /// <inheritdoc />
        public async Task<IEnumerable<IAirxFile>> GetAllFilesForDeviceAsync(string serialNumber)
        {
            try
            {
                // A null or empty serial number is rejected with a NullReferenceException rather
                // than running a query that would match nothing useful.
                if (string.IsNullOrEmpty(serialNumber))
                {
                    throw new NullReferenceException();
                }

                return await _genericRepository.GetMultipleItemsAsync<AirxFile>(x => x.SerNo == serialNumber);
            }
            catch (Exception e)
            {
                _logger.LogError(e, nameof(GetAllFilesForDeviceAsync));
                throw;
            }
        }

        /// <inheritdoc />
        public async Task<IEnumerable<IAirxFile>> GetFilesForDeviceBetweenDatesAsync(string serialNumber, DateTime startDate, DateTime endDate)
        {
            try
            {
                // Both date bounds are inclusive, so a file dated exactly startDate or endDate is
                // returned.
                return await _genericRepository.GetMultipleItemsAsync<AirxFile>(x => x.SerNo == serialNumber && x.Date >= startDate && x.Date <= endDate);
            }
            catch (Exception e)
            {
                _logger.LogError(e, nameof(GetFilesForDeviceBetweenDatesAsync));
                throw;
            }
        }


        /// <inheritdoc />
        public async Task<bool> SaveFileAsync(AirxFile airXFile)
        {
            try
            {
                return await _genericRepository.SaveAsync(airXFile);
            }
            catch (Exception e)
            {
                _logger.LogError(e, nameof(SaveFileAsync));
                throw;
            }
        }

        /// <inheritdoc />
        public async Task<bool> UpdateFilesDeviceNameAsync(IDevice device)
        {
            try
            {
                // The query result is copied into a new list, so the names are changed on this
                // local list before it is sent back to the repository.
                var files = new List<AirxFile>(await _genericRepository.GetMultipleItemsAsync<AirxFile>(x => x.SerNo == device.SerNo));

                // A device with no stored files gives false without calling the repository update.
                if (files?.Count > 0)
                {
                    foreach (var file in files)
                    {
                        file.Name = device.Name;
                    }
                    // True only when the repository reports at least one updated item.
                    return await _genericRepository.UpdateMultipleAsync(files) > 0;
                }

                return false;
            }
            catch (Exception e)
            {
                _logger.LogError(e, nameof(UpdateFilesDeviceNameAsync));
                throw;
            }
        }
    }
}
