using AirxdStandIn;
using Breathe.Core.Enums;
using Breathe.Core.Interfaces;
using Breathe.Core.Models;
using Breathe.Core.Repositories;
using Breathe.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;
using System.Net;
using System.Net.Sockets;

namespace Breathe.Tests;

/// <summary>The device jobs against the AirXD stand-in on 127.0.0.1.</summary>
[Collection("Database")]
public sealed class DeviceTests : IAsyncLifetime
{
    private readonly DatabaseFixture _fixture;
    private static readonly string SamplePath = Path.Combine(AppContext.BaseDirectory, "Data", "airxd.sample.json");
    /// <summary>
    /// Loaded per instance, so changes a test makes, such as the serial number or Sensors[7], never
    /// reach another test.
    /// </summary>
    private readonly AirxdDevice _airxd = AirxdDevice.Load(SamplePath);

    public DeviceTests(DatabaseFixture fixture)
    {
        _fixture = fixture;
        // Port 0 takes a free port, which AddDeviceAsync reads back through Port.
        _airxd.Start(0);
    }

    /// <summary>
    /// Clearing before each test keeps devices, alarms and readings from earlier tests out of
    /// counts such as Assert.Single.
    /// </summary>
    public Task InitializeAsync() => _fixture.ClearAsync();

    public Task DisposeAsync()
    {
        _airxd.Stop();
        return Task.CompletedTask;
    }

    private async Task<IDevice> AddDeviceAsync(string serialNumber = "AXD0001", AirxdDevice? airxd = null)
    {
        var device = new Device(serialNumber) { Protocol = CommsProtocol.Ethernet, IpAddress = "127.0.0.1", PortNumber = (airxd ?? _airxd).Port };
        await _fixture.Get<IDeviceService>().SaveAsync(device);
        return (await _fixture.Get<IDeviceService>().GetBySerialNumberAsync(serialNumber))!;
    }

    [Fact]
    public async Task Download_FillsSettingsSensorsAlarmsReadingAndTooltip_AndADifferentSerialIsRefused()
    {
        var device = await AddDeviceAsync();
        var deviceService = _fixture.Get<IDeviceService>();

        var (success, message) = await deviceService.GetDeviceSettingsAndReadingAsync(device);

        Assert.True(success, message);
        var stored = (await deviceService.GetBySerialNumberAsync("AXD0001"))!;
        Assert.Equal((1.0, 2.5, 4.0, 10.0), (stored.Settings.PmA, stored.Settings.PmB, stored.Settings.PmC, stored.Settings.PmD));
        Assert.Equal((1.65, 115200, Endian.Big, true), (stored.Settings.ParticleDensity, stored.Settings.BaudRate, stored.Settings.Endian, stored.Settings.ByteSwap));
        Assert.Equal(("PM Channel 1", "PM Channel 4"), (stored.Settings.AlarmA, stored.Settings.AlarmB));
        Assert.Equal(23, stored.Settings.Sensors.Count);
        // The sample's PM 10 reading of 92.4 is above the 80 here, which is the alarm that the
        // live logging tests see raised.
        Assert.Equal(new Dictionary<string, double> { { "PM 1", 50 }, { "PM 10", 80 } }, stored.LiveAlarms);
        Assert.Equal((35.2, 92.4, 45.5), (stored.LatestReading.Rdgs["PM 1"], stored.LatestReading.Rdgs["PM 10"], stored.LatestReading.Rdgs["Temp"]));
        Assert.Contains("PM 10 - 92.4ug/m3", stored.Tooltip);

        var other = await AddDeviceAsync("AXD0002");
        var (otherSuccess, otherMessage) = await deviceService.GetDeviceSettingsAndReadingAsync(other);
        Assert.False(otherSuccess);
        Assert.Equal("The serial number on the device does not match with this device.", otherMessage);
    }

