/*
 * Drives a single Modbus client. Connect sets it up from a device's serial or TCP settings and
 * opens the link; the read and write methods then move fixed blocks of coils and registers
 * starting at address 0; Disconnect closes the link and clears the endpoint. The client is one
 * shared field, so work for different devices has to go through connect, transfer and disconnect
 * in turn, and any client setting the next Connect does not overwrite is carried over. Connect
 * reports failure as (false, message), while the read and write methods log and rethrow.
 */
using Breathe.Core.BaseInterfaces;
using Breathe.Core.Interfaces;
using Microsoft.Extensions.Logging;
using TrolexModbus;
using System;
using Breathe.Core.Services;

namespace Breathe.Infrastructure.Services;

public class ModbusService(ILogger<ModbusService> logger) : IModbusService
{
    /// <summary>
    /// Created once per service and reused for every device. Reset clears only the IP address, port
    /// and serial port, so the other settings stay from the previous device.
    /// </summary>
    private readonly ModbusClient _modbusClient = new();
    /// <summary>
    /// Block sizes read on each call, all counted from StartRegister.
    /// </summary>
    private const int DeviceSettingsCoilRegisterCount = 18;
    private const int DeviceSettingsHoldingRegisterCount = 25;
    private const int LiveReadingRegisterCount = 71;
    private const int StartRegister = 0;

    /// <summary>
    /// If the protocol is neither Serial nor Ethernet, neither block runs and Connect opens the
    /// client with whatever settings it already holds.
    /// </summary>
    public (bool, string) Connect(IDevice device)
    {
        try
        {
            //Set up comms for RS485
            if (device.Protocol == Core.Enums.CommsProtocol.Serial)
            {
                _modbusClient.SerialPort = device.ComPort;
                // Serial framing is fixed at even parity and one stop bit; only the port, baud
                // rate and slave id come from the device.
                _modbusClient.Parity = System.IO.Ports.Parity.Even;
                _modbusClient.StopBits = System.IO.Ports.StopBits.One;
                _modbusClient.ConnectionTimeout = 2000;
                // Convert.ToByte throws for a slave id outside 0–255; the catch turns that into a
                // (false, message) result.
                _modbusClient.UnitIdentifier = Convert.ToByte(device.SlaveId);
                _modbusClient.BaudRate = device.BaudRate;
                _modbusClient.NumberOfRetries = 1;
            }

            //Set up comms for TCP
            if (device.Protocol == Core.Enums.CommsProtocol.Ethernet)
            {
                _modbusClient.IPAddress = device.IpAddress;
                _modbusClient.Port = device.PortNumber;
                _modbusClient.UnitIdentifier = Convert.ToByte(device.SlaveId);
                _modbusClient.ConnectionTimeout = 1000;
                _modbusClient.NumberOfRetries = 1;
            }

            _modbusClient.Connect();

            return (true, string.Empty);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, nameof(Connect));
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Reset runs only after a successful disconnect; if the disconnect throws, the old endpoint
    /// stays set.
    /// </summary>
    public bool Disconnect()
    {
        try
        {
            _modbusClient.Disconnect();
            Reset();
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, nameof(Disconnect));
            throw;
        }
    }

    public ushort[] GetLiveReading()
    {
        try
        {
            //Get the details
            var reading = _modbusClient.ReadInputRegisters(StartRegister, LiveReadingRegisterCount);
            return reading;

        }
        catch (Exception ex)
        {
            logger.LogError(ex, nameof(GetLiveReading));
            throw;
        }
    }

    public bool[] GetSettingsFromCoilRegisters()
    {
        try
        {
            var settings = _modbusClient.ReadCoils(StartRegister, DeviceSettingsCoilRegisterCount);
            return settings;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, nameof(GetSettingsFromCoilRegisters));
            throw;
        }
    }

    public ushort[] GetSettingsFromHoldingRegisters()
    {
        try
        {
            var settings = _modbusClient.ReadHoldingRegisters(StartRegister, DeviceSettingsHoldingRegisterCount);
            return settings;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, nameof(GetSettingsFromHoldingRegisters));
            throw;
        }
    }

    /// <summary>
    /// Writes one coil per call at addresses 0 to n−1, so 18 settings mean 18 writes. A failure
    /// partway through leaves the earlier coils already written.
    /// </summary>
    public bool SaveDeviceSettingsToCoilRegisters(bool[] settings)
    {
        try
        {
            var index = 0;
            foreach (var setting in settings)
            {
                _modbusClient.WriteSingleCoil(index, setting);
                index++;
            }

            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, nameof(SaveDeviceSettingsToCoilRegisters));
            throw;
        }
    }

    public bool SaveDeviceSettingsToHoldingRegisters(ushort[] settings)
    {
        try
        {
            // A single write starting at address 0; the length of the array sets how many
            // registers are written.
            _modbusClient.WriteMultipleRegisters(StartRegister, settings);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, nameof(SaveDeviceSettingsToHoldingRegisters));
            throw;
        }
    }

    private void Reset()
    {
        _modbusClient.IPAddress = null;
        _modbusClient.Port = 0;
        _modbusClient.SerialPort = null;
    }
}
