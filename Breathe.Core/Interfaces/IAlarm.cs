/*
 * An alarm event raised by a named device for one sensor, with the reading, the units and the time
 * span it covers.
 */
using System;
using Breathe.Core.BaseInterfaces;
using Breathe.Core.Enums;

namespace Breathe.Core.Interfaces;

public interface IAlarm : IId, IName, ISerialNumber, IBaseReading
{
    public string Sensor { get; set; }
    public DateTime EndTime { get; set; }
    public DateTime StartTime { get; set; }
    public PmUnits Units { get; set; }
}
