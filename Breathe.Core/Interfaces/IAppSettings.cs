/*
 * Holds application-wide settings: a database connection string, one logging interval, and a
 * string-keyed map of further intervals.
 */
namespace Breathe.Core.Interfaces
{
    public interface IAppSettings
    {
        string ConnectionString { get; set; }
        int LoggingInterval { get; set; }
        Dictionary<string, int> LoggingIntervals { get; set; }
    }
}
