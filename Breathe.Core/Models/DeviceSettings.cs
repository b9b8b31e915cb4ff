/*
 * Holds the full configuration of one device: two alarm channels (A and B), each with an enable,
 * latch, mute, status and threshold; two 4-20 channels with scaling; four PM values; units, byte
 * order and serial link settings; and relay overrides. Both constructors assign the same defaults
 * to every field except the sensor list, firmware version and service dates, so a change to a
 * default must be made in both. The parameterless constructor stamps both service dates with the
 * current UTC time and starts with an empty sensor list. MemoryModuleFitted is set by neither
 * constructor and stays false.
 */
using System;
using System.Collections.Generic;
using Breathe.Core.Enums;
using Breathe.Core.Helpers;
using Breathe.Core.Interfaces;

namespace Breathe.Core.Models;

public class DeviceSettings : IDeviceSettings
{
    public DeviceSettings()
    {
        // Gets its own fresh 24-entry label list from Utilities, so edits to one instance's
        // BinSizes do not reach another instance.
        BinSizes = Utilities.GenerateBinSizes();
        Sensors = new List<string>();
        HardwareVersion = "1.0.0";
        FirmwareVersion = "1.0.0";
        // Kept as text in "yyyy-MM-dd HH:mm:ss" form, in UTC, with no time zone marker in the
        // string.
        LastService = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        NextService = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        AlarmA = string.Empty;
        AlarmAEnabled = false;
        AlarmALatch = false;
        AlarmAMute = false;
        AlarmAThreshold = 0;
        AlarmAStatus = false;
        AlarmB = string.Empty;
        AlarmBEnabled = false;
        AlarmBLatch = false;
        AlarmBMute = false;
        AlarmBThreshold = 0;
        AlarmBStatus = false;
        AverageATimespan = 0;
        AverageBTimespan = 0;
        FourToTwentyA = string.Empty;
        FourToTwentyAEnabled = false;
        FourToTwentyAScaling = 0;
        FourToTwentyB = string.Empty;
        FourToTwentyBEnabled = false;
        FourToTwentyBScaling = 0;
        PmA = 0.0;
        PmB = 0.0;
        PmC = 0.0;
        PmD = 0.0;
        Units = PmUnits.ug;
        TopCapStatus = false;
        TspExtendedRange = false;
        // Little is set on purpose; the enum's own default would be Big.
        Endian = Endian.Little;
        // Serial defaults: slave address 1 and 115200 baud.
        SlaveId = 1;
        ParticleDensity = 1.65;
        MacAddress = string.Empty;
        BaudRate = 115200;
        ByteSwap = false;
        RelayAOverride = false;
        RelayBOverride = false;
    }

    /// <summary>
    /// Takes service dates as ready-made strings; they are not checked against the format the other
    /// constructor writes.
    /// </summary>
    public DeviceSettings(string firmwareVersion, string lastService, string nextService, List<string> sensorNames)
    {
        BinSizes = Utilities.GenerateBinSizes();
        // Keeps the caller's list itself, so later changes by either side show in both.
        Sensors = sensorNames;
        HardwareVersion = "1.0.0";
        FirmwareVersion = firmwareVersion;
        LastService = lastService;
        NextService = nextService;
        AlarmA = string.Empty;
        AlarmAEnabled = false;
        AlarmALatch = false;
        AlarmAMute = false;
        AlarmAThreshold = 0;
        AlarmAStatus = false;
        AlarmB = string.Empty;
        AlarmBEnabled = false;
        AlarmBLatch = false;
        AlarmBMute = false;
        AlarmBThreshold = 0;
        AlarmBStatus = false;
        AverageATimespan = 0;
        AverageBTimespan = 0;
        FourToTwentyA = string.Empty;
        FourToTwentyAEnabled = false;
        FourToTwentyAScaling = 0;
        FourToTwentyB = string.Empty;
        FourToTwentyBEnabled = false;
        FourToTwentyBScaling = 0;
        PmA = 0.0;
        PmB = 0.0;
        PmC = 0.0;
        PmD = 0.0;
        Units = PmUnits.ug;
        TopCapStatus = false;
        TspExtendedRange = false;
        Endian = Endian.Little;
        SlaveId = 1;
        ParticleDensity = 1.65;
        MacAddress = string.Empty;
        BaudRate = 115200;
        ByteSwap = false;
        RelayAOverride = false;
        RelayBOverride = false;
    }

    public string AlarmA { get; set; }
    public bool AlarmAEnabled { get; set; }
    public bool AlarmALatch { get; set; }
    public bool AlarmAMute { get; set; }
    public bool AlarmAStatus { get; set; }
    /// <summary>
    /// Thresholds, averaging spans and scaling values are ushort, so the device side limits them to
    /// 0 to 65535.
    /// </summary>
    public ushort AlarmAThreshold { get; set; }
    public string AlarmB { get; set; }
    public bool AlarmBEnabled { get; set; }
    public bool AlarmBLatch { get; set; }
    public bool AlarmBMute { get; set; }
    public bool AlarmBStatus { get; set; }
    public ushort AlarmBThreshold { get; set; }
    public ushort AverageATimespan { get; set; }
    public ushort AverageBTimespan { get; set; }
    public string FourToTwentyA { get; set; }
    public bool FourToTwentyAEnabled { get; set; }
    public ushort FourToTwentyAScaling { get; set; }
    public string FourToTwentyB { get; set; }
    public bool FourToTwentyBEnabled { get; set; }
    public ushort FourToTwentyBScaling { get; set; }
    public bool MemoryModuleFitted { get; set; }
    public double PmA { get; set; }
    public double PmB { get; set; }
    public double PmC { get; set; }
    public double PmD { get; set; }
    public PmUnits Units { get; set; }
    public bool TopCapStatus { get; set; }
    public bool TspExtendedRange { get; set; }
    public Endian Endian { get; set; }
    public int SlaveId { get; set; }
    public double ParticleDensity { get; set; }
    /// <summary>
    /// Each label lines up by position with a bin in a Reading's Bins list.
    /// </summary>
    public List<string> BinSizes { get; set; }
    public List<string> Sensors { get; set; }
    public string FirmwareVersion { get; set; }
    public string HardwareVersion { get; set; }
    public string MacAddress { get; set; }
    public string LastService { get; set; }
    public string NextService { get; set; }
    public int BaudRate { get; set; }
    public bool ByteSwap { get; set; }
    public bool RelayAOverride { get; set; }
    public bool RelayBOverride { get; set; }
}
