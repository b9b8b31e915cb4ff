/*
 * Polls a set of registered devices on a timer, saves each successful reading, runs alarm
 * processing and tracks each device's peak PM value, then hands the device list, the historical
 * alarms and a rolling status log to subscribers through three events. Add and Remove keep the
 * device list unique by serial number. StartAsync starts a polling timer at the given number of
 * seconds and an hourly timer that writes each device's peak into reading history, then does one
 * poll and one history write straight away. StopAsync stamps an end time on the triggered alarms,
 * writes history once more and stops both timers. Only one poll runs at a time, and errors raised
 * on timer ticks become status entries rather than escaping.
 */
using Breathe.Core.BaseInterfaces;
using Breathe.Core.Interfaces;
using Breathe.Core.Services;
using Microsoft.Extensions.Logging;

namespace Breathe.Infrastructure.Services;

public class LiveDataService : ILiveDataService
{
    private readonly IAlarmService _alarmService;
    private readonly IDeviceService _deviceService;
    private readonly IReadingHistoryService _readingHistoryService;
    private readonly IReadingService _readingService;
    private readonly IAppSettingsService _appSettingsService;
    private readonly ILogger<LiveDataService> _logger;
    private System.Timers.Timer _loggingTimer = new();
    private System.Timers.Timer _updateTimer = new();
    /// <summary>
    /// Devices being polled. A poll works on a copy, but GetDevices and DataReceived hand out this
    /// list itself.
    /// </summary>
    private List<IDevice>? _loggingDevices = new();
    /// <summary>
    /// Passed on each poll to the alarm service, which may change its contents; StopAsync stamps an
    /// end time on every entry in it.
    /// </summary>
    private List<IAlarm>? _triggeredAlarms = new();
    /// <summary>
    /// Also given to the alarm service on each poll; this is the list sent with AlarmTriggered.
    /// </summary>
    private List<IAlarm>? _historicalAlarms = new();
    /// <summary>
    /// Newest-first log that AddLoggingStatus keeps at no more than ten entries; it is sent whole
    /// with StatusUpdate.
    /// </summary>
    private List<string>? _loggingStatuses = new();
    /// <summary>
    /// Taken only by LogData, with a zero timeout, so a busy poll makes later ticks return at once
    /// instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _logDataLock = new(1, 1);
    public LiveDataService(IReadingService readingService, IAlarmService alarmService,
        IDeviceService deviceService, IReadingHistoryService readingHistoryService,
        IAppSettingsService appSettingsService, ILogger<LiveDataService> logger)
    {
        _readingService = readingService;
        _alarmService = alarmService;
        _deviceService = deviceService;
        _readingHistoryService = readingHistoryService;
        _appSettingsService = appSettingsService;
        _logger = logger;
        _loggingDevices = new List<IDevice>();
        _triggeredAlarms = new List<IAlarm>();
        _historicalAlarms = new List<IAlarm>();
        _loggingStatuses = new List<string>();
    }

    public bool IsLogging { get; private set; }

    public event EventHandler<List<IDevice>>? DataReceived;

    public event EventHandler<List<IAlarm>>? AlarmTriggered;

    public event EventHandler<List<string>>? StatusUpdate;

