/*
 * Contract for a model that records a position as latitude and longitude.
 */
namespace Breathe.Core.BaseInterfaces;

public interface IGps
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
}
