/*
 * Reports the outcome for one named file after an import attempt.
 */
using Breathe.Core.BaseInterfaces;
using Breathe.Core.Enums;

namespace Breathe.Core.Models;

public class ImportStatus : IImportStatus
{
    public ImportStatus(Status status, string filename)
    {
        Status = status;
        Filename = filename;
    }

    public Status Status { get; set; }
    public string Filename { get; set; }
}