    /// <summary>
    /// Returns false without changes when a device with the same serial number is already
    /// registered; a null device throws. On success the passed device object itself is changed: its
    /// history and latest reading are emptied before it joins the list.
    /// </summary>
    public bool Add(IDevice? device)
    {
        if (device == null)
        {
            throw new ArgumentNullException(nameof(device));
        }

        // Duplicates are found by SerNo alone, so a different object with an already registered
        // serial number is rejected.
        var deviceIndex = _loggingDevices.FindIndex(x => x.SerNo == device.SerNo);

        if (deviceIndex == -1)
        {
            //Always make sure the reading history is clear
            device.ReadingHistory.Clear();
            device.LatestReading = null;
            _loggingDevices.Add(device);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Removes the first device with this serial number, or returns false if none matches. A poll
    /// already running keeps polling the removed device, because it works on its own copy.
    /// </summary>
    public bool Remove(string serialNumber)
    {
        var index = _loggingDevices.FindIndex(x => x.SerNo == serialNumber);

        if (index >= 0)
        {
            _loggingDevices.RemoveAt(index);
            return true;
        }

        return false;
    }

    public async Task<bool> StartAsync(int loggingInterval)
    {
        try
        {
            // An interval of 0 or less throws; the catch below logs it and rethrows it to the
            // caller.
            if (loggingInterval < 1)
            {
                throw new Exception("The logging interval cannot be less than 1");
            }

            _loggingTimer = new();
            _loggingTimer.Elapsed += LoggingTimer_Elapsed;
            // The interval is in seconds, so a value of 60 gives a 60000 ms poll period.
            _loggingTimer.Interval = new TimeSpan(0, 0, loggingInterval).TotalMilliseconds;
            _loggingTimer.Start();

            _updateTimer = new();
            _updateTimer.Elapsed += UpdateTimer_Elapsed;
            // Fixed one-hour period, independent of the logging interval: 1 h = 3,600,000 ms.
            _updateTimer.Interval = new TimeSpan(1, 0, 0).TotalMilliseconds;
            _updateTimer.Start();

            // Both timers are already running here. A logging tick that lands during this first
            // poll finds the semaphore taken and is skipped.
            await LogData();
            await UpdateReadingHistoryAsync();

            // Set only once the first poll and history write have finished; if the history write
            // throws, the timers stay started while IsLogging remains false.
            IsLogging = true;
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(StartAsync));
            throw;
        }
    }

    public async Task<bool> StopAsync()
    {
        try
        {
            // Alarms are closed and history is flushed before the timers stop. If either throws,
            // the timers keep running and IsLogging stays true.
            await UpdateAlarmsAsync();
            await UpdateReadingHistoryAsync();

            _loggingTimer.Stop();
            _updateTimer.Stop();

            IsLogging = false;

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(StopAsync));
            throw;
        }
    }

