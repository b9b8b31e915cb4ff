using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Blazored.Modal;
using Blazored.Modal.Services;
using Blazored.Toast;
using Blazored.Toast.Configuration;
using Blazored.Toast.Services;
using Breathe.Blazor.Shared;
using Breathe.Core.Interfaces;
using Breathe.Core.Repositories;
using Breathe.Core.Services;
using Breathe.Blazor.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Plotly.Blazor;
using Plotly.Blazor.ConfigLib;
using Plotly.Blazor.LayoutLib;
using Plotly.Blazor.LayoutLib.YAxisLib;
using Breathe.Core.Enums;
using Breathe.Core.Helpers;

namespace Breathe.Blazor.Pages
{
    [Route("/dataanalysis")]
    [Layout(typeof(MainLayout))]
    public partial class DataAnalysis
    {
        public DataAnalysis()
        {
            // Both charts share this height.
            const int chartHeight = 600;

            // Plotly.Blazor charts.
            liveChartData = new List<ITrace>();

            liveChartConfig = new Config
            {
                Responsive = true,
                DisplayModeBar = DisplayModeBarEnum.True
            };

            liveChartLayout = new Layout
            {
                Height = chartHeight,
                YAxis = new List<YAxis>
                {
                    new YAxis
                    {
                        // This starting title holds only until the first chart refresh, when
                        // UpdateLiveChartAsync rewrites it from selectedUnits.
                        Title = new Plotly.Blazor.LayoutLib.YAxisLib.Title { Text = "ug/m3" }
                    }
                },
                ShowLegend = true
            };

            binsChartData = new List<ITrace>();

            binsChartConfig = new Config
            {
                Responsive = true,
                DisplayModeBar = DisplayModeBarEnum.True
            };

            binsChartLayout = new Layout
            {
                ShowLegend = false,
                Height = chartHeight
            };

            devices = new List<IDevice>();
            alarms = new List<IAlarm>();
            selectedDevices = new List<string>();
            selectedDevice = string.Empty;
            sensors = new List<string>();
            selectedSensors = new List<string>();

            // The default range is the last 24 hours, using local time.
            startDate = DateTime.Now.AddDays(-1);
            endDate = DateTime.Now;

            // The constructor leaves this empty, and OnInitializedAsync sets the real default
            // chart type.
            selectedChartType = string.Empty;
            pmUnits = new List<PmUnits>();
        }

        #region -------------------- Blazor and Services --------------------

        [Inject]
        private ILogger<DataAnalysis> logger { get; set; }
        [Inject]
        private IGenericRepository genericRepository { get; set; }
        [Inject]
        private ICsvService csvService { get; set; }
        [Inject]
        private IAlarmService alarmService { get; set; }
        [Inject]
        private IChartService chartService { get; set; }
        [Inject]
        private IToastService toastService { get; set; }
        [Inject]
        private IReadingService readingService { get; set; }
        [Inject]
        private IDeviceService deviceService { get; set; }
        [Inject]
        private IModalService Modal { get; set; }

        #endregion

        #region -------------------- Plotly.Blazor Framework --------------------

        /// <summary>
        /// Blazor Plotly Live Chart.
        /// </summary>
        private PlotlyChart liveChart;

        /// <summary>
        /// ITrace trace set of live data.
        /// </summary>
        private IList<ITrace> liveChartData;

        /// <summary>
        /// The live chart configuration.
        /// </summary>
        private Config liveChartConfig;

        /// <summary>
        /// The live chart layout.
        /// </summary>
        private Layout liveChartLayout;

        /// <summary>
        /// Blazor Plotly Bins Chart.
        /// </summary>
        private PlotlyChart binsChart;

        /// <summary>
        /// ITrace trace set of bins chart data.
        /// </summary>
        private IList<ITrace> binsChartData;

        /// <summary>
        /// The bins chart configuration.
        /// </summary>
        private Config binsChartConfig;

        /// <summary>
        /// The bins chart layout.
        /// </summary>
        private Layout binsChartLayout;

        #endregion

        #region -------------------- Class Properties --------------------

        /// <summary>
        /// The list of connected devices.
        /// </summary>
        private List<IDevice> devices;

        /// <summary>
        /// The list of alarms for the currently selected device.
        /// </summary>
        private List<IAlarm> alarms;

        /// <summary>
        /// The list of currently selected devices.
        /// </summary>
        private List<string> selectedDevices;

        /// <summary>
        /// The currently selected device.
        /// </summary>
        private string selectedDevice;

        /// <summary>
        /// The available sensors to plot.
        /// </summary>
        private List<string> sensors;

