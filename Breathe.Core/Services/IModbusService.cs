/*
 * Wraps a single Modbus connection. Connect takes a device and returns a flag with a string. The
 * register calls name no device, so Connect must come first. Reads and writes use raw ushort
 * holding-register arrays and bool coil arrays.
 */
using Breathe.Core.Interfaces;

namespace Breathe.Core.Services
{
    public interface IModbusService
    {
        (bool, string) Connect(IDevice device);
        bool Disconnect();
        ushort[] GetSettingsFromHoldingRegisters();
        ushort[] GetLiveReading();
        bool[] GetSettingsFromCoilRegisters();
        bool SaveDeviceSettingsToHoldingRegisters(ushort[] settings);
        bool SaveDeviceSettingsToCoilRegisters(bool[] settings);
    }
}
