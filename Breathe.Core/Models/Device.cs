/*
 * Holds one monitor's identity, serial and network connection settings, map position, alarm and
 * display state as plain mutable properties, with no behaviour of its own. All three constructors
 * give every property a non-null starting value and begin the device as Offline. They differ only
 * in the serial number, the model and how Settings is built. Name is fixed at construction from
 * the model and serial number and is not updated when either changes later.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using Breathe.Core.Enums;
using Breathe.Core.Interfaces;
using MongoDB.Bson;

namespace Breathe.Core.Models;

/// <summary>
/// A monitor together with its connection, location, alarm and display state.
/// </summary>
public class Device : IDevice
{
    /// <summary>
    /// Fills every property with the same defaults as the other constructors, with SerNo left
    /// empty.
    /// </summary>
    public Device()
    {
        // This is the all-zero ObjectId, so two new devices share an Id until one is set.
        Id = new ObjectId();
        Settings = new DeviceSettings();
        // Added and LastSeen each read the clock separately, so they can differ by a tiny amount.
        Added = DateTime.UtcNow;
        SerNo = string.Empty;
        // SerNo is still empty at this point, so the name comes out as "AirXD " with a trailing
        // space.
        Name = $"{Enums.Models.AirXD} {SerNo}";
        Model = Enums.Models.AirXD;
        Location = "N/A";
        Protocol = CommsProtocol.Offline;
        LastSeen = DateTime.UtcNow;
        Color = "green";
        ComPort = string.Empty;
        // BaudRate and SlaveId are set again further down, and the later values win.
        BaudRate = 115200;
        SlaveId = 1;
        Latitude = 0.0;
        Longitude = 0.0;
        // The default IP address and Modbus TCP port 502 are in place even while the protocol is
        // Offline.
        IpAddress = "192.168.0.1";
        PortNumber = 502;
        BaudRate = 115200;
        SlaveId = 1;
        Parity = Parity.Even;
        IsSelected = false;
        // Each device gets its own reading, history list and alarm dictionary, so adding to one
        // device's collections never touches another's.
        LatestReading = new Reading();
        ReadingHistory = new List<Reading>();
        LiveAlarms = new Dictionary<string, double>();
        MaxReading = 0.0;
        SendEmailAlerts = false;
        EmailAddress = string.Empty;
        Marker = "Balloon";
        Tooltip = string.Empty;
    }

    /// <summary>
    /// Uses the same defaults as the parameterless constructor, but with a serial number the name
    /// has no trailing space: "A12" gives "AirXD A12".
    /// </summary>
    public Device(string serialNumber)
    {
        Id = new ObjectId();
        Settings = new DeviceSettings();
        Added = DateTime.UtcNow;
        SerNo = serialNumber;
        Name = $"{Enums.Models.AirXD} {serialNumber}";
        Model = Enums.Models.AirXD;
        Location = "N/A";
        Protocol = CommsProtocol.Offline;
        LastSeen = DateTime.UtcNow;
        Color = "green";
        ComPort = string.Empty;
        BaudRate = 115200;
        SlaveId = 1;
        Latitude = 0.0;
        Longitude = 0.0;
        IpAddress = "192.168.0.1";
        PortNumber = 502;
        Parity = Parity.Even;
        IsSelected = false;
        LatestReading = new Reading();
        ReadingHistory = new List<Reading>();
        LiveAlarms = new Dictionary<string, double>();
        MaxReading = 0.0;
        SendEmailAlerts = false;
        EmailAddress = string.Empty;
        Marker = "Balloon";
        Tooltip = string.Empty;
    }

    /// <summary>
    /// The model feeds both Model and Name, so a model value M with serial "7" gives the name "M
    /// 7".
    /// </summary>
    public Device(string serialNumber, Enums.Models model, string firmwareVersion, string lastService, string nextService,
        List<string> sensorNames)
    {
        Id = new ObjectId();
        // Only this constructor passes arguments to DeviceSettings; the others use its
        // parameterless form.
        Settings = new DeviceSettings(firmwareVersion, lastService, nextService, sensorNames);
        SerNo = serialNumber;
        Name = $"{model} {serialNumber}";
        Model = model;
        Location = "N/A";
        Protocol = CommsProtocol.Offline;
        Added = DateTime.UtcNow;
        LastSeen = DateTime.UtcNow;
        Color = "green";
        ComPort = string.Empty;
        BaudRate = 115200;
        SlaveId = 1;
        Latitude = 0.0;
        Longitude = 0.0;
        IpAddress = "192.168.0.1";
        PortNumber = 502;
        Parity = Parity.Even;
        IsSelected = false;
        LatestReading = new Reading();
        ReadingHistory = new List<Reading>();
        LiveAlarms = new Dictionary<string, double>();
        MaxReading = 0.0;
        SendEmailAlerts = false;
        EmailAddress = string.Empty;
        Marker = "Balloon";
        Tooltip = string.Empty;
    }

    public string Color { get; set; }
    public DateTime LastSeen { get; set; }
    public string Location { get; set; }
    public Enums.Models Model { get; set; }
    public DateTime Added { get; set; }
    public DeviceSettings Settings { get; set; }
    public ObjectId Id { get; set; }
    /// <summary>
    /// SerNo and Name are separate values; setting SerNo after construction leaves Name showing the
    /// old serial number.
    /// </summary>
    public string SerNo { get; set; }
    public string Name { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    /// <summary>
    /// Serial fields (BaudRate, ComPort, Parity, SlaveId) and network fields (IpAddress,
    /// PortNumber) are all kept, whatever Protocol is set to.
    /// </summary>
    public int BaudRate { get; set; }
    public string ComPort { get; set; }
    public string IpAddress { get; set; }
    public Parity Parity { get; set; }
    public int PortNumber { get; set; }
    public CommsProtocol Protocol { get; set; }
    public int SlaveId { get; set; }
    public bool IsSelected { get; set; }
    public Reading LatestReading { get; set; }
    public Dictionary<string, double> LiveAlarms { get; set; }
    public List<Reading> ReadingHistory { get; set; }
    public double MaxReading { get; set; }
    public bool SendEmailAlerts { get; set; }
    public string EmailAddress { get; set; }
    public string Marker { get; set; }
    public string Tooltip { get; set; }
}
