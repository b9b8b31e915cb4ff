/*
 * Builds particle-count readings from two sources: comma-separated log rows and raw Modbus
 * register arrays. It also saves and loads readings through the reading repository and formats a
 * reading as an HTML tooltip. CSV rows flow from ProcessCsvReadings into CreateCsvReading, which
 * takes the time of day, 24 bin counts and 21 sensor values from fixed columns and pairs the
 * values with the supplied names. Live data goes through CreateLiveReading, which takes bins from
 * registers 9 to 32 and decodes registers 33 to 70 into 23 named values using the device's
 * byte-order settings. Each method logs any exception under its own name and rethrows it, so one
 * parse failure is logged again at every level it passes through.
 */
using Breathe.Core.Enums;
using Breathe.Core.Helpers;
using Breathe.Core.Interfaces;
using Breathe.Core.Models;
using Breathe.Core.Repositories;
using Breathe.Core.Services;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Text;

namespace Breathe.Infrastructure.Services;

public class ReadingService : IReadingService
{
    /// <summary>
    /// Column layout of one CSV row: columns 0 to 2 hold hour, minute and second, columns 3 to 26
    /// the 24 bin counts, and columns 27 to 47 the 21 sensor values.
    /// </summary>
    private const int BinStartColumn = 3;
    private const int DataRowStart = 24;
    /// <summary>
    /// Registers 33 through 70 inclusive hold the live sensor values, which decode into 23 entries
    /// because some registers are read in pairs.
    /// </summary>
    private const int ModbusReadingsEndRegister = 70;
    private const int ModbusReadingsStartRegister = 33;
    private const int NoOfBins = 24;
    private const int NoOfCSVSensors = 21;
    private const int NoOfModbusSensors = 23;
    private const int SensorReadingsStartColumn = 27;
    private readonly ILogger<ReadingService> _logger;
    private readonly IReadingRepository _readingRepository;

    public ReadingService(IReadingRepository readingRepository, ILogger<ReadingService> logger)
    {
        _readingRepository = readingRepository;
        _logger = logger;
    }

    public IReading CreateCsvReading(string[] csvData, string serialNumber, DateTime fileDate, List<string> sensorNames, Dictionary<string, double> alarms)
    {
        try
        {
            return new Reading(GetReadingTimestamp(fileDate, csvData), GetBinData(csvData), GetSensorReadingsFromCsvData(csvData, sensorNames), alarms);
        }
        catch (Exception err)
        {
            _logger.LogError(err, nameof(CreateCsvReading));
            throw;
        }
    }

    public IReading CreateLiveReading(ushort[] data, IDevice device)
    {
        try
        {
            // Bins are the 24 registers at indices 9 through 32, just below the sensor block; the
            // array must reach index 70, or sensor decoding throws.
            return new Reading(DateTime.UtcNow, data.Skip(9).Take(NoOfBins).ToList(), GetSensorReadingsFromUShortArray(data, device), device.LiveAlarms);
        }
        catch (Exception err)
        {
            _logger.LogError(err, nameof(CreateLiveReading));
            throw;
        }
    }

    public async Task<IEnumerable<IReading>> GetReadingsForDeviceBetweenDatesAsync(string serialNumber, DateTime startDate, DateTime endDate)
    {
        try
        {
            return await _readingRepository.GetReadingsForDeviceBetweenDatesAsync(serialNumber, startDate, endDate);
        }
        catch (Exception err)
        {
            _logger.LogError(err, nameof(GetReadingsForDeviceBetweenDatesAsync));
            throw;
        }
    }

    public IEnumerable<Reading> ProcessCsvReadings(string[] data, string serialNumber, DateTime fileDate, List<string> sensorNames, Dictionary<string, double> alarms)
    {
        try
        {
            // Each row is split on plain commas with no quoting, and the file date is marked UTC;
            // with 25 or fewer lines the loop never runs and an empty list is returned.
            var rdgs = new List<Reading>();

            // The rows before the data start are headers and the last line is always blank
            for (int i = DataRowStart; i < data.Length - 1; i++)
                rdgs.Add((Reading)CreateCsvReading(data[i].Split(','), serialNumber, DateTime.SpecifyKind(fileDate, DateTimeKind.Utc), sensorNames, alarms));

            return rdgs;
        }
        catch (Exception err)
        {
            _logger.LogError(err, nameof(ProcessCsvReadings));
            throw;
        }
    }