    /// <summary>
    /// Because this is an async void timer handler, any exception that escaped it could not be
    /// awaited by a caller, so every failure is caught here and turned into a status entry and a
    /// log.
    /// </summary>
    private async void LoggingTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            await LogData();
        }
        catch (Exception ex)
        {
            AddLoggingStatus("Error - " + ex.Message);
            _logger.LogError(ex, nameof(LoggingTimer_Elapsed));
        }
    }

    /// <summary>
    /// A failed hourly history write is recorded as a status entry, but no event is raised here, so
    /// subscribers see it with the next poll's StatusUpdate.
    /// </summary>
    private async void UpdateTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            await UpdateReadingHistoryAsync();
        }
        catch (Exception ex)
        {
            AddLoggingStatus("Error - " + ex.Message);
            _logger.LogError(ex, nameof(UpdateTimer_Elapsed));
        }
    }

    private async Task LogData()
    {
        // One poll runs at a time: a tick that comes while a poll is still running is skipped.
        // The poll works on a copy of the device list, so an Add or Remove meanwhile can't shift it.
        if (!await _logDataLock.WaitAsync(0))
        {
            return;
        }

        try
        {
            var devices = _loggingDevices!.ToList();
            // Walks the list from last to first. Each status is inserted at the front, so the log
            // ends up in list order: for devices [A, B], B is polled first, then A, and the log
            // reads A, then B.
            for (var i = devices.Count - 1; i >= 0; i--)
            {
                // A failed fetch comes back as a false flag, not an exception, so the loop goes on
                // to the remaining devices. The save below relies on a successful fetch having set
                // LatestReading.
                var (isSuccess, errorDetails) = await _deviceService.GetDeviceSettingsAndReadingAsync(devices[i]);

                //Get the latest data
                if (isSuccess)
                {
                    //Save the reading to the database
                    await _readingService.SaveAsync(devices[i].SerNo, devices[i].LatestReading!);

                    //Check the alarms
                    await _alarmService.ProcessLiveDataAsync(devices[i], _triggeredAlarms!, _historicalAlarms!);

                    //Check the max reading
                    UpdateMaxReading(devices[i]);

                    //Raise the status change event
                    AddLoggingStatus($"Successfully downloaded data from " + devices[i].Name);
                }
                else
                {
                    //Raise the status change event indicating that there was error downloading the data
                    AddLoggingStatus($"Error, could not get the latest data for {devices[i].Name} - {errorDetails}");
                }
            }

            // Events are raised once per poll, after every device has been handled, not once per
            // device.
            RaiseEvents();
        }
        catch (Exception ex)
        {
            // An exception from any device's save or alarm check ends the loop for the devices not
            // yet polled. Subscribers still receive the partial results along with the error
            // status.
            _logger.LogError(ex, nameof(LogData));
            AddLoggingStatus("Error - " + ex.Message);
            RaiseEvents();
        }
        finally
        {
            // Released in finally; otherwise one failed poll would leave the semaphore taken and
            // every later tick would return without polling.
            _logDataLock.Release();
        }
    }

    /// <summary>
    /// Stamps the local time as the end time on each triggered alarm and saves it. The first failed
    /// save stops the rest and propagates to StopAsync. The list is not emptied here.
    /// </summary>
    private async Task UpdateAlarmsAsync()
    {
        try
        {
            if (_triggeredAlarms != null)
            {
                foreach (var alarm in _triggeredAlarms)
                {
                    alarm.EndTime = DateTime.Now;
                    await _alarmService.UpdateAsync(alarm);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(UpdateAlarmsAsync));
            throw;
        }
    }

    private async Task UpdateReadingHistoryAsync()
    {
        try
        {
            // Works on a copy, because an Add or Remove during the awaits below would break
            // enumeration of the live list.
            foreach (var device in _loggingDevices!.ToList())
            {
                // Writes one row per device per call, holding the device's MaxReading at that
                // moment with a UTC timestamp. This class only ever raises MaxReading, so the
                // value is the running peak.
                await _readingHistoryService.SaveAsync(new Core.Models.ReadingHistory(device.SerNo, device.Name, DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc), device.MaxReading));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(UpdateReadingHistoryAsync));
            throw;
        }
    }

    /// <summary>
    /// Returns the live list, so changes a caller makes to it also change what is polled.
    /// </summary>
    public List<IDevice> GetDevices()
    {
        return _loggingDevices ?? [];
    }

    protected virtual void RaiseDataReceived(List<IDevice> eventArgs)
    {
        DataReceived?.Invoke(this, eventArgs);
    }

    protected virtual void RaiseAlarmTriggered(List<IAlarm>? eventArgs)
    {
        AlarmTriggered?.Invoke(this, eventArgs);
    }

    protected virtual void RaiseStatusUpdate(List<string>? eventArgs)
    {
        StatusUpdate?.Invoke(this, eventArgs);
    }

    /// <summary>
    /// Each entry is prefixed with the local time. With ten entries already present, the insert
    /// makes eleven and RemoveAt(10) drops the oldest.
    /// </summary>
    private void AddLoggingStatus(string log)
    {
        _loggingStatuses?.Insert(0, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {log}");
        if (_loggingStatuses?.Count > 10)
        {
            _loggingStatuses.RemoveAt(10);
        }
    }

    private void RaiseEvents()
    {
        try
        {
            // Subscribers receive the same list objects, so later polls change what they hold.
            RaiseDataReceived(_loggingDevices!);
            RaiseAlarmTriggered(_historicalAlarms);
            RaiseStatusUpdate(_loggingStatuses);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(RaiseEvents));
            throw;
        }
    }

    private void UpdateMaxReading(IDevice device)
    {
        try
        {
            if (device.LatestReading != null)
            {
                // Keeps values whose key contains "PM" but not "alarm", matched case-sensitively.
                // For keys PM2.5 = 12.0, PM10 = 30.5 and "PM10 alarm" = 1, this yields [12.0,
                // 30.5].
                List<double> pmReadings = device.LatestReading.Rdgs.Where(q => q.Key.Contains("PM") && !q.Key.Contains("alarm")).Select(q => q.Value).ToList();

                //Check max reading
                if (pmReadings?.Count > 0)
                {
                    // The maximum is converted to float before the comparison. With the example
                    // above, 30.5 replaces a stored MaxReading of 20 but leaves one of 40
                    // unchanged.
                    var max = Convert.ToSingle(pmReadings.Max());
                    if (max > device.MaxReading)
                    {
                        device.MaxReading = max;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(UpdateMaxReading));
            throw;
        }
    }
}
