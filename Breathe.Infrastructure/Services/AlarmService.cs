/*
 * Keeps alarms in the store and derives them from sensor readings: each stretch of readings at or
 * above a sensor's threshold becomes one Alarm with a start and end time. Thresholds come from
 * either CSV settings lines or Modbus registers, each giving two pairs (alarm A and alarm B) that
 * map a sensor name to a threshold. ProcessCsvAlarmsAsync turns a batch of past readings into
 * saved alarms. ProcessLiveDataAsync checks one latest reading and keeps the caller's lists of
 * open and historical alarms in step with the store. Storage goes through the generic repository,
 * and most methods log a failure and rethrow it.
 */
using Breathe.Core.Interfaces;
using Breathe.Core.Models;
using Breathe.Core.Repositories;
using Breathe.Core.Services;
using Easy.MessageHub;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Breathe.Infrastructure.Services
{
  public class AlarmService : IAlarmService
  {
    private const int AlarmARow = 13;
    private const int AlarmAThresholdRow = 12;
    private const int AlarmBRow = 15;
    private const int AlarmBThresholdRow = 14;
    private const int ExpectedSensorCount = 21;
    /// <summary>
    /// Register indexes: 12 and 13 hold the sensor index for alarms A and B, and 14 and 15 hold
    /// their thresholds.
    /// </summary>
    private const int ModbusAlarmA = 12;
    private const int ModbusAlarmAThreshold = 14;
    private const int ModbusAlarmB = 13;
    private const int ModbusAlarmBThreshold = 15;
    /// <summary>
    /// Subtracted from a CSV column number to index sensorNames, so column 30 selects
    /// sensorNames[3].
    /// </summary>
    private const int SensorReadingsStartColumn = 27;
    private const int ExpectedCsvDataCount = 24;
    private const int ExpectedModbusSettingsCount = 25;

    private readonly IGenericRepository _genericRepository;
    private readonly IEmailService _emailService;
    private readonly ILogger<AlarmService> _logger;

    private readonly IMessageHub _messageHub;

    public AlarmService(IGenericRepository genericRepository, IEmailService emailService, ILogger<AlarmService> logger, IMessageHub messageHub)
    {
      _genericRepository = genericRepository;
      _emailService = emailService;
      _logger = logger;
      _messageHub = messageHub;

      // Every IDevice published on the hub rewrites the Name on all stored alarms for that
      // device's serial number. The task is not awaited: UpdateAlarmsDeviceNameAsync logs its own
      // failure, and an exception left in an async void handler would end the process.
      _messageHub.Subscribe<IDevice>(o => _ = UpdateAlarmsDeviceNameAsync(o));
    }

    public async Task<long> CountAllAsync()
    {
      try
      {
        return await _genericRepository.CountAllAsync<Alarm>();
      }
      catch (Exception ex)
      {
        _logger.LogError("AlarmService.Count", ex);
        throw;
      }
    }

    /// <summary>
    /// Only alarms that lie wholly inside the window match: for a window from day 1 to day 10, an
    /// alarm from day 9 to day 11 is left out because its EndTime is after endDate.
    /// </summary>
    public async Task<IEnumerable<IAlarm>> GetAlarmsForDeviceBetweenDatesAsync(string serialNumber, DateTime startDate, DateTime endDate)
    {
      try
      {
        // A null or empty serial number throws ArgumentNullException, which the catch below logs
        // and rethrows.
        if (string.IsNullOrEmpty(serialNumber))
        {
          throw new ArgumentNullException(nameof(serialNumber));
        }

        return await _genericRepository.GetMultipleItemsAsync<Alarm>(x =>
          x.SerNo == serialNumber &&
          x.StartTime >= startDate &&
          x.EndTime <= endDate);
      }
      catch (Exception ex)
      {
        _logger.LogError("AlarmService.GetAlarmsForDeviceBetweenDatesAsync", ex);
        throw;
      }
    }

    public async Task<IEnumerable<IAlarm>> GetAlarmsForSensorBetweenDatesAsync(string serialNumber, string sensor, DateTime startDate, DateTime endDate)
    {
      try
      {
        if (string.IsNullOrEmpty(serialNumber))
        {
          throw new ArgumentNullException(nameof(serialNumber));
        }

        if (string.IsNullOrEmpty(sensor))
        {
          throw new ArgumentNullException(nameof(sensor));
        }

        return await _genericRepository.GetMultipleItemsAsync<Alarm>(x =>
          x.SerNo == serialNumber &&
          x.Sensor == sensor &&
          x.StartTime >= startDate &&
          x.EndTime <= endDate);
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, nameof(GetAlarmsForSensorBetweenDatesAsync));
        throw;
      }
    }


    public Dictionary<string, double> GetAlarmsFromCsvFile(string[] csvFile, List<string> sensorNames)
    {
      try
      {
        if (csvFile is not null && csvFile.Length < ExpectedCsvDataCount)
        {
          throw new Exception("There was not enough data provided for the sensor names");
        }

        if (sensorNames?.Count < ExpectedSensorCount)
        {
          throw new Exception("There was not enough data provided for the modbusData");
        }

        var alarmAData = csvFile[AlarmARow].Split(',');
        var alarmAThresholdData = csvFile[AlarmAThresholdRow].Split(',');
        var alarmBData = csvFile[AlarmBRow].Split(',');
        var alarmBThresholdData = csvFile[AlarmBThresholdRow].Split(',');

        // Collection-initializer entries go through Dictionary.Add, so if both alarms resolve to
        // the same sensor name the second entry throws. A column below 27 or past the end of the
        // list throws ArgumentOutOfRangeException. For example, lines holding "x,29" and "x,75"
        // map sensorNames[2] to 75.
        return new Dictionary<string, double>
        {
          { sensorNames[Convert.ToInt32(alarmAData[1]) - SensorReadingsStartColumn], Convert.ToSingle(alarmAThresholdData[1]) },
          { sensorNames[Convert.ToInt32(alarmBData[1]) - SensorReadingsStartColumn], Convert.ToSingle(alarmBThresholdData[1]) }
        };
      }
      catch (Exception ex)
      {
        // An exception with this HResult is reported as both alarms on one sensor and replaced by
        // a configuration exception; any other exception is logged and rethrown as is.
        if (ex.HResult == -2147024809)
        {
          _logger.LogError("Both alarms have been set to the same sensor.");
          throw new Exception("Invalid device configuration, the alarms have been set to the same sensor.");
        }
        _logger.LogError(ex, nameof(GetAlarmsFromCsvFile));
        throw;
      }
    }

    /// <summary>
    /// Modbus counterpart of the CSV reader: the sensor registers are offset by 4 into sensorNames,
    /// so a register value of 2 selects sensorNames[6]. Thresholds are whole numbers. Two alarms on
    /// one sensor make the initializer throw here too, with no special message.
    /// </summary>
    public Dictionary<string, double> GetAlarmsFromModbus(ushort[] modbusData, List<string> sensorNames)
    {
      try
      {
        if (modbusData is not null && modbusData.Length < ExpectedModbusSettingsCount)
        {
          throw new Exception("There was not enough data provided for the modbusData");
        }

        if (sensorNames?.Count < ExpectedSensorCount)
        {
          throw new Exception("There was not enough data provided for the sensor names");
        }

        return new Dictionary<string, double>
        {
          { sensorNames[Convert.ToInt32(modbusData[ModbusAlarmA]) + 4], Convert.ToSingle(modbusData[ModbusAlarmAThreshold]) },
          { sensorNames[Convert.ToInt32(modbusData[ModbusAlarmB]) + 4], Convert.ToSingle(modbusData[ModbusAlarmBThreshold]) }
        };
      }
      catch (Exception ex)
      {
        _logger.LogError("AlarmService.GetAlarmsFromModbus", ex);
        throw;
      }
    }


    public async Task<IEnumerable<IAlarm>> GetAllAsync()
    {
      try
      {
        return await _genericRepository.GetAllAsync<Alarm>();
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, nameof(GetAllAsync));
        throw;
      }
    }

    public async Task<IEnumerable<IAlarm>> GetAllForDeviceAsync(string serialNumber)
    {
      try
      {
        return await _genericRepository.GetMultipleItemsAsync<Alarm>(x => x.SerNo == serialNumber);
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, nameof(GetAllForDeviceAsync));
        throw;
      }
    }

    public async Task<IAlarm> GetByIdAsync(ObjectId id)
    {
      try
      {
        return await _genericRepository.GetSingleItemAsync<Alarm>(x => x.Id == id);
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, nameof(GetByIdAsync));
        throw;
      }
    }

    /// <summary>
    /// Filters on StartTime only, so an alarm that started before the cut-off but is still open is
    /// not returned.
    /// </summary>
    public async Task<IEnumerable<IAlarm>> GetMostRecentAsync(int days)
    {
      try
      {
        return await _genericRepository.GetMultipleItemsAsync<Alarm>(x => x.StartTime >= DateTime.Now.AddDays(-days));
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, nameof(GetMostRecentAsync));
        throw;
      }
    }

    /// <summary>
    /// For each threshold entry, walks the readings in list order. An alarm opens at the first
    /// reading at or above the threshold and closes at the first later reading below it. The
    /// isActive flag keeps a single alarm open per sensor. Example with threshold 50 and values 40,
    /// 55, 60, 45 at t1 to t4: one alarm from t2 to t4, created with the value 55. The method
    /// returns how many alarms were saved.
    /// </summary>
    public async Task<int> ProcessCsvAlarmsAsync(List<Reading> readings, IDevice device, Dictionary<string, double> alarms)
    {
      var alarmsToSave = new List<Alarm>();

      foreach (var check in alarms)
      {
        var alarm = new Alarm();
        bool isActive = false;
        // Timestamp of the last reading in the batch, whether or not it has this sensor. It ends
        // an alarm that is still open when the batch runs out.
        DateTime lastReadingTime = new();

        foreach (var ckReading in readings)
        {
          if (ckReading.Rdgs.ContainsKey(check.Key))
          {
            if (ckReading.Rdgs[check.Key] >= check.Value && isActive == false)
            {
              isActive = true;
              alarm = new Alarm(device, check.Key, ckReading.Ts, ckReading.Ts, ckReading.Rdgs[check.Key]);
            }

            if (ckReading.Rdgs[check.Key] < check.Value && isActive == true)
            {
              alarm.EndTime = DateTime.SpecifyKind(ckReading.Ts, DateTimeKind.Utc);
              alarmsToSave.Add(alarm);
              isActive = false;
            }
          }
          lastReadingTime = DateTime.SpecifyKind(ckReading.Ts, DateTimeKind.Utc);
        }

        // An alarm that is still open is closed at the last reading, so a later batch that is
        // still over the threshold starts a separate alarm.
        if (isActive == true)
        {
          alarm.EndTime = DateTime.SpecifyKind(lastReadingTime, DateTimeKind.Utc);
          alarmsToSave.Add(alarm);
        }
      }

      // When there are no alarms, the repository is not called and the method returns 0.
      if (alarmsToSave.Count > 0)
      {
        await SaveMultipleAsync(alarmsToSave);
      }

      return alarmsToSave.Count;
    }

    /// <summary>
    /// existingAlarms is the caller's list of open alarms and is changed in place. New alarms are
    /// added to it and cleared ones are removed. historicalAlarms only gains the new alarms. The
    /// method returns how many alarms this reading opened: two sensors newly over their thresholds
    /// plus one already open gives 2.
    /// </summary>
    public async Task<int> ProcessLiveDataAsync(IDevice device, List<IAlarm> existingAlarms, List<IAlarm> historicalAlarms)
    {
      try
      {
        if (device.LiveAlarms is null || device is null || device.LatestReading is null)
        {
          throw new NullReferenceException("The Serial Number, reading or alarms cannot be null or empty.");
        }

        int newAlarms = 0;

        foreach (var checkAlarm in device.LiveAlarms)
        {
          // A sensor that has a threshold but no value in this reading is skipped, and any open
          // alarm for it stays unchanged.
          if (device.LatestReading.Rdgs.ContainsKey(checkAlarm.Key))
          {
            if (device.LatestReading.Rdgs[checkAlarm.Key] >= checkAlarm.Value)
            {
              bool alarmAlreadyExists = false;
              // At most one open alarm per device and sensor is expected. A repeat reading over the
              // threshold only moves its EndTime in memory; the store is updated only when the alarm
              // clears.
              foreach (IAlarm alarm in existingAlarms)
              {
                if (alarm.Sensor == checkAlarm.Key && alarm.SerNo == device.SerNo)
                {
                  alarmAlreadyExists = true;
                  alarm.EndTime = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);
                  break;
                }
              }
              // The new alarm starts and ends at the reading's timestamp. It is saved before the
              // lists are touched, so a failed save leaves both lists as they were.
              if (!alarmAlreadyExists)
              {
                newAlarms++;
                var newAlarm = new Alarm(device, checkAlarm.Key, device.LatestReading.Ts, device.LatestReading.Ts, device.LatestReading.Rdgs[checkAlarm.Key]);
                await SaveAsync(newAlarm);
                existingAlarms.Add(newAlarm);
                historicalAlarms.Add(newAlarm);
                // The device shows red while any of its alarms is open.
                device.Color = "red";

                // If sending fails, the exception leaves this method after the alarm has already
                // been saved and added to both lists.
                if (device.SendEmailAlerts)
                {
                  await _emailService.SendMessageAsync(new List<string>() { device.EmailAddress }, $"Jalmebex Breathe {newAlarm.Name} {newAlarm.Sensor} Alarm", _emailService.CreateAlarmHtml(newAlarm, device));
                }
              }
            }

            // The matching open alarm ends now in UTC, is written back to the store and then
            // leaves existingAlarms. The cast requires that list to hold Alarm instances.
            if (device.LatestReading.Rdgs[checkAlarm.Key] < checkAlarm.Value)
            {
              Alarm? alarmToRemove = null;
              foreach (IAlarm alarm in existingAlarms)
              {
                if (alarm.Sensor == checkAlarm.Key && alarm.SerNo == device.SerNo)
                {
                  alarm.EndTime = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);
                  await UpdateAsync(alarm);
                  alarmToRemove = (Alarm)alarm;
                  break;
                }
              }

              if (alarmToRemove is not null)
              {
                existingAlarms.Remove(alarmToRemove);
                // The device turns green only when none of its alarms is still open.
                device.Color = existingAlarms.Any(a => a.SerNo == device.SerNo) ? "red" : "green";
              }
            }
          }
        }

        return newAlarms;
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, nameof(ProcessLiveDataAsync));
        throw;
      }
    }

    public async Task<bool> SaveAsync(Alarm alarm)
    {
      try
      {
        return await _genericRepository.SaveAsync<Alarm>(alarm);
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, nameof(SaveAsync));
        throw;
      }
    }

    public async Task<bool> SaveMultipleAsync(List<Alarm> alarms)
    {
      try
      {
        return await _genericRepository.SaveMultipleAsync<Alarm>(alarms);
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, nameof(SaveMultipleAsync));
        throw;
      }
    }

    /// <summary>
    /// Replaces the stored alarm with the same Id; any IAlarm that is not an Alarm makes the cast
    /// throw InvalidCastException.
    /// </summary>
    public async Task<bool> UpdateAsync(IAlarm alarm)
    {
      try
      {
        return await _genericRepository.UpdateAsync<Alarm>((Alarm)alarm, x => x.Id == alarm.Id);
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, nameof(UpdateAsync));
        throw;
      }
    }

    /// <summary>
    /// Runs from the hub subscription: loads all alarms for the serial number, sets each Name to
    /// the device's name and writes them back in one call. Returns the repository's result, or 0
    /// when the device has no alarms.
    /// </summary>
    public async Task<long> UpdateAlarmsDeviceNameAsync(IDevice device)
    {
      try
      {
        var alarms = await _genericRepository.GetMultipleItemsAsync<Alarm>(x => x.SerNo == device.SerNo);

        if(alarms?.Count > 0)
        {
          foreach(Alarm alarm in alarms)
          {
            alarm.Name = device.Name;
          }

          return await _genericRepository.UpdateMultipleAsync<Alarm>(alarms);
        }

        return 0;  
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, nameof(UpdateAlarmsDeviceNameAsync));
        throw;
      }
    }
  }
}
