/*
 * Mirrors a device's configuration. It has two alarms (A and B) and two 4–20 channels, each built
 * as a parallel group of name, enable and tuning members, plus units, byte order, serial-link and
 * identity details. The ushort and bool members share the types of the holding-register and coil
 * arrays that IModbusService reads and writes. IDeviceService offers a validity check over the
 * whole contract.
 */
using Breathe.Core.Enums;

namespace Breathe.Core.Interfaces
{
    public interface IDeviceSettings
    {
        /// <summary>
        /// Each alarm A member has a B counterpart below with the same type, so a change to one
        /// group usually needs a matching change to the other.
        /// </summary>
        string AlarmA { get; set; }
        bool AlarmAEnabled { get; set; }
        bool AlarmALatch { get; set; }
        bool AlarmAMute { get; set; }
        bool AlarmAStatus { get; set; }
        /// <summary>
        /// As a ushort, the threshold holds only whole numbers from 0 to 65535; the B threshold and
        /// the timespan and scaling members share this range.
        /// </summary>
        ushort AlarmAThreshold { get; set; }
        string AlarmB { get; set; }
        bool AlarmBEnabled { get; set; }
        bool AlarmBLatch { get; set; }
        bool AlarmBMute { get; set; }
        bool AlarmBStatus { get; set; }
        ushort AlarmBThreshold { get; set; }
        ushort AverageATimespan { get; set; }
        ushort AverageBTimespan { get; set; }
        string FourToTwentyA { get; set; }
        bool FourToTwentyAEnabled { get; set; }
        ushort FourToTwentyAScaling { get; set; }
        string FourToTwentyB { get; set; }
        bool FourToTwentyBEnabled { get; set; }
        ushort FourToTwentyBScaling { get; set; }
        bool MemoryModuleFitted { get; set; }
        double PmA { get; set; }
        double PmB { get; set; }
        double PmC { get; set; }
        double PmD { get; set; }
        PmUnits Units { get; set; }
        bool TopCapStatus { get; set; }
        bool TspExtendedRange { get; set; }
        /// <summary>
        /// Endian and ByteSwap are separate members, so byte order and byte swapping are set
        /// independently.
        /// </summary>
        Endian Endian { get; set; }
        int SlaveId { get; set; }
        double ParticleDensity { get; set; }
        List<string> BinSizes { get; set; }
        List<string> Sensors { get; set; }
        string FirmwareVersion { get; set; }
        string HardwareVersion { get; set; }
        string MacAddress { get; set; }
        string LastService { get; set; }
        string NextService { get; set; }
        int BaudRate { get; set; }
        bool RelayAOverride { get; set; }
        bool RelayBOverride { get; set; }
        bool ByteSwap { get; set; }
    }
}
