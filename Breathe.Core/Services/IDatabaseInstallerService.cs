/*
 * Installs the database for each platform: Windows has separate download and install steps, while
 * Mac has one asynchronous step.
 */
namespace Breathe.Core.Services
{
    public interface IDatabaseInstallerService
    {
        Task<bool> WindowsDownloadDatabaseAsync();
        bool WindowsInstallDatabase();
        Task<bool> MacInstallDatabaseAsync();
    }
}
