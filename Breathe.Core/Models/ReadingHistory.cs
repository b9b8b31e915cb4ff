/*
 * One history point for a device: its serial number, name, a UTC-labelled timestamp, and the
 * highest reading for that point. The parameterless constructor leaves Timestamp at
 * DateTime.MinValue and Rdg at 0.
 */
using System;
using Breathe.Core.Enums;
using Breathe.Core.Interfaces;
using MongoDB.Bson;

namespace Breathe.Core.Models;

public class ReadingHistory : IReadingHistory
{
    public ReadingHistory()
    {
        Id = new ObjectId();
        SerNo = string.Empty;
        Name = string.Empty;
    }

    public ReadingHistory(string serialNumber, string name, DateTime date, double maxReading)
    {
        Id = new ObjectId();
        SerNo = serialNumber;
        Name = name;
        // SpecifyKind marks the date as UTC without converting its ticks.
        Timestamp = DateTime.SpecifyKind(date, DateTimeKind.Utc);
        Rdg = maxReading;
    }

    public ObjectId Id { get; set; }
    public double Rdg { get; set; }
    public string SerNo { get; set; }
    public DateTime Timestamp { get; set; }
    public string Name { get; set; }
}
