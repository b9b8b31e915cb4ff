/*
 * Particulate concentration units: micrograms or milligrams, with ug as default (zero).
 */
namespace Breathe.Core.Enums;

public enum PmUnits
{
    ug,
    mg
}
