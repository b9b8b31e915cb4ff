/*
 * Code-behind for the alarms page. On initialisation it connects to the database, loads all
 * devices and fills the sensor list from every device. When the device selection changes, the
 * sensor list narrows to the sensors of the selected devices, found by matching serial numbers.
 * Fetching alarms queries the alarm service for every selected device and sensor pair within the
 * date range and joins the results. Each method catches exceptions, logs them under its own name
 * and shows an error toast instead of rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Breathe.Core.BaseInterfaces;
using Breathe.Core.Interfaces;
using Breathe.Core.Repositories;
using Breathe.Core.Services;
using Breathe.Blazor.Shared;
using Blazored.Toast.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace Breathe.Blazor.Pages
{
    [Layout(typeof(MainLayout))]
    [Route("/alarms")]
    public partial class Alarms
    {
        [Inject]
        private ILogger<Alarms> logger { get; set; }

        [Inject]
        private IGenericRepository genericRepository { get; set; }
        
        [Inject]
        private IToastService toastService { get; set; }
        
        [Inject]
        private IDeviceService deviceService { get; set; }
        
        [Inject]
        private IAlarmService alarmService { get; set; }
        
        private List<IDevice> devices = new List<IDevice>();
        private List<IAlarm> alarms = new List<IAlarm>();
        /// <summary>
        /// Holds serial numbers, matched against IDevice.SerNo and passed as serNo to the alarm
        /// queries.
        /// </summary>
        private List<string> selectedDevices = new List<string>();
        private List<string> sensors = new List<string>();
        private List<string> selectedSensors = new List<string>();
        /// <summary>
        /// The default window is the last 24 hours, taken once when the component is created.
        /// </summary>
        private DateTime startDate = DateTime.Now.AddDays(-1);
        private DateTime endDate = DateTime.Now;
        
        protected override async Task OnInitializedAsync()
        {
            try
            {
                alarms = new List<IAlarm>();
                await GetDevicesAsync();
            }
            catch (Exception e)
            {
                logger.LogError(e, nameof(OnInitializedAsync));
                toastService.ShowError("An error has occurred: " + e.Message);
            }
        }
        
        private void DeviceSelectionChanged()
        {
            try
            {
                var usedDevices = new List<IDevice>();
                // With no selection, usedDevices stays empty, so the sensors come from an empty
                // device list rather than from all devices.
                if (selectedDevices?.Count > 0)
                {
                    foreach (var selectedDevice in selectedDevices)
                    {
                        foreach (var device in devices)
                        {
                            if (device.SerNo == selectedDevice)
                            {
                                usedDevices.Add(device);
                                // Only the first device with a matching serial is added, and a
                                // selected serial with no match adds nothing.
                                break;
                            }
                        }
                    }
                }

                sensors = deviceService.GetSensorsForDevices(usedDevices);
            }
            catch (Exception e)
            {
                logger.LogError(e, nameof(DeviceSelectionChanged));
                toastService.ShowError("An error has occurred: " + e.Message);
            }
        }
        
        private async Task GetDevicesAsync()
        {
            try
            {
                var connected = genericRepository.ConnectToDatabase();
                if (!connected)
                {
                    // A failed connection returns without a toast, leaving devices and sensors
                    // empty.
                    return;
                }
                
                var devs = await deviceService.GetAllAsync();
                devices = new List<IDevice>(devs);
                
                // Before any selection is made, the sensor list covers all devices.
                sensors = deviceService.GetSensorsForDevices(devices);
            }
            catch (Exception e)
            {
                logger.LogError(e, nameof(GetDevicesAsync));
                toastService.ShowError("An error has occurred: " + e.Message);
            }
        }
        
        private async Task GetAlarms()
        {
            try
            {
                // Cleared first, so a failure partway through leaves only the alarms gathered
                // before it.
                alarms = new List<IAlarm>();
                
                foreach (var serNo in selectedDevices)
                {
                    foreach (var deviceSensor in selectedSensors)
                    {
                        // Makes one awaited call per device and sensor pair, run one after
                        // another. For example, 2 devices and 3 sensors give 6 queries, appended
                        // in device-then-sensor order.
                        alarms.AddRange(await alarmService.GetAlarmsForSensorBetweenDatesAsync(serNo, deviceSensor, startDate, endDate));
                    }
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, nameof(GetAlarms));
                toastService.ShowError("An error has occurred: " + e.Message);
            }
        }
    }
}
