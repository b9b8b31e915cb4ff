/*
 * Checks service rules that run without a database or a device. DeviceService, AlarmService and
 * ReadingService are built with null dependencies and a fresh message hub. Settings validation,
 * sensor naming from the .trx header, serial number and live reading decoding from Modbus
 * registers, and alarm mapping from the header and from registers are each driven with small
 * inputs and exact expected values. So are minute formatting and the live chart traces.
 */
using Breathe.Blazor.Services;
using Breathe.Core.Enums;
using Breathe.Core.Helpers;
using Breathe.Core.Models;
using Breathe.Infrastructure.Services;
using Easy.MessageHub;
using Microsoft.Extensions.Logging.Abstractions;

namespace Breathe.Tests;

/// <summary>
/// The rules of the services that need no database or device.
/// </summary>
public class RulesTests
{
    /// <summary>
    /// With null dependencies, only methods that don't touch them can be tested here.
    /// </summary>
    private readonly DeviceService _deviceService = new(null!, null!, null!, null!, new MessageHub(), NullLogger<DeviceService>.Instance);
    private readonly AlarmService _alarmService = new(null!, null!, NullLogger<AlarmService>.Instance, new MessageHub());
    private readonly ReadingService _readingService = new(null!, NullLogger<ReadingService>.Instance);

    /// <summary>
    /// Every value is within its range, and the PM sizes ascend; each case below changes one field
    /// to break one rule.
    /// </summary>
    private static DeviceSettings ValidSettings() => new()
    {
        PmA = 1, PmB = 2.5, PmC = 4, PmD = 10,
        AverageATimespan = 15, AverageBTimespan = 60,
        AlarmAThreshold = 100, AlarmBThreshold = 200,
        FourToTwentyAScaling = 1000, FourToTwentyBScaling = 1000,
        SlaveId = 1, ParticleDensity = 1.65
    };

    [Fact]
    public void CheckDeviceSettingsAreValid_AcceptsValidSettingsAndRefusesEachRangeWithItsMessage()
    {
        Assert.True(_deviceService.CheckDeviceSettingsAreValid(ValidSettings()));

        // Each change starts from fresh valid settings, so only one rule fails. For example, PmC =
        // 2.5 equals PmB, so the sizes no longer ascend.
        var cases = new (Action<DeviceSettings> Change, string Message)[]
        {
            (s => s.PmA = 0, "Invalid PmA"),
            (s => s.PmD = 10.5, "Invalid PmD"),
            (s => s.AverageBTimespan = 1441, "Invalid Average B Timespan"),
            (s => s.AlarmAThreshold = 10000, "Invalid Alarm A Threshold"),
            (s => s.FourToTwentyBScaling = 0, "Invalid Four to Twenty B Scaling"),
            (s => s.SlaveId = 256, "Invalid Modbus Slave ID"),
            (s => s.ParticleDensity = 65.1, "Invalid Particle Density"),
            (s => s.PmC = 2.5, "Invalid Pm Size Values"),
        };
        foreach (var (change, message) in cases)
        {
            var settings = ValidSettings();
            change(settings);
            var exception = Assert.Throws<Exception>(() => _deviceService.CheckDeviceSettingsAreValid(settings));
            Assert.StartsWith(message, exception.Message);
        }
    }

    [Fact]
    public void GetSensorNamesFromCsv_BuildsNamesFromPmSizesAndAveragingMinutes()
    {
        // The names come from the 24 header lines. Index 4 is the first PM size, and the averaged
        // names append the time in the ConvertMinsToString form, so 60 minutes reads as 1 hr 0
        // mins.
        var names = _deviceService.GetSensorNamesFromCsv(TrxHeader());

        Assert.Equal(21, names.Count);
        Assert.Equal("PM 1", names[4]);
        Assert.Equal("PM 2:5 15 mins", names[8]);
        Assert.Equal("PM 10 1 hr 0 mins", names[15]);
        Assert.Equal("TSP 1 hr 0 mins", names[18]);
        Assert.Equal("Status", names[20]);
    }

    [Fact]
    public void CreateSerialNumberFromModbusData_ReadsTwoCharactersARegisterAndSkipsZeroBytes()
    {
        // The serial number sits in registers 4 to 7. Each register gives its high byte and then
        // its low byte, and zero bytes are dropped.
        var data = new ushort[71];
        data[4] = 0x4158; // "AX"
        data[5] = 0x0031; // "1"
        data[6] = 0x3233; // "23"
        data[7] = 0x3400; // "4"
        Assert.Equal("AX1234", _deviceService.CreateSerialNumberFromModbusData(data));

        // Nine zeroed registers are refused with an exception.
        Assert.Throws<Exception>(() => _deviceService.CreateSerialNumberFromModbusData(new ushort[9]));
    }

    [Fact]
    public void GetAlarmsFromCsvFile_MapsColumnNumbersToSensorsAndRefusesTwoAlarmsOnOneSensor()
    {
        var header = TrxHeader();
        // The header names the alarm sensors by column number; mapped through the sensor names,
        // they give PM 1 at 50 and PM 2:5 at 80.
        var names = _deviceService.GetSensorNamesFromCsv(header);

        var alarms = _alarmService.GetAlarmsFromCsvFile(header, names);
        Assert.Equal(new Dictionary<string, double> { { "PM 1", 50 }, { "PM 2:5", 80 } }, alarms);

        // Setting alarm B's sensor to column 31 makes both alarms name one sensor, which throws.
        header[15] = "Alarm B Sensor,31";
        var exception = Assert.Throws<Exception>(() => _alarmService.GetAlarmsFromCsvFile(header, names));
        Assert.Contains("same sensor", exception.Message);
    }

