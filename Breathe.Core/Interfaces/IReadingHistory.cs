/*
 * Describes a timestamped reading record tagged with a device serial number and name.
 */
using Breathe.Core.BaseInterfaces;

namespace Breathe.Core.Interfaces
{
    public interface IReadingHistory : IId, ISerialNumber, IName, IBaseReading
    {
        DateTime Timestamp { get; set; }
    }
}
