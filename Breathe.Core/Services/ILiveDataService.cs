/*
 * Runs live logging over devices added by object and removed by serial number. Logging is started
 * with an interval and stopped asynchronously. Results arrive through three events: updated
 * devices, triggered alarms and status strings.
 */
using Breathe.Core.Interfaces;

namespace Breathe.Core.Services
{
    public interface ILiveDataService
    {
        bool IsLogging { get; }
        Task<bool> StartAsync(int loggingInterval);
        Task<bool> StopAsync();
        bool Add(IDevice device);
        bool Remove(string serialNumber);
        List<IDevice> GetDevices();

        /// <summary>
        /// The events are nullable, so raising one needs a null check when no handler is attached.
        /// </summary>
        event EventHandler<List<IDevice>>? DataReceived;
        event EventHandler<List<IAlarm>>? AlarmTriggered;
        event EventHandler<List<string>>? StatusUpdate;
    }
}
