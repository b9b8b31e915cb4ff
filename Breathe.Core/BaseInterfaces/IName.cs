/*
 * Contract for a model that carries a display name string.
 */
namespace Breathe.Core.BaseInterfaces;

public interface IName
{
    public string Name { get; set; }
}