    public async Task<bool> SaveAsync(string serialNumber, IReading item)
    {
        try
        {
            // The cast requires item to be a concrete Reading; any other IReading implementation
            // throws InvalidCastException, which is logged and rethrown.
            return await _readingRepository.SaveReadingAsync(serialNumber, (Reading)item);
        }
        catch (Exception err)
        {
            _logger.LogError(err, nameof(SaveAsync));
            throw;
        }
    }

    public async Task<bool> SaveMultipleAsync(string serialNumber, List<Reading> items)
    {
        try
        {
            return await _readingRepository.SaveMultipleReadingsAsync(serialNumber, items);
        }
        catch (Exception err)
        {
            _logger.LogError(err, nameof(SaveMultipleAsync));
            throw;
        }
    }

    private double ConvertUShortArrayToDouble(ushort[] data, int startIndex, IDevice device)
    {
        try
        {
            byte[] one, two, three;

            // Endian only decides which register supplies the first two bytes: Little puts
            // data[startIndex] first, otherwise data[startIndex + 1] comes first. ByteSwap false
            // reverses each register's BitConverter byte order, and true keeps it. For registers
            // 0x1234 and 0x5678 on a little-endian host, Little without swap gives [0x34,0x12] and
            // [0x78,0x56], so three is [0x12,0x34,0x56,0x78], which ToSingle reads in host order.
            if (device.Settings.Endian == Endian.Little)
            {
                one = BitConverter.GetBytes(data[startIndex]);
                two = BitConverter.GetBytes(data[startIndex + 1]);

                three = !device.Settings.ByteSwap ? [one[1], one[0], two[1], two[0]] : [one[0], one[1], two[0], two[1]];
            }
            else
            {
                one = BitConverter.GetBytes(data[startIndex + 1]);
                two = BitConverter.GetBytes(data[startIndex]);

                three = !device.Settings.ByteSwap ? [one[1], one[0], two[1], two[0]] : [one[0], one[1], two[0], two[1]];
            }

            // The float is widened and rounded to one decimal, so 12.345f becomes 12.3.
            return Math.Round(BitConverter.ToSingle(three), 1);
        }
        catch (Exception err)
        {
            _logger.LogError(err, nameof(ConvertUShortArrayToDouble));
            throw;
        }
    }

    private List<ushort> GetBinData(string[] readingsData)
    {
        try
        {
            List<ushort> bins = [];

            // Columns 3 to 26 give exactly NoOfBins values; a cell that is not a whole number from
            // 0 to 65535 makes Convert throw.
            for (int i = BinStartColumn; i < SensorReadingsStartColumn; i++)
                bins.Add(Convert.ToUInt16(readingsData[i]));

            return bins;
        }
        catch (Exception err)
        {
            _logger.LogError(err, nameof(GetBinData));
            throw;
        }
    }

    private Dictionary<string, double> GetSensorReadingsFromCsvData(string[] readingsData, List<string> sensorNames)
    {
        try
        {
            var readings = new Dictionary<string, double>();
            int count = 0;
            // Names pair with columns by position, so sensorNames[0] labels column 27; the list
            // needs at least 21 entries, and a repeated name makes Add throw. Values parse with
            // en-US culture, so a dot is the decimal separator whatever the server culture, and
            // are then widened from float to double.
            for (int i = SensorReadingsStartColumn; i < (SensorReadingsStartColumn + NoOfCSVSensors); i++)
            {
                readings.Add(sensorNames[count], Convert.ToSingle(readingsData[i], new CultureInfo("en-US")));
                count++;
            }

            return readings;
        }
        catch (Exception err)
        {
            _logger.LogError(err, nameof(GetSensorReadingsFromCsvData));
            throw;
        }
    }

