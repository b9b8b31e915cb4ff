/*
 * Pairs an import outcome from the Status enum with the file name it concerns.
 */
using Breathe.Core.Enums;

namespace Breathe.Core.BaseInterfaces;

public interface IImportStatus
{
    public Status Status { get; set; }
    public string Filename { get; set; }
}
