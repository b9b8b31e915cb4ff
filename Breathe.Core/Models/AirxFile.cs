/*
 * Stores the metadata of one imported file in a form that can be kept as a document keyed by
 * ObjectId. The parameterless constructor leaves every collection and string non-null, so code
 * reading a loaded or blank instance can enumerate or compare without null checks. The full
 * constructor is for a new import: it stamps Inserted with the current UTC time and starts with
 * empty anomaly and stats collections for later steps to fill. Neither constructor sets StartTime
 * or EndTime, so they stay at DateTime.MinValue until assigned, and the parameterless one leaves
 * Date and Inserted the same way.
 */
using System;
using System.Collections.Generic;
using Breathe.Core.BaseInterfaces;
using Breathe.Core.Interfaces;
using MongoDB.Bson;

namespace Breathe.Core.Models;

public class AirxFile : IAirxFile
{
    public AirxFile()
    {
        Id = new ObjectId();
        MlAnomalyPoints = new Dictionary<DateTime, double>();
        Stats = new Dictionary<string, double>();
        Alarms = new Dictionary<string, double>();
        Filename = string.Empty;
        SerNo = string.Empty;
        Name = string.Empty;
    }

    public AirxFile(string serialNumber, DateTime fileDate, double latitude, double longitude, string fileTitle,
        Dictionary<string, double> alarms)
    {
        Id = new ObjectId();
        SerNo = serialNumber;
        // SpecifyKind only relabels the value as UTC without shifting its ticks, so a local time
        // passed in keeps its clock reading.
        Date = DateTime.SpecifyKind(fileDate, DateTimeKind.Utc);
        Latitude = latitude;
        Longitude = longitude;
        Filename = fileTitle;
        // The caller's dictionary is stored itself, so later changes by either side show in both.
        Alarms = alarms;
        Name = string.Empty;
        Inserted = DateTime.UtcNow;
        MlAnomalyPoints = new Dictionary<DateTime, double>();
        Stats = new Dictionary<string, double>();
    }

    public Dictionary<string, double> Alarms { get; set; }
    public DateTime Date { get; set; }
    public DateTime EndTime { get; set; }
    public DateTime Inserted { get; set; }
    public string Filename { get; set; }
    public ObjectId Id { get; set; }
    public string SerNo { get; set; }
    public string Name { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public bool IsSelected { get; set; }
    public Dictionary<DateTime, double> MlAnomalyPoints { get; set; }
    public Dictionary<string, double> Stats { get; set; }
    public DateTime StartTime { get; set; }
}
