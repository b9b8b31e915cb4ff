/*
 * One timestamped sample: per-sensor values in Rdgs plus the raw particle bin counts. Alarm states
 * are stored in the same dictionary as readings rather than in a separate one.
 */
using System;
using System.Collections.Generic;
using Breathe.Core.BaseInterfaces;
using Breathe.Core.Interfaces;
using MongoDB.Bson;

namespace Breathe.Core.Models;

public class Reading : IReading
{
    public Reading()
    {
        Id = new ObjectId();
        Rdgs = new Dictionary<string, double>();
        Bins = new List<ushort>();
    }

    public Reading(DateTime timestamp, List<ushort> bins, Dictionary<string, double> readings,
        Dictionary<string, double> alarms = null)
    {
        Id = new ObjectId();
        // Relabels the timestamp as UTC without shifting it.
        Ts = DateTime.SpecifyKind(timestamp, DateTimeKind.Utc);
        Bins = bins;
        // The caller's dictionary is stored itself, so the alarm entries added below also appear
        // in the caller's readings dictionary.
        Rdgs = readings;

        // Each alarm key gets " alarm" appended, so "PM10" becomes "PM10 alarm". Add throws
        // ArgumentException if that key is already present in readings.
        if (alarms != null)
            foreach (var alarm in alarms)
                Rdgs.Add(alarm.Key + " alarm", alarm.Value);
    }

    public Dictionary<string, double> Rdgs { get; set; }
    public DateTime Ts { get; set; }
    public ObjectId Id { get; set; }
    public List<ushort> Bins { get; set; }
}
