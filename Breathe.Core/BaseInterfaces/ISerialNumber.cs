/*
 * Contract for a model that carries a device serial number.
 */
namespace Breathe.Core.BaseInterfaces;

public interface ISerialNumber
{
    public string SerNo { get; set; }
}