    private Dictionary<string, double> GetSensorReadingsFromUShortArray(ushort[] readingsData, IDevice device)
    {
        try
        {
            var readings = new Dictionary<string, double>();
            // count indexes device.Settings.Sensors and advances once per entry, while i advances
            // twice for each float pair. Registers 33, 34, 36 and 67 to 70 are raw unsigned
            // values, 35 is RH, and 37 to 66 form 15 float pairs (37+38 through 65+66), so 23
            // names are consumed.
            int count = 0;

            for (int i = ModbusReadingsStartRegister; i <= ModbusReadingsEndRegister; i++)
            {
                if (i >= (ModbusReadingsStartRegister + 4) && i <= (ModbusReadingsEndRegister - 4)) // The registers from the start of the PM values
                {
                    readings.Add(device.Settings.Sensors[count], ConvertUShortArrayToDouble(readingsData, i, device));
                    i++; // We are taking two ushorts to build one double
                }
                else if (i == (ModbusReadingsStartRegister + 2))  //RH is an integer with two decimal places.
                {
                    // A raw value of 4523 becomes 45.23; values above 32767, which would be
                    // negative as a signed 16-bit number, are stored as 0.
                    if (readingsData[i] <= short.MaxValue)
                        readings.Add(device.Settings.Sensors[count], Convert.ToDouble(Convert.ToInt16(readingsData[i])) / 100);
                    else
                        readings.Add(device.Settings.Sensors[count], 0);
                }
                else
                    readings.Add(device.Settings.Sensors[count], Convert.ToDouble(readingsData[i]));

                count++;
            }

            return readings;
        }
        catch (Exception err)
        {
            _logger.LogError(err, nameof(GetSensorReadingsFromUShortArray));
            // Errors with this HResult are replaced by a message about duplicate sensor names,
            // which make Dictionary.Add throw; any other error is rethrown as is.
            if (err.HResult == -2147024809)
                throw new Exception("Modbus Readings Error, there is a duplicate reading in the modbus readings, please setup the device so there are no duplicate sensors.");
            else
                throw;
        }
    }

    /// <summary>
    /// Produces HTML with the device name in bold. For a non-null reading it adds the timestamp
    /// converted to the server's local time, then one line per entry whose key contains "PM" or
    /// "TSP" (case-sensitive). Other keys are left out, and a null reading yields only the name.
    /// </summary>
    public string GenerateTooltipFromReading(string deviceName, Reading? reading, PmUnits units)
    {
        StringBuilder sb = new();

        sb.Append($"<b>{deviceName}</b>");

        if(reading is not null)
        {
            sb.Append($"<br>Time - {reading.Ts.ToLocalTime():yyyy-MM-dd HH:mm:ss}");
            foreach (var item in reading.Rdgs)
            {
                if(item.Key.Contains("PM") || item.Key.Contains("TSP"))
                {
                    if (units == PmUnits.ug)
                    {
                        // units is rendered through its enum name, so a value of 25 appears as
                        // "25ug/m3".
                        sb.Append($"<br>{item.Key} - {item.Value}{units}/m3");
                    }
                    else 
                    {
                        // Any unit other than ug gets the value divided by 1000, so 2500 becomes
                        // 2.5.
                        sb.Append($"<br>{item.Key} - {item.Value/Utilities.MgConversion}{units}/m3");
                    }
                }
            }
        }

        return sb.ToString();
    }

    private DateTime GetReadingTimestamp(DateTime fileDate, string[] csvData)
    {
        try
        {
            // The date comes from fileDate and the time of day from columns 0 to 2, so a row
            // starting 13,5,9 gives 13:05:09 on the file's day. An hour outside 0 to 23, or a
            // minute or second outside 0 to 59, throws ArgumentOutOfRangeException. The result is
            // always marked UTC, whatever fileDate's Kind.
            return new DateTime(
                fileDate.Year,
                fileDate.Month,
                fileDate.Day,
                Convert.ToInt32(csvData[0]),
                Convert.ToInt32(csvData[1]),
                Convert.ToInt32(csvData[2]),
                DateTimeKind.Utc);
        }
        catch (Exception err)
        {
            _logger.LogError(err, nameof(GetReadingTimestamp));
            throw;
        }
    }
}
