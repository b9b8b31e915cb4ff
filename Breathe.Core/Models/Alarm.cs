/*
 * Records one alarm event for a device sensor, with the reading and the UTC-labelled start and end
 * of the event. Both filled constructors fix Units at PmUnits.ug, so a reading given in milligrams
 * must be converted first or Units changed after construction. The IDevice overload copies SerNo
 * and Name from the device and throws NullReferenceException if the device is null. The
 * parameterless constructor leaves Units at its default, which is also ug, and the times at
 * DateTime.MinValue.
 */
using System;
using Breathe.Core.Enums;
using Breathe.Core.Interfaces;
using MongoDB.Bson;

namespace Breathe.Core.Models;

public class Alarm : IAlarm
{
    public Alarm()
    {
        Id = new ObjectId();
        Name = string.Empty;
        SerNo = string.Empty;
        Sensor = string.Empty;
    }

    public Alarm(IDevice device, string sensor, DateTime startTime, DateTime endTime, double reading)
    {
        Id = new ObjectId();
        SerNo = device.SerNo;
        Name = device.Name;
        Sensor = sensor;
        // SpecifyKind marks both times as UTC without converting them, so the ticks given are kept
        // as they are.
        StartTime = DateTime.SpecifyKind(startTime, DateTimeKind.Utc);
        EndTime = DateTime.SpecifyKind(endTime, DateTimeKind.Utc);
        Rdg = reading;
        Units = PmUnits.ug;
    }

    public Alarm(string serNo, string name, string sensor, DateTime startTime, DateTime endTime, double reading)
    {
        Id = new ObjectId();
        SerNo = serNo;
        Name = name;
        Sensor = sensor;
        StartTime = DateTime.SpecifyKind(startTime, DateTimeKind.Utc);
        EndTime = DateTime.SpecifyKind(endTime, DateTimeKind.Utc);
        Rdg = reading;
        Units = PmUnits.ug;
    }

    public DateTime EndTime { get; set; }
    public DateTime StartTime { get; set; }
    public ObjectId Id { get; set; }
    public string Name { get; set; }
    public string SerNo { get; set; }
    public double Rdg { get; set; }
    public string Sensor { get; set; }
    public PmUnits Units { get; set; }
}
