/*
 * Loads and saves the IAppSettings object synchronously, with Save returning a bool.
 */
using Breathe.Core.Interfaces;

namespace Breathe.Core.Services
{
    public interface IAppSettingsService
    {
        IAppSettings Get();
        bool Save(IAppSettings appSettings);
    }
}
