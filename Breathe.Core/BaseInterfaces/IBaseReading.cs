/*
 * Contract for any model that carries a single numeric reading in Rdg.
 */
namespace Breathe.Core.BaseInterfaces;

public interface IBaseReading
{
    public double Rdg { get; set; }
}
