/*
 * Describes one timestamped reading: Rdgs holds string-keyed double values and Ts holds its time,
 * with bin data from IBins.
 */
using Breathe.Core.BaseInterfaces;

namespace Breathe.Core.Interfaces
{
    public interface IReading : IId, IBins
    {
        Dictionary<string, double> Rdgs { get; set; }
        DateTime Ts { get; set; }
    }
}
