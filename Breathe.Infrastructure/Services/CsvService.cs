/*
 * Imports a device's readings from CSV text into the application's stores, and exports chosen
 * readings back out as a semicolon-separated CSV file. An import splits the text into rows and
 * builds a file record and a device from them. It checks that the file is not already stored,
 * turns the rows into readings, then saves alarms, a reading history entry, the file, the readings
 * and the device. The outcome is reported as an ImportStatus. An export writes a header and one
 * row per reading to a new file under the platform data path, then opens it with the system's
 * default program.
 */
using System.Diagnostics;
using System.Text;
using Breathe.Core.Interfaces;
using Breathe.Core.Models;
using Breathe.Core.Services;
using Easy.MessageHub;
using Microsoft.Extensions.Logging;

namespace Breathe.Infrastructure.Services;

public class CsvService(AirxFile airXFile, Device device, IAlarmService alarmService,
        IDeviceService deviceService, IAirxFileService airxFileService, IReadingService readingService, 
        IReadingHistoryService readingHistoryService, ILogger<CsvService> logger, IMessageHub messageHub) : ICsvService
{
    private readonly IAirxFileService _airxFileService = airxFileService;
    private readonly IAlarmService _alarmService = alarmService;
    private readonly IDeviceService _deviceService = deviceService;
    private readonly IMessageHub _messageHub = messageHub;
    private readonly IReadingHistoryService _readingHistoryService = readingHistoryService;
    private readonly IReadingService _readingService = readingService;
    
    private readonly ILogger<CsvService> _logger = logger;
    
    /// <summary>
    /// The injected file and device are only starting values: each import replaces both, so an
    /// instance keeps the file and device of its most recent import.
    /// </summary>
    private AirxFile _airxFile = airXFile;
    private Device _device = device;
     
    #region Public Methods
    
    /// <summary>
    /// Returns Duplicate when a stored file has the same filename and serial number, and Error when
    /// the text has no rows, no file record is built or no readings come out of the rows. Returns
    /// Success after everything is saved; any exception is logged and rethrown.
    /// </summary>
    public async Task<ImportStatus> ProcessCsvFileAsync(string file, string fileTitle)
    {
        try
        {
            // Rows are split on '\r' alone, so with "\r\n" line endings every row after the first
            // keeps a leading '\n'.
            var csvRows = ReadStringIntoArray(file);

            if (csvRows?.Length > 0)
            {
                // Alarm definitions are read using the sensor names found in the same rows, and
                // both feed the file record.
                _airxFile = _airxFileService.CreateFileFromCsv(csvRows, fileTitle, _alarmService.GetAlarmsFromCsvFile(csvRows,
                    _deviceService.GetSensorNamesFromCsv(csvRows)));

                if (_airxFile != null)
                {
                    var fileExists = await _airxFileService.CheckIfFileAlreadyExistsAsync(_airxFile.Filename, _airxFile.SerNo);

                    if (!fileExists)
                    {
                        _device = _deviceService.CreateDeviceFromCsv(csvRows);

                        // Readings are tied to the file's serial number and date, and parsed
                        // against the device's sensors and the file's alarms.
                        var fileReadings =
                            _readingService.ProcessCsvReadings(csvRows, _airxFile.SerNo, _airxFile.Date,
                                _device.Settings.Sensors, _airxFile.Alarms).ToList();

                        if (fileReadings?.Count > 0)
                        {
                            await _alarmService.ProcessCsvAlarmsAsync(fileReadings, _device, _airxFile.Alarms);

                            // The first and last readings give the file's start and end times; for
                            // readings at 10:00, 10:05 and 10:10 these are 10:00 and 10:10.
                            _airxFile.StartTime = fileReadings[0].Ts;
                            _airxFile.EndTime = fileReadings[^1].Ts;
                            
                            // The history entry stores the highest particulate value found across
                            // all readings of the file.
                            await _readingHistoryService.SaveAsync(new ReadingHistory(_airxFile.SerNo, _device.Name, _airxFile.Date,
                                GetMaxReading(fileReadings)));
                            
                            await _airxFileService.SaveFileAsync(_airxFile);

                            await _readingService.SaveMultipleAsync(_device.SerNo, fileReadings!);

                            // The device's latest reading and tooltip move only when this file's
                            // last reading is later than the device's current latest reading.
                            if (_device.LatestReading.Ts < fileReadings.Last().Ts)
                            {
                                _device.LatestReading = fileReadings.Last();
                                _device.Tooltip = _readingService.GenerateTooltipFromReading(_device.Name, fileReadings.Last(),
                                    _device.Settings.Units);
                            }

                            // A new serial number saves the whole device; a known one only has its
                            // latest reading and sensor list updated.
                            if (!await _deviceService.CheckIfDeviceAlreadyExistsAsync(_device.SerNo))
                            {
                                await _deviceService.SaveAsync(_device);
                            }
                            else
                            {
                                await _deviceService.UpdateDeviceLatestReadingAsync(_device.SerNo, _device.LatestReading);
                                await _deviceService.UpdateSensorsFromCsvAsync(_device.SerNo, _device.Settings.Sensors);
                            }

                            return new ImportStatus(Core.Enums.Status.Success, fileTitle);
                        }
                        
                        return new ImportStatus(Core.Enums.Status.Error, fileTitle);
                    }
                    
                    return new ImportStatus(Core.Enums.Status.Duplicate, fileTitle);
                }
                
                return new ImportStatus(Core.Enums.Status.Error, fileTitle);
            }
            
            return new ImportStatus(Core.Enums.Status.Error, fileTitle);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(ProcessCsvFileAsync));
            throw;
        }
    }

    /// <summary>
    /// A null device or reading list is rejected by throwing. Like any other failure it is logged
    /// and rethrown, so true is the only value ever returned.
    /// </summary>
    public bool Export(IDevice device, List<string> sensors, List<IReading> readings)
    {
        try
        {
            if ((device == null) || (readings == null))
            {
                throw new NullReferenceException("");
            }

            // The time is written as HH-mm-ss because colons are not allowed in Windows file
            // names; each export gets a file named from the device and the local time.
            var csvFile = $"{MultiPlatform.DataFilePath}{device.Name} - {DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss")}.csv";

            // The header write replaces any content anyway, so together these steps make each
            // export start from an empty file.
            DeleteFile(csvFile);
            
            WriteCSVHeader(csvFile, GenerateCsvHeaderText(sensors));

            foreach (var item in readings)
            {
                // Each row is appended in its own call, which opens and closes the file every
                // time.
                WriteCSVData(csvFile, GenerateCsvText(item, sensors));
            }

            // The file is handed to the operating system shell, which opens it in whatever program
            // is associated with .csv files.
            OpenFile(csvFile);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(Export));
            throw;
        }
    }

    #endregion
    
    #region Private Methods

    /// <summary>
    /// Takes each reading's values whose keys contain "PM" (case-sensitive) but not "alarm", and
    /// keeps the largest, converted to float first. The maximum starts at 0, so readings with no
    /// such keys, or only negative values, give 0. Example: {PM2.5: 12, PM10: 30} and {PM2.5: 41}
    /// give 41.
    /// </summary>
    private static double GetMaxReading(List<Reading> readings)
    {
        double max = 0;

        foreach (var reading in readings)
        {
            var pmRdgs = reading.Rdgs.Where(q => q.Key.Contains("PM") && (q.Key.Contains("alarm") == false)).Select(q => q.Value).ToList();

            if (pmRdgs?.Count > 0)
            {
                var value = Convert.ToSingle(pmRdgs.Max());

                if (value > max)
                {
                    max = value;
                }
            }
        }


        return max;
    }
    
    private static string[] ReadFileIntoArray(string filepath)
    {
        var rows = Array.Empty<string>();

        using (var sr = new StreamReader(new FileStream(filepath, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite)))
        {
            while (sr.EndOfStream == false)
            {
                rows = sr.ReadToEnd().Split('\r');
            }
        }

        return rows;
    }

    private static string[] ReadStringIntoArray(string file)
    {
        return file.Split('\r');
    }

    private bool DeleteFile(string file)
    {
        try
        {
            if (File.Exists(file))
            {
                File.Delete(file);
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(DeleteFile));
            throw;
        }
    }

    /// <summary>
    /// Writes "Timestamp", then each sensor name after a semicolon; sensors [PM2.5, PM10] give
    /// "Timestamp;PM2.5;PM10" plus a newline. On failure, such as a null sensor list, it logs and
    /// returns an empty string.
    /// </summary>
    private string GenerateCsvHeaderText(List<string> sensors)
    {
        try
        {
            var csvText = new StringBuilder();

            csvText.Append("Timestamp");

            foreach (var item in sensors)
            {
                csvText.Append(';');
                csvText.Append(item);
            }

            csvText.Append(Environment.NewLine);

            return csvText.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(GenerateCsvHeaderText));

            return string.Empty;
        }
    }

    /// <summary>
    /// Writes the reading's timestamp in local time, then one semicolon-led cell per sensor in the
    /// header's order, so columns line up with the header. A null reading yields an empty string.
    /// </summary>
    private string GenerateCsvText(IReading reading, List<string> sensors)
    {
        try
        {
            var csvText = new StringBuilder();

            if (reading != null)
            {
                csvText.Append(reading.Ts.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));


                foreach (var item in sensors)
                {
                    csvText.Append(';');
                    // A sensor the reading lacks leaves its cell empty.
                    if (reading.Rdgs.TryGetValue(item, out var value)) csvText.Append(value);
                }

                csvText.Append(Environment.NewLine);
            }

            return csvText.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(GenerateCsvText));
            return string.Empty;
        }
    }

    private void WriteCSVData(string filename, string csvText)
    {
        try
        {
            File.AppendAllText(filename, csvText);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(WriteCSVData));
            throw;
        }
    }

    private void WriteCSVHeader(string filename, string headerText)
    {
        try
        {
            File.WriteAllText(filename, headerText);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(WriteCSVHeader));
            throw;
        }
    }

    private void OpenFile(string filename)
    {
        try
        {
            // Disposing the Process object right after Start releases only this handle; the
            // program that opened the file keeps running.
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo(filename)
                {
                    UseShellExecute = true
                }
            };

            process.Start();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(OpenFile));
            throw;
        }
    }
    
    #endregion
}
