/*
 * Application settings: a logging interval, a database connection string, and named logging
 * intervals.
 */
using System.Collections.Generic;
using Breathe.Core.Interfaces;

namespace Breathe.Core.Models;

public class AppSettings : IAppSettings
{
    public int LoggingInterval { get; set; }
    public string ConnectionString { get; set; } = string.Empty;
    public Dictionary<string, int> LoggingIntervals { get; set; } = new();

    public AppSettings()
    {
    }
}