        /// <summary>
        /// The sensors that have been selected to be plotted.
        /// </summary>
        private List<string> selectedSensors;

        /// <summary>
        /// The current number of alarms.
        /// </summary>
        private int alarmCount;

        /// <summary>
        /// The available units.
        /// </summary>
        private IEnumerable<PmUnits> pmUnits;

        /// <summary>
        /// The selected time and date to start retrieving data from.
        /// </summary>
        private DateTime startDate;

        /// <summary>
        /// The selected time and date to retrieve data until.
        /// </summary>
        private DateTime endDate;

        /// <summary>
        /// The type of chart selected.
        /// </summary>
        private string selectedChartType;

        /// <summary>
        /// The chosen units to display.
        /// </summary>
        private PmUnits selectedUnits;

        /// <summary>
        /// If the alarm chart annotations should be displayed.
        /// </summary>
        private bool showAlarmAnnotations;

        #endregion

        /// <summary>
        /// Sets up the page after the database is configured.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                alarms = new List<IAlarm>();
                pmUnits = Enum.GetValues(typeof(PmUnits)).Cast<PmUnits>();
                // This string must exactly match the option text in the markup and the comparisons
                // in DisplayChartAsync and CheckTime.
                selectedChartType = "Reading vs Time";
                selectedUnits = PmUnits.ug;
                await GetDevicesAsync();
            }
            catch (Exception e)
            {
                // Errors are logged and shown as a toast rather than thrown, so the page stays
                // usable.
                logger.LogError(e, nameof(OnInitializedAsync));
                toastService.ShowError("An error has occurred: " + e.Message);
            }
        }

        /// <summary>
        /// Displays the live chart with all of the selected devices and sensors data plotted.
        /// </summary>
        private async Task DisplayLiveChartAsync()
        {
            try
            {
                // An empty selection passes this check and produces an empty chart without any
                // message. Only null gets the prompt.
                if (selectedDevices == null)
                {
                    toastService.ShowInfo("Please select a device and sensor to be displayed.");
                    return;
                }

                await liveChart.Clear();
                liveChartData = new List<ITrace>();
                // A fresh annotation list is made here so that AddChartAnnotation has a non-null
                // list to append to. If Annotations is null, the Add call is skipped without any
                // error.
                liveChartLayout.Annotations = new List<Annotation>();
                foreach (var deviceSerNo in selectedDevices)
                {
                    var enumerable = await readingService.GetReadingsForDeviceBetweenDatesAsync(deviceSerNo, startDate, endDate);
                    List<IReading> readings = new List<IReading>(enumerable);
                    // FirstOrDefault gives null when the serial number is not in devices. That
                    // null is then passed to the chart series and alarm lookups.
                    var device = devices.Where(i => i.SerNo == deviceSerNo).FirstOrDefault();
                    // Each sensor is plotted for every selected device. The alarms for each device
                    // and sensor pair are appended to the shared alarms list.
                    foreach (var selectedSensor in selectedSensors)
                    {
                        await liveChart.AddTrace(chartService.CreateReadingVsTimeSeries(readings, device, selectedSensor,
                            selectedUnits));
                        await DisplaySensorAlarmsAsync(device, selectedSensor, startDate, endDate);
                    }
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, nameof(DisplayLiveChartAsync));
                toastService.ShowError("An error has occurred: " + e.Message);
            }
        }

        /// <summary>
        /// Displays the bins chart with the readings from a single device plotted.
        /// </summary>
        private async Task DisplayBinChartAsync()
        {
            try
            {
                // With no device selected, nothing is cleared or fetched, and the previous chart
                // stays on screen.
                if(!string.IsNullOrEmpty(selectedDevice))
                {
                    await binsChart.Clear();
                    var device = devices.Where(i => i.SerNo == selectedDevice).FirstOrDefault();
                    var enumerable = await readingService.GetReadingsForDeviceBetweenDatesAsync(selectedDevice, startDate, endDate);
                    List<IReading> readings = new List<IReading>(enumerable);
                    await binsChart.AddTrace(chartService.CreateMeshSeries(readings, device));
                    // These are device-wide alarms, not per-sensor alarms. They are not scaled to
                    // mg here.
                    await DisplayDeviceAlarmsAsync(device, startDate, endDate);
                    alarmCount = alarms.Count;
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, nameof(DisplayBinChartAsync));
                toastService.ShowError("An error has occurred: " + e.Message);
            }
        }

        /// <summary>
        /// Gets the devices from the database.
        /// </summary>
        private async Task GetDevicesAsync()
        {
            try
            {
                // If the connection fails, the method returns early. Devices and sensors then keep
                // their empty starting lists, and no error is shown.
                var connected = genericRepository.ConnectToDatabase();
                if (!connected)
                {
                    return;
                }
                var enumerable = await deviceService.GetAllAsync();
                devices = new List<IDevice>(enumerable);
                // The sensors are first loaded for all devices. DeviceSelectionChanged narrows
                // them later.
                sensors = deviceService.GetSensorsForDevices(devices);
                if (devices != null && devices.Count > 0)
                {
                    // The first device is picked by default, so the size-distribution dropdown
                    // always has a value that matches an option on display.
                    selectedDevice = devices[0].SerNo;
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, nameof(GetDevicesAsync));
                toastService.ShowError("An error has occurred: " + e.Message);
            }
        }

        /// <summary>
        /// Loads the available sensors after the device is changed by the user.
        /// </summary>
        private void DeviceSelectionChanged()
        {
            try
            {
                // The result follows the order of selectedDevices. Serial numbers that do not
                // match any device are skipped. An empty selection sends an empty list to the
                // sensor lookup.
                List<IDevice> selectedDevicesList = new List<IDevice>();
                if (selectedDevices != null && selectedDevices.Count > 0)
                {
                    foreach (var serNo in selectedDevices)
                    {
                        foreach (var d in devices)
                        {
                            if(d.SerNo == serNo)
                            {
                                selectedDevicesList.Add(d);
                                // The break stops at the first match, so each selected serial
                                // number adds at most one device.
                                break;
                            }
                        }
                    }
                }

                sensors = deviceService.GetSensorsForDevices(selectedDevicesList);
            }
            catch (Exception e)
            {
                logger.LogError(e, nameof(DeviceSelectionChanged));
                toastService.ShowError("An error has occurred: " + e.Message);
            }
        }

        /// <summary>
        /// Displays the chart based on parameters selected by the user.
        /// </summary>
        private async Task DisplayChartAsync()
        {
            try
            {
                // The alarms are reset here because DisplaySensorAlarmsAsync and
                // DisplayDeviceAlarmsAsync only append to the list. Without this reset, each press
                // of View Chart would add the same alarms again.
                alarms = new List<IAlarm>();
                if (selectedChartType == "Reading vs Time")
                {
                    await DisplayLiveChartAsync();
                    // This recount happens after every device and sensor has been processed, so
                    // the badge shows the total for the whole chart.
                    alarmCount = alarms.Count;
                    // Annotations are built from the alarms gathered above, so this step must
                    // follow DisplayLiveChartAsync. React in the update call then pushes the new
                    // layout to the chart.
                    if (showAlarmAnnotations)
                    {
                        DisplayAlarmAnnotations();
                    }
                    await UpdateLiveChartAsync();
                }
                else
                {
                    // The time check must run before the bins chart fetches readings, because
                    // DisplayBinChartAsync reads endDate when it queries.
                    CheckTime();
                    await DisplayBinChartAsync();
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, nameof(DisplayChartAsync));
                toastService.ShowError("An error has occurred: " + e.Message);
            }
        }

        /// <summary>
        /// Gets the sensor alarms between the start and end times.
        /// </summary>
        private async Task DisplaySensorAlarmsAsync(IDevice device, string sensor, DateTime startDate, DateTime endDate)
        {
            try
            {
                var enumerable = await alarmService.GetAlarmsForSensorBetweenDatesAsync(device.SerNo, sensor, startDate, endDate);
                var sensorAlarms = new List<IAlarm>(enumerable);
                alarms.AddRange(sensorAlarms);
                alarmCount = alarms.Count;
                if (selectedUnits == PmUnits.mg)
                {
                    foreach (var alarm in sensorAlarms)
                    {
                        // The reading and the units are changed on the alarm objects themselves,
                        // which were already added to the alarms list above. That list feeds both
                        // the annotations and the alarm table. For example, a reading of 25000
                        // becomes 25.
                        alarm.Rdg /= Utilities.MgConversion;
                        alarm.Units = PmUnits.mg;
                    }
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, nameof(DisplaySensorAlarmsAsync));
                toastService.ShowError("An error has occurred: " + e.Message);
            }
        }

        /// <summary>
        /// Gets the device's alarms between the start and end times.
        /// </summary>
        private async Task DisplayDeviceAlarmsAsync(IDevice device, DateTime startDate, DateTime endDate)
        {
            try
            {
                var enumerable = await alarmService.GetAlarmsForDeviceBetweenDatesAsync(device.SerNo, startDate, endDate);
                alarms.AddRange(enumerable);
            }
            catch (Exception e)
            {
                logger.LogError(e, nameof(DisplayDeviceAlarmsAsync));
                toastService.ShowError("An error has occurred: " + e.Message);
            }
        }

        /// <summary>
        /// Exports the device readings between the start and end times to a csv file.
        /// </summary>
        private async Task ExportDataAsync()
        {
            try
            {
                if (selectedDevices == null)
                {
                    toastService.ShowInfo("Please select a device and sensor to be displayed.");
                    return;
                }
                foreach (var deviceSerNo in selectedDevices)
                {
                    var enumerable = await readingService.GetReadingsForDeviceBetweenDatesAsync(deviceSerNo, startDate, endDate);
                    List<IReading> readings = new List<IReading>(enumerable);
                    var device = devices.Where(i => i.SerNo == deviceSerNo).FirstOrDefault();
                    // Each device is exported on its own and gets its own success or failure
                    // toast. If the device lookup above gives null, device.Name throws here and
                    // ends the loop.
                    if (csvService.Export(device, selectedSensors, readings))
                    {
                        toastService.ShowSuccess("Data successfully exported for " + device.Name + ".");
                    }
                    else
                    {
                        toastService.ShowError("Data was not exported for " + device.Name + ", please try again.");
                    }
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, nameof(ExportDataAsync));
                toastService.ShowError("An error has occurred: " + e.Message);
            }
        }

        /// <summary>
        /// Refreshes the display of the live chart.
        /// </summary>
        private async Task UpdateLiveChartAsync()
        {
            try
            {
                // The axis title is built from the enum name, for example "ug/m3". This
                // replaces the starting title "ug/m3" the first time it runs.
                liveChartLayout.YAxis[0].Title.Text = $"{selectedUnits}/m3";
                // Layout changes such as annotations and the axis title only appear on the chart
                // after React is called.
                await liveChart.React();
            }
            catch (Exception e)
            {
                logger.LogError(e, nameof(UpdateLiveChartAsync));
                toastService.ShowError("An error has occurred: " + e.Message);
            }
        }

        /// <summary>
        /// Displays the alarms on the live chart if there are any.
        /// </summary>
        private void DisplayAlarmAnnotations()
        {
            try
            {
                if (alarmCount > 0)
                {
                    // This replaces every annotation in the layout, including any notes the user
                    // added earlier.
                    liveChartLayout.Annotations = new List<Annotation>(chartService.CreateAlarmAnnotations(alarms));
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, nameof(DisplayAlarmAnnotations));
                toastService.ShowError("An error has occurred: " + e.Message);
            }
        }

        /// <summary>
        /// Adds the chart annotation to the page chart.
        /// </summary>
        private void AddChartAnnotation(Annotation annotation)
        {
            liveChartLayout.Annotations?.Add(annotation);
        }

        /// <summary>
        /// Remove the last annotation from the chart.
        /// </summary>
        private async Task RemoveLastChartAnnotationAsync()
        {
            // The null-conditional check returns false when Annotations is null, so nothing is
            // removed in that case. Removal takes the last item, whether it came from an alarm or
            // from a user note.
            if (liveChartLayout.Annotations?.Count > 0)
            {
                liveChartLayout.Annotations.RemoveAt(liveChartLayout.Annotations.Count - 1);
                await UpdateLiveChartAsync();
            }
        }

        /// <summary>
        /// Displays the modal that allows the user to add a chart annotation.
        /// </summary>
        private async Task ShowAddChartAnnotationModalAsync()
        {
            try
            {
                var msg = Modal.Show<AddChartAnnotation>("Add Chart Annotation");
                var result = await msg.Result;
                // The modal result data is cast directly to Annotation. Any other payload type
                // would throw, and the catch below would report it.
                if (!result.Cancelled)
                {
                    AddChartAnnotation((Annotation)result.Data);
                    await UpdateLiveChartAsync();
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, nameof(ShowAddChartAnnotationModalAsync));
                toastService.ShowError("An error has occurred: " + e.Message);
            }
        }

        /// <summary>
        /// Checks that the correct time is allowed 
        /// </summary>
        private void CheckTime()
        {
            // Only the size-distribution chart is limited to one hour. A later end date is pulled
            // back to start + 1h, so a 09:00 to 17:00 range becomes 09:00 to 10:00. This
            // overwrites the bound endDate, and the date picker then shows the shortened range.
            if (selectedChartType != "Reading vs Time" && endDate > startDate.AddHours(1))
            {
                endDate = startDate.AddHours(1);
            }
        }
    }
}
