/*
 * Manages stored device records and moves settings between those records and the physical device
 * over Modbus. Settings travel through fixed array positions. ConvertDeviceSettingsToUShortArray
 * and ConvertDeviceSettingsToBoolArray build the holding-register and coil arrays that
 * SaveDeviceSettingsAsync writes, and the two Convert…ToDeviceSettings methods map the arrays read
 * in GetDeviceSettingsAndReadingAsync back onto the settings object, so each pair must keep the
 * same index order. Sensor names are built as strings from PM sizes and averaging timespans, taken
 * either from imported CSV rows or from live settings. Every UpdateAsync call, and every
 * first-time SaveAsync, publishes the device on the message hub and also writes it to the
 * repository. Most methods log any exception under their own name and rethrow it unchanged.
 */
using System.Text;
using Breathe.Core.Repositories;
using Breathe.Core.Services;
using Breathe.Core.Models;
using Breathe.Core.Enums;
using Breathe.Core.Helpers;
using Breathe.Core.Interfaces;
using CliWrap.Buffered;
using Easy.MessageHub;
using MongoDB.Bson;
using System.IO.Ports;
using CliWrap;
using Microsoft.Extensions.Logging;
using MongoDB.Driver;

namespace Breathe.Infrastructure.Services;

public class DeviceService : IDeviceService
{
    private readonly IGenericRepository _genericRepository;
    private readonly IModbusService _modbusService;
    private readonly IAlarmService _alarmService;
    private readonly IReadingService _readingService;
    private readonly IMessageHub _messageHub;
    private readonly ILogger<DeviceService> _logger;

    /// <summary>
    /// Indexes of rows in an imported CSV file, where each row is read as a label, a comma and a
    /// value; ModelRow through NextServiceRow are the header rows CreateDeviceFromCsv reads.
    /// </summary>
    private const int FirmwareRow = 1;
    private const int ModelRow = 0;
    private const int SerialNumberRow = 2;
    /// <summary>
    /// These two are positions in the holding-register array read back from the device, not CSV
    /// rows.
    /// </summary>
    private const int AvgATimespan = 20;
    private const int AvgBTimespan = 21;
    /// <summary>
    /// CSV rows whose values are passed to ConvertMinsToString to form the averaged sensor names.
    /// </summary>
    private const int AverageTimeA = 16;
    private const int AverageTimeB = 17;
    /// <summary>
    /// PmcSizeRow is also used as the minimum register count in CreateSerialNumberFromModbusData.
    /// </summary>
    private const int PmcSizeRow = 10;
    private const int PmdSizeRow = 11;
    private const int LastServiceRow = 3;
    private const int NextServiceRow = 4;
    /// <summary>
    /// CSV rows 8 to 11 hold the four PM sizes, in the order A, B, C, D.
    /// </summary>
    private const int PmaSizeRow = 8;
    private const int PmbSizeRow = 9;


    public DeviceService(IGenericRepository genericRepository, IModbusService modbusService, IReadingService readingService, IAlarmService alarmService, IMessageHub messageHub, ILogger<DeviceService> logger)
    {
        _genericRepository = genericRepository;
        _modbusService = modbusService;
        _readingService = readingService;
        _alarmService = alarmService;
        _messageHub = messageHub;
        _logger = logger;
    }

    /// <summary>
    /// True when at least one stored device has this exact serial number; SaveAsync relies on it to
    /// refuse duplicates.
    /// </summary>
    public async Task<bool> CheckIfDeviceAlreadyExistsAsync(string serialNumber)
    {
        var returnValue = default(bool);

        try
        {
            returnValue = await _genericRepository.CountAsync<Device>(x => x.SerNo == serialNumber) > 0;
            
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "CheckIfDeviceAlreadyExistsAsync");
            throw;
        }