    [Fact]
    public void GetAlarmsFromModbus_MapsSensorIndexesFromTheFifthNameAndRefusesTwoAlarmsOnOneSensor()
    {
        var device = new Device("AX1234") { Settings = ValidSettings() };
        // UpdateSensors fills the sensor names from the settings, giving the register indexes
        // names to map to.
        _deviceService.UpdateSensors(device);
        var registers = new ushort[25];
        // Registers 12 and 13 hold sensor indexes and 14 and 15 hold thresholds. Index 0 maps to
        // the fifth name, PM 1, and index 4 maps to TSP.
        registers[12] = 0; registers[13] = 4; registers[14] = 150; registers[15] = 300;

        var alarms = _alarmService.GetAlarmsFromModbus(registers, device.Settings.Sensors);
        Assert.Equal(new Dictionary<string, double> { { "PM 1", 150 }, { "TSP", 300 } }, alarms);

        // Two indexes of 0 give a duplicate dictionary key and so an ArgumentException, while 24
        // registers are too few and give a plain Exception.
        registers[13] = 0;
        Assert.ThrowsAny<ArgumentException>(() => _alarmService.GetAlarmsFromModbus(registers, device.Settings.Sensors));
        Assert.Throws<Exception>(() => _alarmService.GetAlarmsFromModbus(new ushort[24], device.Settings.Sensors));
    }

    [Theory]
    [InlineData(Endian.Big, true, 0x4148, 0x0000)]
    [InlineData(Endian.Big, false, 0x4841, 0x0000)]
    [InlineData(Endian.Little, true, 0x0000, 0x4148)]
    [InlineData(Endian.Little, false, 0x0000, 0x4841)]
    public void CreateLiveReading_ScalesHumidityAndDecodesFloatsUnderEachEndianAndByteSwap(Endian endian, bool byteSwap, int first, int second)
    {
        // The four InlineData rows lay out one float in each endian and byte-swap arrangement, so
        // decoding has to undo both settings.
        var device = new Device("AX1234") { Settings = ValidSettings() };
        device.Settings.Endian = endian;
        device.Settings.ByteSwap = byteSwap;
        _deviceService.UpdateSensors(device);
        var data = new ushort[71];
        // Register 9 starts the 24 bins, and register 33 is read as it is. Register 35 is divided
        // by 100, so 4567 gives 45.67, and register 67 feeds sensor 19.
        data[9] = 7;
        data[33] = 60;
        data[35] = 4567;
        data[37] = (ushort)first; // 12.5 as a float over registers 37 and 38
        data[38] = (ushort)second;
        data[67] = 12;

        var reading = _readingService.CreateLiveReading(data, device);

        Assert.Equal(7, reading.Bins[0]);
        Assert.Equal(24, reading.Bins.Count);
        Assert.Equal(60, reading.Rdgs[device.Settings.Sensors[0]]);
        Assert.Equal(45.67, reading.Rdgs[device.Settings.Sensors[2]]);
        Assert.Equal(12.5, reading.Rdgs[device.Settings.Sensors[4]]);
        Assert.Equal(12, reading.Rdgs[device.Settings.Sensors[19]]);
        Assert.Equal(23, reading.Rdgs.Count);

        // 40000 would scale to 400, but the reading holds 0 instead.
        data[35] = 40000;
        Assert.Equal(0, _readingService.CreateLiveReading(data, device).Rdgs[device.Settings.Sensors[2]]);
    }

    [Fact]
    public void ConvertMinsToString_ShowsHoursOnlyWhenThereAreAny()
    {
        // 90 minutes splits into 1 hr and 30 mins, while anything under 60 has no hour part.
        Assert.Equal("45 mins", Utilities.ConvertMinsToString("45"));
        Assert.Equal("1 hr 30 mins", Utilities.ConvertMinsToString("90"));
    }

    [Fact]
    public void CreateLiveChart_BuildsOnlyTheSelectedTraces_AndNoneForADeviceWithNoReadingsYet()
    {
        var chartService = new ChartService(NullLogger<ChartService>.Instance);
        var device = new Device("AX1234");
        // Offset 4 with only the first flag set asks for the PM 1 trace alone, and a device with
        // no history gives no trace at all.
        Assert.Empty(chartService.CreateLiveChart(device.ReadingHistory, device, 4, true, false, false, false));

        // Five values from offset 4, so traces B to D would read past the end.
        device.ReadingHistory.Add(new Reading(DateTime.UtcNow, [], new[] { "Temp", "RH", "Flow", "Status", "PM 1" }.ToDictionary(name => name, _ => 12.5)));
        var trace = Assert.Single(chartService.CreateLiveChart(device.ReadingHistory, device, 4, true, false, false, false));
        Assert.Equal("AirXD AX1234 PM 1 ug/m3", trace.Name);
        Assert.Equal([12.5], trace.Y);
    }

    /// <summary>The 24 header lines of a .trx file, as the Trx test data holds them.</summary>
    internal static string[] TrxHeader() => TrxData.Text().Split('\r')[..24];
}
