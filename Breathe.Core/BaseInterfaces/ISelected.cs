/*
 * Contract for a model that can be marked selected, such as in a list.
 */
namespace Breathe.Core.BaseInterfaces;

public interface ISelected
{
    public bool IsSelected { get; set; }
}