    [Fact]
    public async Task UploadedSettings_DownloadAgainUnchanged_FromAClockBehindUtc_AndAFailedUploadClosesTheConnection()
    {
        var device = await AddDeviceAsync();
        var deviceService = _fixture.Get<IDeviceService>();
        await deviceService.GetDeviceSettingsAndReadingAsync(device);
        var settings = device.Settings;
        settings.PmA = 1.5;
        settings.ParticleDensity = 2.1;
        settings.Endian = Endian.Little;
        settings.ByteSwap = false;
        settings.AlarmA = "TSP";
        settings.AlarmAThreshold = 120;
        settings.AverageBTimespan = 30;
        settings.Units = PmUnits.mg;

        Assert.True(deviceService.CheckDeviceSettingsAreValid(settings));
        // A time zone five hours behind UTC all year, so the offset register holds -5.
        var zone = Environment.GetEnvironmentVariable("TZ");
        // ClearCachedData makes TimeZoneInfo.Local re-read TZ. The finally block restores the zone
        // even if the upload fails, so later tests see the original one.
        Environment.SetEnvironmentVariable("TZ", "America/Bogota");
        TimeZoneInfo.ClearCachedData();
        try
        {
            Assert.True(await deviceService.SaveDeviceSettingsAsync(device));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
        // -5 held as an unsigned 16-bit value is 65536 - 5 = 65531.
        Assert.Equal(unchecked((ushort)-5), _airxd.HoldingRegisters[7]);

        var fresh = (await deviceService.GetBySerialNumberAsync("AXD0001"))!;
        fresh.Settings = new DeviceSettings();
        Assert.True((await deviceService.GetDeviceSettingsAndReadingAsync(fresh)).Item1);
        Assert.Equal((1.5, 2.1, Endian.Little, false), (fresh.Settings.PmA, fresh.Settings.ParticleDensity, fresh.Settings.Endian, fresh.Settings.ByteSwap));
        Assert.Equal(("TSP", (ushort)120, (ushort)30, PmUnits.mg), (fresh.Settings.AlarmA, fresh.Settings.AlarmAThreshold, fresh.Settings.AverageBTimespan, fresh.Settings.Units));
        // With PmA now 1.5, the first PM reading is keyed "PM 1:5" instead of "PM 1", with the
        // point written as a colon, and it still holds 35.2.
        Assert.Equal(35.2, fresh.LatestReading.Rdgs["PM 1:5"]);

        // A sensor name the device doesn't know fails after the connection is made.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The listener accepts the connection but never answers Modbus, so the upload can only
        // fail on the sensor name.
        fresh.PortNumber = ((IPEndPoint)listener.LocalEndpoint).Port;
        fresh.Settings.AlarmA = "No such sensor";
        // Accepting starts before the upload, so the connection the service opens is captured.
        var accepted = listener.AcceptTcpClientAsync();
        await Assert.ThrowsAnyAsync<Exception>(() => deviceService.SaveDeviceSettingsAsync(fresh));
        using var connection = await accepted;
        // A read of 0 bytes means the service closed its end. WaitAsync fails the test if the
        // connection is still open after 5 seconds.
        Assert.Equal(0, await connection.GetStream().ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(5)));
        listener.Stop();
    }