        return returnValue;
    }

    /// <summary>
    /// Returns true or throws. A false result is never returned, so callers must catch the
    /// exception and show its message to learn which setting failed. The checks run in order, and
    /// the first failing one decides the message.
    /// </summary>
    public bool CheckDeviceSettingsAreValid(IDeviceSettings deviceSettings)
    {
        var isValid = default(bool);

        try
        {
            if (deviceSettings.PmA is < 1 or > 10)
            {
                throw new Exception(
                    "Invalid PmA Setting. The entered PmA setting is incorrect, please enter a value between 1 and 10.");
            }

            if (deviceSettings.PmB is < 1 or > 10)
            {
                throw new Exception(
                    "Invalid PmB Setting. The entered PmB setting is incorrect, please enter a value between 1 and 10.");
            }

            if (deviceSettings.PmC is < 1 or > 10)
            {
                throw new Exception(
                    "Invalid PmC Setting. The entered PmC setting is incorrect, please enter a value between 1 and 10.");
            }

            if (deviceSettings.PmD is < 1 or > 10)
            {
                throw new Exception(
                    "Invalid PmD Setting. The entered PmD setting is incorrect, please enter a value between 1 and 10.");
            }

            if (deviceSettings.AverageATimespan is < 1 or > 1440)
            {
                throw new Exception(
                    "Invalid Average A Timespan Setting. The entered Average A Timespan setting is incorrect, please enter a value between 1 and 1440.");
            }

            if (deviceSettings.AverageBTimespan is < 1 or > 1440)
            {
                throw new Exception(
                    "Invalid Average B Timespan Setting. The entered Average B Timespan setting is incorrect, please enter a value between 1 and 1440.");
            }

            if (deviceSettings.AlarmAThreshold is < 1 or > 9999)
            {
                throw new Exception(
                    "Invalid Alarm A Threshold Setting. The entered Alarm A Threshold setting is incorrect, please enter a value between 1 and 9999.");
            }

            if (deviceSettings.AlarmBThreshold is < 1 or > 9999)
            {
                throw new Exception(
                    "Invalid Alarm B Threshold Setting. The entered Alarm B Threshold setting is incorrect, please enter a value between 1 and 9999.");
            }

            if (deviceSettings.FourToTwentyAScaling is < 1 or > 9999)
            {
                throw new Exception(
                    "Invalid Four to Twenty A Scaling Setting. The entered Four to Twenty A Scaling setting is incorrect, please enter a value between 1 and 9999.");
            }

            if (deviceSettings.FourToTwentyBScaling is < 1 or > 9999)
            {
                throw new Exception(
                    "Invalid Four to Twenty B Scaling Setting. The entered Four to Twenty B Scaling setting is incorrect, please enter a value between 1 and 9999.");
            }

            // The 0 to 255 range keeps the slave ID within one byte.
            if (deviceSettings.SlaveId is < 0 or > byte.MaxValue)
            {
                throw new Exception(
                    $"Invalid Modbus Slave ID Setting. The entered Modbus Slave ID setting is incorrect, please enter a value between 0 and {byte.MaxValue}.");
            }

            // The 0 to 65 limit keeps the value within 65000 once it is scaled by 1000 for its
            // register, under the 65535 a ushort holds.
            if (deviceSettings.ParticleDensity is < 0 or > 65)
            {
                throw new Exception(
                    "Invalid Particle Density Setting. The entered Particle Density setting is incorrect, please enter a value between 0 and 65.");
            }

            // The PM sizes are compared as doubles. For example, 1, 2.5, 2.5 and 10 give three
            // distinct values out of four, so this check throws.
            if (!AllDifferent(new List<double>
                    { deviceSettings.PmA, deviceSettings.PmB, deviceSettings.PmC, deviceSettings.PmD }))
            {
                throw new Exception(
                    "Invalid Pm Size Values. Please make sure all of the PM Sizes are different.");
            }

            isValid = true;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "CheckDeviceSettingsAreValid");
            throw;
        }

        return isValid;
    }

    private bool AllDifferent<T>(List<T> values)
    {
        var returnValue = default(bool);

        try
        {
            // Distinct uses default equality, so a list with any repeated value gives a smaller
            // count and a false result. An empty list gives true.
            returnValue = values.Distinct().Count() == values.Count;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "AllDifferent");
            throw;
        }

        return returnValue;
    }

    public async Task<long> CountAllAsync()
    {
        var returnValue = default(long);

        try
        {
            returnValue = await _genericRepository.CountAllAsync<Device>();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "CountAllAsync");
            throw;
        }

        return returnValue;
    }

    public Device CreateDeviceFromCsv(string[] csvData)
    {
        var returnValue = default(Device);

        try
        {
            // Each header row is split on commas, and the value is taken from the second field. A
            // row without a comma throws IndexOutOfRangeException.
            var modelParts = csvData[ModelRow].Split(',');
            var firmwareParts = csvData[FirmwareRow].Split(',');
            var serialNumberParts = csvData[SerialNumberRow].Split(',');
            var lastServiceParts = csvData[LastServiceRow].Split(',');
            var nextServiceParts = csvData[NextServiceRow].Split(',');
            
            // Only the serial number is trimmed. The model text is matched to the Models enum
            // ignoring case, and an unknown name throws ArgumentException.
            returnValue = new Device(serialNumberParts[1].Trim(),
                (Models)Enum.Parse(typeof(Models), modelParts[1], true), firmwareParts[1],
                lastServiceParts[1], nextServiceParts[1],
                GetSensorNamesFromCsv(csvData));
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "CreateDeviceFromCsv");
            throw;
        }

        return returnValue;
    }

    public string CreateSerialNumberFromModbusData(ushort[] data)
    {
        var returnValue = default(string);

        try
        {
            // The loop below reads registers 4 to 8, so any array of at least ten values covers
            // them.
            if (data == null || data.Length < PmcSizeRow)
            {
                throw new Exception("Not enough data to generate the serial number.");
            }

            var serialNumberBuilder = new StringBuilder();

            // Five registers give at most ten characters. Each register carries two ASCII
            // characters, high byte first.
            for (var i = 4; i < 9; i++)
            {
                var nextDataBytes = BitConverter.GetBytes(data[i]);
                // BitConverter returns bytes in machine order, so on a little-endian machine index
                // 1 is the high byte. For example, register 0x4142 gives bytes [0x42, 0x41], and
                // the text built is "AB".
                for (var x = 1; x >= 0; x--)
                {
                    // Zero bytes are skipped, so padding in the register block does not end up in
                    // the serial number.
                    if (nextDataBytes[x] != 0)
                    {
                        serialNumberBuilder.Append(Encoding.ASCII.GetString(nextDataBytes, x, 1));
                    }
                }
            }

            Console.WriteLine(serialNumberBuilder);

            returnValue = serialNumberBuilder.ToString();

            
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "CreateSerialNumberFromModbusData");
            throw;
        }

        return returnValue;
    }

    public async Task<bool> DeleteAsync(ObjectId id)
    {
        var returnValue = default(bool);

        try
        {
            // True when at least one record with this Id was removed.
            returnValue = await _genericRepository.DeleteAsync<Device>(x => x.Id == id) > 0;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "DeleteAsync");
            throw;
        }

        return returnValue;
    }

    public async Task<IEnumerable<IDevice>> GetAllAsync()
    {
        var returnValue = default(IEnumerable<IDevice>);

        try
        {
            returnValue = await _genericRepository.GetAllAsync<Device>();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "GetAllAsync");
            throw;
        }

        return returnValue;
    }

    public List<string> GetAllPmSensors()
    {
        // The positions in this list are the values stored in the alarm and 4-20 mA registers.
        // ConvertModbusToSensor and ConvertSensorToModbus translate by index, so reordering or
        // inserting entries changes how existing device settings are read and written.
        return new List<string>
        {
            "PM Channel 1", "PM Channel 2", "PM Channel 3", "PM Channel 4", "TSP", 
            "PM Channel 1 Avg 1", "PM Channel 2 Avg 1", "PM Channel 3 Avg 1", "PM Channel 4 Avg 1", "TSP Avg 1",
            "PM Channel 1 Avg 2", "PM Channel 2 Avg 2", "PM Channel 3 Avg 2", "PM Channel 4 Avg 2", "TSP Avg 2",
        };
    }

    public async Task<IDevice> GetBySerialNumberAsync(string serialNumber)
    {
        var returnValue = default(IDevice);

        try
        {
            // Callers in this class treat a null result as "no device with that serial number".
            returnValue = await _genericRepository.GetSingleItemAsync<Device>(x => x.SerNo == serialNumber);
            
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "GetBySerialNumberAsync");
            throw;
        }

        return returnValue;
    }

    public List<string> GetComPorts()
    {
        return SerialPort.GetPortNames().ToList();
    }

    public List<int> GetModbusBaudRates()
    {
        // The device stores the baud rate as a position in this list, for example 9600 as 1 and
        // 115200 as 6, so the order must not change.
        return new List<int>
            { 4800, 9600, 14400, 19200, 38400, 57600, 115200 };
    }

    public async Task<IEnumerable<IDevice>> GetMostRecentAsync(int days)
    {
        var returnValue = default(IEnumerable<IDevice>);
        
        try
        {
            // Returns devices added within the last given number of days. For example, 7 selects
            // records whose Added time is at or after the current UTC time minus seven days.
            returnValue = await _genericRepository.GetMultipleItemsAsync<Device>(x => x.Added >= DateTime.UtcNow.AddDays(-days));
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "GetMostRecentAsync");
            throw;
        }

        return returnValue;
    }

    public List<string> GetPmSensors()
    {
        return new List<string>
        {
            "PM Channel 1", "PM Channel 2", "PM Channel 3", "PM Channel 4"
        };
    }

    public List<Parity> GetParities()
    {
        // Mark and Space are removed, which leaves None, Odd and Even as the choices offered.
        var parities = Enum.GetValues(typeof(Parity)).Cast<Parity>().ToList();
        parities.Remove(Parity.Mark);
        parities.Remove(Parity.Space);
        return parities;
    }
    
    public List<string> GetSensorNamesFromCsv(string[] data)
    {
        var returnValue = default(List<string>);

        try
        {
            // Each PM size row is read as text and used as is apart from the dot-to-colon
            // replacement, so "2.5" becomes "PM 2:5".
            var pmA = data[PmaSizeRow].Split(',');
            var pmB = data[PmbSizeRow].Split(',');
            var pmC = data[PmcSizeRow].Split(',');
            var pmD = data[PmdSizeRow].Split(',');

            var averageTimeA = data[AverageTimeA].Split(',');
            var averageTimeB = data[AverageTimeB].Split(',');

            // Lists the base sensors, then each PM size plain and with its two averaging periods,
            // then TSP in the same three forms. Names built here must be spelled the same as those
            // built in UpdateSensors, or the stored list gains near-duplicates.
            returnValue = new List<string>
            {
                "Sample Flow Rate",
                "Sample Period",
                "Humidity",
                "Temp",
                $"PM {pmA[1]}".Replace(".", ":"),
                $"PM {pmA[1]}".Replace(".", ":") + " " + Utilities.ConvertMinsToString(averageTimeA[1]),
                $"PM {pmA[1]}".Replace(".", ":") + " " + Utilities.ConvertMinsToString(averageTimeB[1]),
                $"PM {pmB[1]}".Replace(".", ":"),
                $"PM {pmB[1]}".Replace(".", ":") + " " + Utilities.ConvertMinsToString(averageTimeA[1]),
                $"PM {pmB[1]}".Replace(".", ":") + " " + Utilities.ConvertMinsToString(averageTimeB[1]),
                $"PM {pmC[1]}".Replace(".", ":"),
                $"PM {pmC[1]}".Replace(".", ":") + " " + Utilities.ConvertMinsToString(averageTimeA[1]),
                $"PM {pmC[1]}".Replace(".", ":") + " " + Utilities.ConvertMinsToString(averageTimeB[1]),
                $"PM {pmD[1]}".Replace(".", ":"),
                $"PM {pmD[1]}".Replace(".", ":") + " " + Utilities.ConvertMinsToString(averageTimeA[1]),
                $"PM {pmD[1]}".Replace(".", ":") + " " + Utilities.ConvertMinsToString(averageTimeB[1]),
                $"TSP",
                $"TSP " + Utilities.ConvertMinsToString(averageTimeA[1]),
                $"TSP " + Utilities.ConvertMinsToString(averageTimeB[1]),
                $"Laser Current",
                $"Status"
            };
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "GetSensorNamesFromCsv");
            throw;
        }

        return returnValue;
    }

    /// <summary>
    /// Puts the expected sensor names first, in the register order the live readings and alarms
    /// are read in; older names not among them stay after those. Names must be built in the same
    /// form as GetSensorNamesFromCsv so that matching entries are not added twice.
    /// </summary>
    public bool UpdateSensors(IDevice device)
    {
        // With settings where PmA is 2.5, a stored list of "Custom" and "Temp" loses "Temp", and
        // the 23 names below are then placed ahead of "Custom". If the two timespans are equal,
        // the averaged names repeat and both copies are inserted.
        var returnValue = default(bool);
        
        try
        {
            if (device == null || device.Settings == null)
            {
                throw new Exception("The device and device settings cannot be null");
            }
            
            var itemsToCheck = new List<string>
            {
                "Sample Period", 
                "Sample Flow Rate",
                "Temp", 
                "Humidity", 
                $"PM {device.Settings.PmA}".Replace(".", ":"), 
                $"PM {device.Settings.PmB}".Replace(".", ":"),
                $"PM {device.Settings.PmC}".Replace(".", ":"), 
                $"PM {device.Settings.PmD}".Replace(".", ":"), 
                $"TSP",
                $"PM {device.Settings.PmA} {Utilities.ConvertMinsToString(Convert.ToString(device.Settings.AverageATimespan))}".Replace(".", ":"),
                $"PM {device.Settings.PmB} {Utilities.ConvertMinsToString(Convert.ToString(device.Settings.AverageATimespan))}".Replace(".", ":"),
                $"PM {device.Settings.PmC} {Utilities.ConvertMinsToString(Convert.ToString(device.Settings.AverageATimespan))}".Replace(".", ":"),
                $"PM {device.Settings.PmD} {Utilities.ConvertMinsToString(Convert.ToString(device.Settings.AverageATimespan))}".Replace(".", ":"),
                $"TSP {Utilities.ConvertMinsToString(Convert.ToString(device.Settings.AverageATimespan))}",
                $"PM {device.Settings.PmA} {Utilities.ConvertMinsToString(Convert.ToString(device.Settings.AverageBTimespan))}".Replace(".", ":"),
                $"PM {device.Settings.PmB} {Utilities.ConvertMinsToString(Convert.ToString(device.Settings.AverageBTimespan))}".Replace(".", ":"),
                $"PM {device.Settings.PmC} {Utilities.ConvertMinsToString(Convert.ToString(device.Settings.AverageBTimespan))}".Replace(".", ":"),
                $"PM {device.Settings.PmD} {Utilities.ConvertMinsToString(Convert.ToString(device.Settings.AverageBTimespan))}".Replace(".", ":"),
                $"TSP {Utilities.ConvertMinsToString(Convert.ToString(device.Settings.AverageBTimespan))}", 
                "Supply Voltage",
                "Laser Current", 
                "Fan Current",
                "Status"
            };
            
            // Matching names are removed first, so the insert that follows does not create second
            // copies of names already stored.
            device.Settings.Sensors.RemoveAll(itemsToCheck.Contains);
            device.Settings.Sensors.InsertRange(0, itemsToCheck);

            returnValue = true;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "UpdateSensors");
            throw;
        }

        return returnValue;
    }

    public async Task<Tuple<bool, string>> GetDeviceSettingsAndReadingAsync(IDevice device)
    {
        try
        {

            if (device == null)
            {
                throw new NullReferenceException("The device cannot be null.");
            }
            
            // Connect returns a success flag and a message. The message is passed back to the
            // caller when the connection fails.
            var connectionResult = _modbusService.Connect(device);

            if (connectionResult.Item1)
            {
                
                // All three blocks are read before the disconnect, so the link is not held open
                // while the data is converted and saved.
                var liveReading = _modbusService.GetLiveReading();
                var settings = _modbusService.GetSettingsFromHoldingRegisters();
                var coils = _modbusService.GetSettingsFromCoilRegisters();
                
                _modbusService.Disconnect();

                // The serial number is taken from the live-reading registers. A mismatch returns
                // false before anything on the stored device changes, so a reading from the wrong
                // unit is never saved under this record.
                var serialNumber = CreateSerialNumberFromModbusData(liveReading);
                
                Console.WriteLine(device.SerNo);
                if (serialNumber != device.SerNo)
                {
                    return new Tuple<bool, string>(false, $"The serial number on the device does not match with this device.");
                }
                
                // If either block came back null, the stored device is left unchanged, but the
                // success flag is still true and only the message reports the problem.
                if (settings != null && coils != null)
                {
                    // Registers and coils are converted before UpdateSensors runs, so the sensor
                    // names are built from the PM sizes and timespans just read.
                    ConvertUShortArrayToDeviceSettings(device.Settings, settings);
                    ConvertBoolArrayToDeviceSettings(device.Settings, coils);
                    UpdateSensors(device);

                    // Alarms are read from the same holding-register block and matched against the
                    // refreshed sensor list.
                    device.LiveAlarms = _alarmService.GetAlarmsFromModbus(settings, device.Settings.Sensors);
                    device.LatestReading = (Reading)_readingService.CreateLiveReading(liveReading, device);
                    device.Tooltip = _readingService.GenerateTooltipFromReading(device.Name, device.LatestReading, device.Settings.Units);
                    
                    // The history is kept newest first. Inserting at the front and then dropping
                    // index 10 keeps a full list at ten entries by discarding the oldest.
                    device.ReadingHistory.Insert(0, device.LatestReading);

                    if (device.ReadingHistory.Count > 10)
                    {
                        device.ReadingHistory.RemoveAt(10);
                    }

                    // UpdateAsync publishes the updated device as well as saving it.
                    await UpdateAsync(device);
                    
                    return new Tuple<bool, string>(true, string.Empty);
                }

                return new Tuple<bool, string>(true, $"Settings/readings were null values");
            }

            // The connection failed; the Modbus service's message is returned with a false flag.
            return new Tuple<bool, string>(false, connectionResult.Item2);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "GetDeviceSettingsAndReadingAsync");
            throw;
        }
    }

    public async Task<bool> SaveAsync(Device device)
    {
        var returnValue = default(bool);
        
        try
        {
            // A serial number that is already stored returns false without saving or publishing.
            if (!await CheckIfDeviceAlreadyExistsAsync(device.SerNo))
            {
                returnValue = await _genericRepository.SaveAsync(device);
                
                // The new device is published after the save call has finished.
                _messageHub.Publish(device);
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "SaveAsync");
            throw;
        }

        return returnValue;
    }

    public async Task<bool> SaveDeviceSettingsAsync(IDevice device)
    {
        var returnValue = default(bool);
        
        try
        {
            // A null device, or a failed connection, returns false. In the connection case nothing
            // is written and no disconnect is made.
            if (device != null)
            {
                var resultConnection = _modbusService.Connect(device);

                if (resultConnection.Item1)
                {
                    var resultSaveHoldingRegisters =
                        _modbusService.SaveDeviceSettingsToHoldingRegisters(ConvertDeviceSettingsToUShortArray(device));
                    // The && short-circuits, so the coils are written only after the holding
                    // registers have been saved successfully.
                    var resultSaveCoilRegisters = resultSaveHoldingRegisters &&
                        _modbusService.SaveDeviceSettingsToCoilRegisters(ConvertDeviceSettingsToBoolArray(device));

                    if (resultSaveHoldingRegisters && resultSaveCoilRegisters)
                    {
                        _modbusService.Disconnect();

                        // The device record's own SlaveId and BaudRate are set to the values just
                        // written, so the stored record matches the device.
                        device.SlaveId = device.Settings.SlaveId;
                        device.BaudRate = device.Settings.BaudRate;

                        await UpdateAsync(device);

                        returnValue = true;
                    }
                    else
                    {
                        _modbusService.Disconnect();
                    }
                }
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "SaveDeviceSettingsAsync");
            // The link is closed before the exception is rethrown, so a failed write does not
            // leave it open.
            _modbusService.Disconnect();
            throw;
        }

        return returnValue;
    }

    public async Task<bool> UpdateAsync(IDevice device)
    {
        var returnValue = default(bool);
        
        try
        {
            // Subscribers are notified before the write, so they see the change even if the
            // repository update then fails or returns false.
            _messageHub.Publish(device);
            
            // The cast requires the concrete Device type; any other IDevice implementation throws
            // InvalidCastException. The record is matched by Id.
            returnValue = await _genericRepository.UpdateAsync((Device)device, x => x.Id == device.Id);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "UpdateAsync");
            throw;
        }
        
        return returnValue;
    }

    public async Task<bool> UpdateSensorsFromCsvAsync(string serialNumber, List<string> sensors)
    {
        var returnValue = default(bool);
        
        try
        {
            var foundDevice = await _genericRepository.GetSingleItemAsync<Device>(x => x.SerNo == serialNumber);

            // No device with this serial number returns false and saves nothing.
            if (foundDevice != null)
            {
                // Only names missing from the stored list are appended, in the order given. A name
                // repeated in the input is added once, because the Contains check sees the earlier
                // addition.
                foreach (var nextSensor in sensors)
                {
                    if (!foundDevice.Settings.Sensors.Contains(nextSensor))
                    {
                        foundDevice.Settings.Sensors.Add(nextSensor);
                    }
                }

                returnValue = await UpdateAsync(foundDevice);
            }

        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "UpdateSensorsFromCsvAsync");
            throw;
        }
        
        return returnValue;
    }

    /// <summary>
    /// Builds the union of all devices' sensor names in first-seen order. A null or empty list
    /// gives an empty result.
    /// </summary>
    public List<string> GetSensorsForDevices(List<IDevice> devices)
    {
        var returnValue = new List<string>();
        if (devices?.Count > 0)
        {
            foreach (var nextDevice in devices)
            {
                foreach (var nextSensor in nextDevice.Settings.Sensors)
                {
                    if (!returnValue.Contains(nextSensor))
                    {
                        returnValue.Add(nextSensor);
                    }
                }
            }
        }

        return returnValue;
    }

    private bool ConvertUShortArrayToDeviceSettings(IDeviceSettings deviceSettings, ushort[] modbusData)
    {
        var returnValue = default(bool);

        try
        {
            // Registers 0 to 7 hold the device clock and are skipped here. PM sizes are stored in
            // hundredths and divided as decimals, so 250 becomes exactly 2.5.
            deviceSettings.PmA = Convert.ToDouble(Convert.ToDecimal(modbusData[8]) / 100);
            deviceSettings.PmB = Convert.ToDouble(Convert.ToDecimal(modbusData[9]) / 100);
            deviceSettings.PmC = Convert.ToDouble(Convert.ToDecimal(modbusData[10]) / 100);
            deviceSettings.PmD = Convert.ToDouble(Convert.ToDecimal(modbusData[11]) / 100);
            // Alarm and 4-20 sensor registers are positions in GetAllPmSensors. A value above 14
            // throws ArgumentOutOfRangeException.
            deviceSettings.AlarmA = ConvertModbusToSensor(modbusData[12]);
            deviceSettings.AlarmB = ConvertModbusToSensor(modbusData[13]);
            deviceSettings.AlarmAThreshold = modbusData[14];
            deviceSettings.AlarmBThreshold = modbusData[15];
            deviceSettings.FourToTwentyA = ConvertModbusToSensor(modbusData[16]);
            deviceSettings.FourToTwentyB = ConvertModbusToSensor(modbusData[17]);
            deviceSettings.FourToTwentyAScaling = modbusData[18];
            deviceSettings.FourToTwentyBScaling = modbusData[19];
            deviceSettings.AverageATimespan = modbusData[AvgATimespan];
            deviceSettings.AverageBTimespan = modbusData[AvgBTimespan];
            // Register 22 is a position in GetModbusBaudRates; a value of 7 or more makes
            // ElementAt throw.
            deviceSettings.BaudRate = GetModbusBaudRates().ElementAt(modbusData[22]);
            deviceSettings.SlaveId = modbusData[23];
            // Particle density is stored in thousandths, so 1650 becomes 1.65. The array must hold
            // at least 25 registers, or indexing throws.
            deviceSettings.ParticleDensity = Convert.ToDouble(Convert.ToDecimal(modbusData[24]) / 1000);
            
            returnValue = true;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "ConvertUShortArrayToDeviceSettings");
            throw;
        }

        return returnValue;
    }
    
    /// <summary>
    /// The 18 coil positions here must match the order in ConvertDeviceSettingsToBoolArray.
    /// </summary>
    private bool ConvertBoolArrayToDeviceSettings(IDeviceSettings deviceSettings, bool[] modbusData)
    {
        var returnValue = default(bool);

        try
        {
            deviceSettings.AlarmAStatus = modbusData[0];
            deviceSettings.AlarmBStatus = modbusData[1];
            deviceSettings.AlarmALatch = modbusData[2];
            deviceSettings.AlarmBLatch = modbusData[3];
            deviceSettings.AlarmAMute = modbusData[4];
            deviceSettings.AlarmBMute = modbusData[5];
            // Coil 6 selects the units and coil 16 the endianness; the helpers below decode both.
            deviceSettings.Units = ConvertBoolToPmUnits(modbusData[6]);
            deviceSettings.TspExtendedRange = modbusData[7];
            deviceSettings.MemoryModuleFitted = modbusData[8];
            deviceSettings.FourToTwentyAEnabled = modbusData[9];
            deviceSettings.FourToTwentyBEnabled = modbusData[10];
            deviceSettings.TopCapStatus = modbusData[11];
            deviceSettings.AlarmAEnabled = modbusData[12];
            deviceSettings.AlarmBEnabled = modbusData[13];
            deviceSettings.RelayAOverride = modbusData[14];
            deviceSettings.RelayBOverride = modbusData[15];
            deviceSettings.Endian = ConvertBoolToEndian(modbusData[16]);
            deviceSettings.ByteSwap = modbusData[17];

            returnValue = true;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "ConvertBoolArrayToDeviceSettings");
            throw;
        }

        return returnValue;
    }
    
    private ushort[] ConvertDeviceSettingsToUShortArray(IDevice device)
    {
        // The 25 values follow the layout read back from position 8 on. PM sizes are in hundredths
        // (2.5 becomes 250), sensor choices are positions in GetAllPmSensors, the baud rate is its
        // position in GetModbusBaudRates, and density is in thousandths rounded to the nearest
        // whole number (1.65 becomes 1650). A sensor or baud rate missing from its list gives -1,
        // which Convert.ToUInt16 rejects with an OverflowException.
        var returnValue = default(ushort[]);
        
        try
        {
            // The offset comes from the local time zone at the current moment, so a
            // daylight-saving shift in effect now is included.
            var utcOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
            
            // The first eight registers set the device clock from current UTC time. The year is
            // sent as an offset from 2000, so 2031 is written as 31, followed by the local UTC
            // offset as minutes and then hours, each a signed 16-bit value, so -5 is written as
            // 65531.
            returnValue = new List<ushort>
            {
                Convert.ToUInt16(DateTime.UtcNow.Second),
                Convert.ToUInt16(DateTime.UtcNow.Minute),
                Convert.ToUInt16(DateTime.UtcNow.Hour),
                Convert.ToUInt16(DateTime.UtcNow.Day),
                Convert.ToUInt16(DateTime.UtcNow.Month),
                Convert.ToUInt16(DateTime.UtcNow.Year - 2000),
                unchecked((ushort)Convert.ToInt16(utcOffset.Minutes)),
                unchecked((ushort)Convert.ToInt16(utcOffset.Hours)),
                Convert.ToUInt16(device.Settings.PmA * 100),
                Convert.ToUInt16(device.Settings.PmB * 100),
                Convert.ToUInt16(device.Settings.PmC * 100),
                Convert.ToUInt16(device.Settings.PmD * 100),
                ConvertSensorToModbus(device.Settings.AlarmA),
                ConvertSensorToModbus(device.Settings.AlarmB),
                device.Settings.AlarmAThreshold,
                device.Settings.AlarmBThreshold,
                ConvertSensorToModbus(device.Settings.FourToTwentyA),
                ConvertSensorToModbus(device.Settings.FourToTwentyB),
                device.Settings.FourToTwentyAScaling,
                device.Settings.FourToTwentyBScaling,
                device.Settings.AverageATimespan,
                device.Settings.AverageBTimespan,
                Convert.ToUInt16(GetModbusBaudRates().IndexOf(device.Settings.BaudRate)),
                Convert.ToUInt16(device.Settings.SlaveId),
                Convert.ToUInt16(device.Settings.ParticleDensity * 1000)
            }.ToArray();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "ConvertDeviceSettingsToUShortArray");
            throw;
        }

        return returnValue;
    }

    private bool[] ConvertDeviceSettingsToBoolArray(IDevice device)
    {
        // The order must match the coil positions read in ConvertBoolArrayToDeviceSettings.
        var returnValue = default(bool[]);

        try
        {
            // Convert.ToBoolean on the Units enum gives true for any nonzero underlying value.
            // Endian is sent as true only for Big, matching the decoding in ConvertBoolToEndian.
            returnValue = new List<bool>
            {
                device.Settings.AlarmAStatus,
                device.Settings.AlarmBStatus,
                device.Settings.AlarmALatch,
                device.Settings.AlarmBLatch,
                device.Settings.AlarmAMute,
                device.Settings.AlarmBMute,
                Convert.ToBoolean(device.Settings.Units),
                device.Settings.TspExtendedRange,
                device.Settings.MemoryModuleFitted,
                device.Settings.FourToTwentyAEnabled,
                device.Settings.FourToTwentyBEnabled,
                device.Settings.TopCapStatus,
                device.Settings.AlarmAEnabled,
                device.Settings.AlarmBEnabled,
                device.Settings.RelayAOverride,
                device.Settings.RelayBOverride,
                device.Settings.Endian == Endian.Big,
                device.Settings.ByteSwap
            }.ToArray();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "ConvertDeviceSettingsToBoolArray");
            throw;
        }

        return returnValue;
    }
    
    /// <summary>
    /// Coil false means ug and true means mg. This must agree with how Units converts back to
    /// a boolean when written.
    /// </summary>
    private static PmUnits ConvertBoolToPmUnits(bool data)
    {
        return data is false ? PmUnits.ug : PmUnits.mg;
    }
    
    private static Endian ConvertBoolToEndian(bool data)
    {
        // Coil false means little-endian and true means big-endian.
        return data == false ? Endian.Little : Endian.Big;
    }

    private string ConvertModbusToSensor(ushort data)
    {
        // Indexes straight into the 15-entry list, so the register value must lie in 0 to 14.
        return GetAllPmSensors()[data];
    }

    private ushort ConvertSensorToModbus(string sensor)
    {
        // A name not in the list gives IndexOf -1, which Convert.ToUInt16 rejects with an
        // OverflowException.
        return Convert.ToUInt16(GetAllPmSensors().IndexOf(sensor));
    }

    public async Task<bool> UpdateDeviceLatestReadingAsync(string serialNumber, IReading reading)
    {
        var returnValue = default(bool);
        
        try
        {            
            // No device with this serial number returns false without a write.
            var result = await _genericRepository.GetSingleItemAsync<Device>(x => x.SerNo == serialNumber);

            if (result != null)
            {
                // Only a strictly newer timestamp replaces the stored reading. An equal or older
                // one returns false, so late or repeated readings cannot overwrite newer data. The
                // stored device must already have a LatestReading.
                if (result.LatestReading.Ts < reading.Ts)
                {
                    result.LatestReading = (Reading)reading;
                    result.Tooltip = _readingService.GenerateTooltipFromReading(result.Name, (Reading)reading, result.Settings.Units);
                
                    returnValue = await UpdateAsync(result);
                }

            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "UpdateDeviceLatestReadingAsync");
            throw;
        }
        
        return returnValue;
    }
}
