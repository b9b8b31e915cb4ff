using AirxdStandIn;
using Breathe.Core.Enums;
using Breathe.Core.Interfaces;
using Breathe.Core.Models;
using Breathe.Core.Repositories;
using Breathe.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace Breathe.Tests;

/// <summary>The device jobs against the AirXD stand-in on 127.0.0.1.</summary>
[Collection("Database")]
public sealed class DeviceTests : IDisposable
{
    private readonly DatabaseFixture _fixture;
    private readonly AirxdDevice _airxd = AirxdDevice.Load(Path.Combine(AppContext.BaseDirectory, "Data", "airxd.sample.json"));

    public DeviceTests(DatabaseFixture fixture)
    {
        _fixture = fixture;
        _airxd.Start(0);
    }

    public void Dispose() => _airxd.Stop();

    private async Task<IDevice> AddDeviceAsync(string serialNumber = "AXD0001")
    {
        await _fixture.ClearAsync();
        var device = new Device(serialNumber) { Protocol = CommsProtocol.Ethernet, IpAddress = "127.0.0.1", PortNumber = _airxd.Port };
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
        Assert.Equal(new Dictionary<string, double> { { "PM 1", 50 }, { "PM 10", 80 } }, stored.LiveAlarms);
        Assert.Equal((35.2, 92.4, 45.5), (stored.LatestReading.Rdgs["PM 1"], stored.LatestReading.Rdgs["PM 10"], stored.LatestReading.Rdgs["Temp"]));
        Assert.Contains("PM 10 - 92.4ug/m3", stored.Tooltip);

        var other = await AddDeviceAsync("AXD0002");
        var (otherSuccess, otherMessage) = await deviceService.GetDeviceSettingsAndReadingAsync(other);
        Assert.False(otherSuccess);
        Assert.Equal("The serial number on the device does not match with this device.", otherMessage);
    }

    [Fact]
    public async Task UploadedSettings_DownloadAgainUnchanged()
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
        Assert.True(await deviceService.SaveDeviceSettingsAsync(device));

        var fresh = (await deviceService.GetBySerialNumberAsync("AXD0001"))!;
        fresh.Settings = new DeviceSettings();
        Assert.True((await deviceService.GetDeviceSettingsAndReadingAsync(fresh)).Item1);
        Assert.Equal((1.5, 2.1, Endian.Little, false), (fresh.Settings.PmA, fresh.Settings.ParticleDensity, fresh.Settings.Endian, fresh.Settings.ByteSwap));
        Assert.Equal(("TSP", (ushort)120, (ushort)30, PmUnits.mg), (fresh.Settings.AlarmA, fresh.Settings.AlarmAThreshold, fresh.Settings.AverageBTimespan, fresh.Settings.Units));
        Assert.Equal(35.2, fresh.LatestReading.Rdgs["PM 1:5"]);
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
        await liveData.StartAsync(1);

        var alarms = _fixture.Get<IAlarmService>();
        var alarm = Assert.Single(await alarms.GetAllForDeviceAsync("AXD0001"));
        Assert.Equal(("PM 10", 92.4), (alarm.Sensor, alarm.Rdg));
        Assert.Contains("92.4", await smtp.WaitForMessageAsync());

        _airxd.Sensors[7] = 60;
        await WaitForAsync(async () => (await alarms.GetAllForDeviceAsync("AXD0001")).Single().EndTime > alarm.StartTime);
        await liveData.StopAsync();
        liveData.Remove("AXD0001");

        var readings = await _fixture.Get<IReadingService>().GetReadingsForDeviceBetweenDatesAsync("AXD0001", DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1));
        Assert.True(readings.Count() >= 2);
        Assert.Single(smtp.Messages);
    }

    private static async Task WaitForAsync(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 50 && !await condition(); i++) await Task.Delay(100);
        Assert.True(await condition());
    }
}