    [Fact]
    public async Task LiveLogging_StoresReadings_RaisesAnAlarmAndEMailsIt_AndEndsItWhenTheReadingFalls()
    {
        var device = await AddDeviceAsync();
        using var smtp = new SmtpListener();
        await _fixture.Get<IEmailService>().SaveEmailSettingsAsync(new EmailSettings { EmailAddress = "breathe@example.com", SmtpServer = "127.0.0.1", Port = smtp.Port });
        var settingsService = _fixture.Get<IAppSettingsService>();
        var appSettings = settingsService.Get();
        appSettings.LoggingInterval = 1;
        settingsService.Save(appSettings);
        device.SendEmailAlerts = true;
        device.EmailAddress = "site@example.com";
        var liveData = _fixture.Get<ILiveDataService>();

        liveData.Add(device);
        // StartAsync is awaited before the alarms are read, so the test relies on the first poll
        // having stored the alarm by then.
        await liveData.StartAsync(1);

        var alarms = _fixture.Get<IAlarmService>();
        var alarm = Assert.Single(await alarms.GetAllForDeviceAsync("AXD0001"));
        Assert.Equal(("PM 10", 92.4), (alarm.Sensor, alarm.Rdg));
        Assert.Contains("92.4", await smtp.WaitForMessageAsync());

        // InputRegisters writes Sensors[7] as the float in registers 43 and 44, the value read as
        // PM 10. At 60 it falls below the 80 threshold, so a later poll ends the alarm.
        _airxd.Sensors[7] = 60;
        await WaitForAsync(async () => (await alarms.GetAllForDeviceAsync("AXD0001")).Single().EndTime > alarm.StartTime);
        await liveData.StopAsync();
        liveData.Remove("AXD0001");

        var readings = await _fixture.Get<IReadingService>().GetReadingsForDeviceBetweenDatesAsync("AXD0001", DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1));
        // At least one reading was stored before the change and one after it.
        Assert.True(readings.Count() >= 2);
        // Only the alarm's start is e-mailed. Further polls while the alarm is open, and its end,
        // add no message.
        Assert.Single(smtp.Messages);
    }

    [Fact]
    public async Task TwoDevicesLoggedTogether_OneUnderItsThresholdLeavesTheOthersAlarmOpenAndEMailedOnce()
    {
        var second = AirxdDevice.Load(SamplePath);
        second.SerialNumber = "AXD0002";
        // 46.2 is under the 80 threshold, so this device raises no alarm.
        second.Sensors[7] = 46.2;
        second.Start(0);
        using var smtp = new SmtpListener();
        await _fixture.Get<IEmailService>().SaveEmailSettingsAsync(new EmailSettings { EmailAddress = "breathe@example.com", SmtpServer = "127.0.0.1", Port = smtp.Port });
        // The app setting is slower than the interval given to StartAsync, which is the one used.
        var settingsService = _fixture.Get<IAppSettingsService>();
        var appSettings = settingsService.Get();
        appSettings.LoggingInterval = 60;
        settingsService.Save(appSettings);
        var device = await AddDeviceAsync();
        device.SendEmailAlerts = true;
        device.EmailAddress = "site@example.com";
        var liveData = _fixture.Get<ILiveDataService>();
        var alarms = _fixture.Get<IAlarmService>();

        liveData.Add(device);
        liveData.Add(await AddDeviceAsync("AXD0002", second));
        await liveData.StartAsync(1);
        // Three readings from the second device mean at least three polls at the 1-second
        // interval, all of them while the first device's alarm stays open.
        await WaitForAsync(async () => (await _fixture.Get<IReadingService>().GetReadingsForDeviceBetweenDatesAsync("AXD0002", DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1))).Count() >= 3);

        var alarm = Assert.Single(await alarms.GetAllForDeviceAsync("AXD0001"));
        // While the alarm is open, its EndTime equals its StartTime; the wait further down looks
        // for EndTime to move past it.
        Assert.Equal(alarm.StartTime, alarm.EndTime);
        Assert.Contains("92.4", await smtp.WaitForMessageAsync());
        Assert.Single(smtp.Messages);

        // The open alarm is ended before logging stops, so the shared live data service holds none.
        _airxd.Sensors[7] = 60;
        await WaitForAsync(async () => (await alarms.GetAllForDeviceAsync("AXD0001")).Single().EndTime > alarm.StartTime);
        await liveData.StopAsync();
        liveData.Remove("AXD0001");
        liveData.Remove("AXD0002");
        second.Stop();
    }

    [Fact]
    public async Task LiveLogging_KeepsTheTenNewestStatusesFirst_WhenDevicesCantBeReached()
    {
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        // The port was free a moment ago and nothing listens on it now, so every connection
        // attempt fails.
        closed.Stop();
        var liveData = _fixture.Get<ILiveDataService>();
        List<string> statuses = [];
        // The list is copied, so the assertions check it as it was when raised.
        EventHandler<List<string>> onStatus = (_, e) => statuses = [.. e];
        liveData.StatusUpdate += onStatus;
        // Eleven devices, AXD0100 to AXD0110: one more than the ten statuses kept, so the oldest
        // status has to drop out.
        var serialNumbers = Enumerable.Range(0, 11).Select(i => $"AXD01{i:00}").ToList();
        foreach (var serialNumber in serialNumbers)
        {
            liveData.Add(new Device(serialNumber) { Protocol = CommsProtocol.Ethernet, IpAddress = "127.0.0.1", PortNumber = closedPort });
        }

        // With a 60-second interval, only the first round of polls runs before StopAsync.
        await liveData.StartAsync(60);
        await liveData.StopAsync();
        liveData.StatusUpdate -= onStatus;
        serialNumbers.ForEach(serialNumber => liveData.Remove(serialNumber));

        // Devices are polled from the last added to the first, so AXD0100 is the newest entry.
        Assert.Equal(10, statuses.Count);
        Assert.All(statuses, status => Assert.Contains("Error, could not get the latest data", status));
        Assert.Contains("AXD0100", statuses[0]);
    }

    [Fact]
    public async Task ADeviceFirstImportedFromATrxFile_IsReadLiveUnderTheRegisterNames()
    {
        await _fixture.Get<ICsvService>().ProcessCsvFileAsync(TrxData.Text(), TrxData.FileTitle);
        _airxd.SerialNumber = "AX1234";
        var deviceService = _fixture.Get<IDeviceService>();
        var device = (await deviceService.GetBySerialNumberAsync("AX1234"))!;
        device.Protocol = CommsProtocol.Ethernet;
        device.IpAddress = "127.0.0.1";
        device.PortNumber = _airxd.Port;

        Assert.True((await deviceService.GetDeviceSettingsAndReadingAsync(device)).Item1);

        Assert.Equal(48.6, device.LatestReading.Rdgs["PM 2:5"]);
        Assert.Equal(["PM 1", "PM 10"], device.LiveAlarms.Keys);
    }

    private static async Task WaitForAsync(Func<Task<bool>> condition)
    {
        // The condition is tried up to 50 times, 100 ms apart, so about 5 seconds in all. The
        // final assert checks it once more, so a timeout fails the test.
        for (var i = 0; i < 50 && !await condition(); i++) await Task.Delay(100);
        Assert.True(await condition());
    }
}
