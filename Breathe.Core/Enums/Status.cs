/*
 * Result of importing a file: error, duplicate, or success.
 */
namespace Breathe.Core.Enums;

public enum Status
{
    Error,
    Duplicate,
    Success
}
