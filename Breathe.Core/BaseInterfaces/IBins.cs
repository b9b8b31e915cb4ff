/*
 * Contract for a model that holds a list of unsigned 16-bit bin counts.
 */
using System.Collections.Generic;

namespace Breathe.Core.BaseInterfaces;

public interface IBins
{
    public List<ushort> Bins { get; set; }
}
