/*
 * Describes one imported data file: its device serial number, name, position and selection state
 * from the base interfaces, plus alarm levels, stats and the file's time span. MlAnomalyPoints
 * maps a timestamp to the value flagged at that moment.
 */
using System;
using System.Collections.Generic;
using Breathe.Core.BaseInterfaces;

namespace Breathe.Core.Interfaces;

public interface IAirxFile : IId, ISerialNumber, IName, IGps, ISelected
{
    public Dictionary<string, double> Alarms { get; set; }
    public DateTime Date { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public DateTime Inserted { get; set; }
    public string Filename { get; set; }
    public Dictionary<DateTime, double> MlAnomalyPoints { get; set; }
    public Dictionary<string, double> Stats { get; set; }
}
