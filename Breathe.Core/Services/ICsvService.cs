/*
 * Imports a CSV file, given as a string and a title, into an ImportStatus, and exports a device's
 * readings for chosen sensors.
 */
using Breathe.Core.Interfaces;
using Breathe.Core.Models;

namespace Breathe.Core.Services
{
    public interface ICsvService
    {
        Task<ImportStatus> ProcessCsvFileAsync(string file, string fileTitle);
        bool Export(IDevice device, List<string> sensors, List<IReading> readings);
    }
}
