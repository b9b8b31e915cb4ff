/*
 * Implements the live-data page at /livedata. It lets the user pick devices, start or stop logging
 * through ILiveDataService, and view results in five tabs: a readings table, map markers, a Plotly
 * chart, an alarm table and a log. OnInitializedAsync loads the device list, copies the devices
 * the service already holds, and subscribes three handlers to the service's events; Dispose
 * removes those handlers. DataReceived redraws the chart and refreshes the local device snapshot.
 * AlarmTriggered replaces the alarm list, and StatusUpdate replaces the log lines and requests a
 * re-render. BuildRenderTree builds all markup by hand from the fields these handlers set, so
 * every view reads the same shared state.
 */
using Blazored.Toast.Services;
using Breathe.Blazor.Interfaces;
using Breathe.Core.Enums;
using Breathe.Core.Helpers;
using Breathe.Core.Interfaces;
using Breathe.Core.Repositories;
using Breathe.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Plotly.Blazor;
using Plotly.Blazor.ConfigLib;
using Plotly.Blazor.LayoutLib.YAxisLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Maps = Syncfusion.Blazor.Maps;

namespace Breathe.Blazor.Pages
{
    /// <summary>
    /// The route attribute serves this component at /livedata, and the layout attribute renders it
    /// inside Shared.MainLayout.
    /// </summary>
    [Route("/livedata")]
    [Layout(typeof(Shared.MainLayout))]
    public class LiveData : ComponentBase, IDisposable
    {
        /// <summary>
        /// Services are supplied by dependency injection once the component is constructed, so they
        /// are usable from OnInitializedAsync onward but not in the constructor.
        /// </summary>
        [Inject] private ILogger<LiveData> logger { get; set; }
        [Inject] private IGenericRepository genericRepository { get; set; }
        [Inject] private IAppSettingsService appSettingsService { get; set; }
        [Inject] private IToastService toastService { get; set; }
        [Inject] private IChartService chartService { get; set; }
        [Inject] private IDeviceService deviceService { get; set; }
        [Inject] private ILiveDataService liveDataService { get; set; }

        /// <summary>
        /// The three view constants are start offsets into each reading's Rdgs sequence. The table
        /// shows elements viewIndex through viewIndex + SensorCount - 1: Instantaneous shows 4–8,
        /// Average A shows 9–13, and Average B shows 14–18. Rdgs therefore needs at least 19
        /// entries for every view to render.
        /// </summary>
        private const int InstantaneousView = 4;
        private const int AverageOneView = 9;
        private const int AverageTwoView = 14;
        /// <summary>
        /// This is the number of consecutive Rdgs entries shown per device row, and it also sizes
        /// the blank-cell loop when a device has no reading yet.
        /// </summary>
        private const int SensorCount = 5;
        /// <summary>
        /// Holds the SerNo of the option chosen in the dropdown. The value "0" marks the "Select
        /// Device..." entry, which AddDevice ignores.
        /// </summary>
        private string selectedDevice = string.Empty;
        private List<IDevice> devices = new List<IDevice>();
        /// <summary>
        /// Always rebuilt as a fresh snapshot of liveDataService.GetDevices() after any change. The
        /// table rows, the map markers and the chart traces all enumerate this one collection.
        /// </summary>
        private ObservableCollection<IDevice> selectedDevices = new ObservableCollection<IDevice>();
        private List<IAlarm> alarms = new List<IAlarm>();
        private List<string> logs = new List<string>();
        /// <summary>
        /// Cached size of the alarms list, shown in the badge on the Alarms tab.
        /// </summary>
        private int alarmCount;
        /// <summary>
        /// The offset currently in use for the table columns and for chart creation. It starts at
        /// the instantaneous view.
        /// </summary>
        private int viewIndex = InstantaneousView;
        /// <summary>
        /// Set when any status line contains "Error". It switches the Log tab to the version with a
        /// warning icon.
        /// </summary>
        private bool errorStatus;

        /// <summary>
        /// The instance created in OnInitializedAsync is replaced by the rendered chart through the
        /// reference capture in BuildRenderTree. Chart calls therefore act on the on-page chart
        /// only after the first render.
        /// </summary>
        private PlotlyChart liveChart;
        /// <summary>
        /// Passed as the chart's Data parameter. DisplayLiveChartAsync resets this list to empty,
        /// but it adds traces through liveChart.AddTrace rather than into this list.
        /// </summary>
        private IList<Plotly.Blazor.ITrace> liveChartData = new List<Plotly.Blazor.ITrace>();
        /// <summary>
        /// Makes the chart resize with its container and keeps the Plotly mode bar always visible.
        /// </summary>
        private readonly Config liveChartConfig = new()
        {
            Responsive = true,
            DisplayModeBar = DisplayModeBarEnum.True
        };
        /// <summary>
        /// Fixes the chart at 600 pixels high with a single y axis titled "Units" and a legend.
        /// </summary>
        private readonly Layout liveChartLayout = new()
        {
            Height = 600,
            YAxis = new List<Plotly.Blazor.LayoutLib.YAxis>
            {
                new Plotly.Blazor.LayoutLib.YAxis
                {
                    Title = new Title
                    {
                        Text = "Units"
                    },
                }
            },
            ShowLegend = true,
        };

        /// <summary>
        /// Loads state in a fixed order: device list, placeholder entry, service snapshot, default
        /// selection, then event subscriptions. Any exception stops the sequence at that point and
        /// is reported as a toast, so the handlers may never be attached.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                // If the database connection fails, the method returns before loading devices or
                // subscribing. The page then renders with empty lists, and no live updates arrive.
                if (!genericRepository.ConnectToDatabase())
                {
                    return;
                }

                // Alarms
                alarms = new List<IAlarm>();

                // Live Chart
                liveChart = new PlotlyChart();

                // Selection List
                devices = [.. await deviceService.GetAllAsync()];
                // Index 0 gets an entry with SerNo "0", so the dropdown opens on "Select
                // Device..." and AddDevice can recognise a non-choice.
                devices.Insert(0, new Breathe.Core.Models.Device { SerNo = "0", Name = "Select Device..." });
                // Copies the devices the service is already tracking, so the table and map show
                // them immediately rather than waiting for the next data event.
                selectedDevices = new(liveDataService.GetDevices());
                // Selects the placeholder entry, whose SerNo is "0", matching the option shown
                // first.
                selectedDevice = devices[0].SerNo;

                // Subscribe to LiveDataService events
                liveDataService.DataReceived += LiveDataService_DataReceived;
                // Subscriptions are made only after the lists exist, so a handler that fires
                // straight away finds initialised fields. Dispose detaches all three.
                liveDataService.AlarmTriggered += LiveDataService_AlarmTriggered;
                liveDataService.StatusUpdate += LiveDataService_StatusUpdate;
            }
            catch (Exception ex)
            {
                // Each handler in this class uses the same pattern: log with the method name, then
                // show the exception message to the user as a toast.
                logger.LogError(ex, nameof(OnInitializedAsync));
                toastService.ShowError("An error has occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the logging interval from app settings on every start, so a changed setting
        /// applies the next time logging begins.
        /// </summary>
        private async Task StartLoggingAsync()
        {
            try
            {
                // Whether the Actions menu then shows "Stop Logging" depends on
                // liveDataService.IsLogging when the page next renders.
                await liveDataService.StartAsync(appSettingsService.Get().LoggingInterval);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, nameof(StartLoggingAsync));
                toastService.ShowError("An error has occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// Asks the service to stop. Any failure is logged and shown as a toast rather than thrown
        /// to the click handler.
        /// </summary>
        private async Task StopLoggingAsync()
        {
            try
            {
                await liveDataService.StopAsync();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, nameof(StopLoggingAsync));
                toastService.ShowError("An error has occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// The event's device list is not used. The chart is redrawn from the current
        /// selectedDevices snapshot first, and only then is the snapshot refreshed from the
        /// service. DisplayLiveChartAsync is async void and not awaited, so the drawing can still
        /// be running when the snapshot is replaced; its loop keeps enumerating the collection it
        /// started with. No re-render is requested here.
        /// </summary>
        private void LiveDataService_DataReceived(object sender, List<IDevice> e)
        {
            try
            {
                // Exceptions raised after this call's first await are caught inside
                // DisplayLiveChartAsync, not by this try block.
                DisplayLiveChartAsync();

                selectedDevices = new(liveDataService.GetDevices());
            }
            catch (Exception ex)
            {
                logger.LogError(ex, nameof(LiveDataService_DataReceived));
                toastService.ShowError("An error has occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// Keeps the service's list object itself and updates the badge count. The new values show
        /// on the next render, since this handler does not request one.
        /// </summary>
        private void LiveDataService_AlarmTriggered(object sender, List<IAlarm> e)
        {
            try
            {
                alarms = e;
                alarmCount = alarms.Count;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, nameof(LiveDataService_AlarmTriggered));
                toastService.ShowError("An error has occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds errorStatus from scratch on each update, so a batch with no error line clears
        /// the warning. For example, ["Started", "Error: timeout"] sets it to true, while a later
        /// ["Started"] sets it back to false.
        /// </summary>
        private void LiveDataService_StatusUpdate(object sender, List<string> e)
        {
            try
            {
                errorStatus = false;
                foreach (var log in e)
                {
                    // string.Contains is an ordinal, case-sensitive match, so "error" in lower
                    // case does not set the flag.
                    if (log.Contains("Error"))
                    {
                        errorStatus = true;
                        break;
                    }
                }
                logs = e;
                // InvokeAsync runs StateHasChanged on the renderer's dispatcher, which a handler
                // raised by the service may not be on. The returned task is not awaited.
                InvokeAsync(StateHasChanged);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, nameof(LiveDataService_StatusUpdate));
                toastService.ShowError("An error has occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds the chosen device only if it is not the placeholder and fewer than 11 are already
        /// selected, so the list tops out at 11. With 10 selected, one more is added; with 11
        /// selected, the click does nothing and shows no message. Duplicate handling is left to
        /// liveDataService.Add.
        /// </summary>
        private async Task AddDevice()
        {
            try
            {
                if (selectedDevice != "0" && selectedDevices.Count < 11)
                {
                    // The device is fetched by its serial number from deviceService before being
                    // handed to the live service. The snapshot is then rebuilt so the table picks
                    // it up when the click re-renders the page.
                    liveDataService.Add(await deviceService.GetBySerialNumberAsync(selectedDevice));
                    selectedDevices = new(liveDataService.GetDevices());
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, nameof(AddDevice));
                toastService.ShowError("An error has occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes the device by its SerNo in the service and takes a fresh snapshot. The trash
        /// icon on each table row calls this method with its own device.
        /// </summary>
        private void RemoveDevice(IDevice device)
        {
            try
            {
                liveDataService.Remove(device.SerNo);
                selectedDevices = new(liveDataService.GetDevices());
            }
            catch (Exception ex)
            {
                logger.LogError(ex, nameof(RemoveDevice));
                toastService.ShowError("An error has occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the chart, then asks the chart service for traces per selected device. It passes
        /// the device's ReadingHistory, the current viewIndex and the four checkbox flags, then
        /// adds each returned trace in order. Because the method is async void, callers cannot
        /// await it, and it catches its own exceptions so none escape.
        /// </summary>
        private async void DisplayLiveChartAsync()
        {
            try
            {
                // Clearing first keeps traces from earlier redraws from piling up on the chart.
                await liveChart.Clear();
                liveChartData = new List<Plotly.Blazor.ITrace>();

                foreach (var device in selectedDevices)
                {
                    var chartData = chartService.CreateLiveChart(device.ReadingHistory, device, viewIndex, PmaSelected, PmbSelected, PmcSelected, PmdSelected);
                    foreach (var data in chartData)
                    {
                        await liveChart.AddTrace(data);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, nameof(DisplayLiveChartAsync));
                // Unlike the other handlers, the toast shows only the exception message, without
                // the "An error has occurred" prefix.
                toastService.ShowError(ex.Message ?? "");
            }
        }

        /// <summary>
        /// Only stores the offset. The table uses it on the re-render that follows the click, and
        /// the chart uses it on the next DataReceived redraw.
        /// </summary>
        private void SetViewIndex(int index)
        {
            try
            {
                viewIndex = index;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, nameof(SetViewIndex));
                toastService.ShowError("An error has occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// Bound two-way to the PMA–PMD header checkboxes. They only affect the chart, through
        /// CreateLiveChart, and change nothing in the table.
        /// </summary>
        private bool PmaSelected;
        private bool PmbSelected;
        private bool PmcSelected;
        private bool PmdSelected;

        /// <summary>
        /// Detaching the handlers stops the service, which may outlive this page, from calling into
        /// a disposed component.
        /// </summary>
        public void Dispose()
        {
            liveDataService.DataReceived -= LiveDataService_DataReceived;
            liveDataService.AlarmTriggered -= LiveDataService_AlarmTriggered;
            liveDataService.StatusUpdate -= LiveDataService_StatusUpdate;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Hand-written render tree. Each sequence number must stay fixed for its source position
        /// so the diff can match frames. Frames written inside loops reuse the same numbers on
        /// every iteration. Every OpenElement or OpenComponent needs its matching Close call in the
        /// same order.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The database check component is rendered before the page header.
            builder.OpenComponent<Shared.CheckDatabaseConnection>(0);
            builder.CloseComponent();
            builder.AddMarkupContent(1, "\r\n");

            // Header with device selection and actions
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "d-sm-flex align-items-center justify-content-between mb-4");
            builder.AddMarkupContent(4, "<div class=\"col-auto mb-3\"><h1 class=\"h3 mb-0 text-gray-800\">Live Data</h1></div>\r\n    ");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "row");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "col-12 col-xl-auto mb-3");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "input-group mb-2");
            builder.AddMarkupContent(11, "<div class=\"input-group-prepend\"><div class=\"input-group-text\"><i class=\"fas fa-window-restore\"></i></div></div>\r\n                ");

            builder.OpenElement(12, "select");
            builder.AddAttribute(13, "class", "dropdown form-control");
            // Two-way binding: the value comes from selectedDevice, the onchange binder writes the
            // chosen option back, and SetUpdatesAttributeName tells the renderer that this event
            // updates "value".
            builder.AddAttribute(14, "value", BindConverter.FormatValue(selectedDevice));
            builder.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => selectedDevice = value, selectedDevice));
            builder.SetUpdatesAttributeName("value");
            // Each option's value is the device SerNo, so the binder stores a serial number, with
            // "0" for the placeholder.
            if (devices != null)
            {
                foreach (var device in devices)
                {
                    builder.OpenElement(16, "option");
                    builder.AddAttribute(17, "value", device.SerNo);
                    builder.AddContent(18, device.Name);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.AddMarkupContent(19, "\r\n                ");

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "input-group-append");
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "class", "btn btn-primary mr-2");
            builder.AddAttribute(24, "type", "button");
            // The plus button runs AddDevice for whichever SerNo is currently bound.
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddDevice));
            builder.AddMarkupContent(26, "<i class=\"fas fa-plus-circle\"></i>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(27, "\r\n                ");

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "dropdown");
            builder.AddMarkupContent(30, "<button class=\"btn btn-primary dropdown-toggle\" id=\"dropdownMenuButton\" type=\"button\" data-toggle=\"dropdown\" aria-haspopup=\"true\" aria-expanded=\"false\">Actions</button>\r\n                    ");
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "dropdown-menu");
            builder.AddAttribute(33, "aria-labelledby", "dropdownMenuButton");
            // Only one of Start or Stop is shown, chosen from IsLogging at render time.
            if (liveDataService.IsLogging)
            {
                builder.OpenElement(34, "a");
                builder.AddAttribute(35, "class", "dropdown-item");
                builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopLoggingAsync));
                builder.AddMarkupContent(37, "<i class=\"fas fa-stop-circle\"></i> Stop Logging");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(38, "a");
                builder.AddAttribute(39, "class", "dropdown-item");
                builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartLoggingAsync));
                builder.AddMarkupContent(41, "<i class=\"fas fa-play-circle\"></i> Start Logging");
                builder.CloseElement();
            }
            builder.AddMarkupContent(42, "<div class=\"dropdown-divider\"></div>\r\n                        ");

            builder.OpenElement(43, "a");
            builder.AddAttribute(44, "class", "dropdown-item");
            // Each lambda fixes one of the three view offsets, so the menu items map to 4, 9 and
            // 14.
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetViewIndex(InstantaneousView)));
            builder.AddMarkupContent(46, "<i class=\"fas fa-dice-one\"></i> View Instantaneous");
            builder.CloseElement();
            builder.AddMarkupContent(47, "\r\n                        ");

            builder.OpenElement(48, "a");
            builder.AddAttribute(49, "class", "dropdown-item");
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetViewIndex(AverageOneView)));
            builder.AddMarkupContent(51, "<i class=\"fas fa-dice-two\"></i> View Average A");
            builder.CloseElement();
            builder.AddMarkupContent(52, "\r\n                        ");

            builder.OpenElement(53, "a");
            builder.AddAttribute(54, "class", "dropdown-item");
            builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetViewIndex(AverageTwoView)));
            builder.AddMarkupContent(56, "<i class=\"fas fa-dice-three\"></i> View Average B");
            builder.CloseElement();

            // These six closes end, in order, the dropdown menu, the dropdown, the input group,
            // the column, the row and the header div opened at the start of this section.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(57, "\r\n\r\n");

            // Card with tabs
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "row");
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "col-xl-12 col-lg-12");
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "card");
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "card-header border-bottom");
            builder.OpenElement(66, "ul");
            builder.AddAttribute(67, "class", "nav nav-tabs card-header-tabs");
            builder.AddAttribute(68, "id", "cardTab");
            builder.AddAttribute(69, "role", "tablist");
            builder.AddMarkupContent(70, "<li class=\"nav-item\"><a class=\"nav-link active\" id=\"table-tab\" href=\"#table\" data-toggle=\"tab\" role=\"tab\" aria-controls=\"table\" aria-selected=\"true\">Table</a></li>\r\n                    ");
            builder.AddMarkupContent(71, "<li class=\"nav-item\"><a class=\"nav-link\" id=\"map-tab\" href=\"#map\" data-toggle=\"tab\" role=\"tab\" aria-controls=\"map\" aria-selected=\"false\">Location</a></li>\r\n                    ");
            builder.AddMarkupContent(72, "<li class=\"nav-item\"><a class=\"nav-link\" id=\"graph-tab\" href=\"#graph\" data-toggle=\"tab\" role=\"tab\" aria-controls=\"graph\" aria-selected=\"false\">Graph</a></li>\r\n                    ");

            builder.OpenElement(73, "li");
            builder.AddAttribute(74, "class", "nav-item");
            builder.OpenElement(75, "a");
            builder.AddAttribute(76, "class", "nav-link");
            builder.AddAttribute(77, "id", "alarms-tab");
            builder.AddAttribute(78, "href", "#alarms");
            builder.AddAttribute(79, "data-toggle", "tab");
            builder.AddAttribute(80, "role", "tab");
            builder.AddAttribute(81, "aria-controls", "alarms");
            builder.AddAttribute(82, "aria-selected", "false");
            builder.AddContent(83, "Alarms ");
            builder.OpenElement(84, "span");
            builder.AddAttribute(85, "class", "badge badge-danger");
            // Shows the cached count, which is updated by AlarmTriggered.
            builder.AddContent(86, alarmCount);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(87, "\r\n                    ");

            builder.OpenElement(88, "li");
            builder.AddAttribute(89, "class", "nav-item");
            // The Log tab carries a red warning icon only while errorStatus is set by the latest
            // status update.
            if (errorStatus)
            {
                builder.AddMarkupContent(90, "<a class=\"nav-link\" id=\"log-tab\" href=\"#log\" data-toggle=\"tab\" role=\"tab\" aria-controls=\"log\" aria-selected=\"false\">Log <i class=\"fas fa-exclamation-triangle text-danger\"></i></a>");
            }
            else
            {
                builder.AddMarkupContent(91, "<a class=\"nav-link\" id=\"log-tab\" href=\"#log\" data-toggle=\"tab\" role=\"tab\" aria-controls=\"log\" aria-selected=\"false\">Log</a>");
            }
            // These close the Log list item, the tab list and the card header.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(92, "\r\n            ");

            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "card-body");
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "tab-content");
            builder.AddAttribute(97, "id", "cardTabContent");

            // Table tab
            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "tab-pane fade show active");
            builder.AddAttribute(100, "id", "table");
            builder.AddAttribute(101, "role", "tabpanel");
            builder.AddAttribute(102, "aria-labelledby", "table-tab");
            builder.OpenElement(103, "table");
            builder.AddAttribute(104, "class", "table table-bordered");
            builder.AddAttribute(105, "id", "dataTable");
            builder.AddAttribute(106, "width", "100%");
            builder.AddAttribute(107, "cellspacing", "0");
            builder.AddAttribute(108, "role", "grid");
            builder.AddAttribute(109, "aria-describedby", "dataTable_info");
            builder.AddAttribute(110, "style", "width: 100%;");
            builder.OpenElement(111, "thead");
            builder.OpenElement(112, "tr");
            builder.AddMarkupContent(113, "<th>Name</th>\r\n                                    ");

            builder.OpenElement(114, "th");
            builder.AddMarkupContent(115, "<label for=\"PmaCheckbox\">PMA</label>\r\n                                        ");
            builder.OpenElement(116, "input");
            builder.AddAttribute(117, "type", "checkbox");
            builder.AddAttribute(118, "id", "PmaCheckbox");
            // Uses the same binding pattern as the dropdown, but on the checked attribute, so
            // ticking the box sets PmaSelected.
            builder.AddAttribute(119, "checked", BindConverter.FormatValue(PmaSelected));
            builder.AddAttribute(120, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => PmaSelected = value, PmaSelected));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(121, "\r\n                                    ");

            builder.OpenElement(122, "th");
            builder.AddMarkupContent(123, "<label for=\"PmbCheckbox\">PMB</label>\r\n                                        ");
            builder.OpenElement(124, "input");
            builder.AddAttribute(125, "type", "checkbox");
            builder.AddAttribute(126, "id", "PmbCheckbox");
            builder.AddAttribute(127, "checked", BindConverter.FormatValue(PmbSelected));
            builder.AddAttribute(128, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => PmbSelected = value, PmbSelected));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(129, "\r\n                                    ");

            builder.OpenElement(130, "th");
            builder.AddMarkupContent(131, "<label for=\"PmcCheckbox\">PMC</label>\r\n                                        ");
            builder.OpenElement(132, "input");
            builder.AddAttribute(133, "type", "checkbox");
            builder.AddAttribute(134, "id", "PmcCheckbox");
            builder.AddAttribute(135, "checked", BindConverter.FormatValue(PmcSelected));
            builder.AddAttribute(136, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => PmcSelected = value, PmcSelected));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(137, "\r\n                                    ");

            builder.OpenElement(138, "th");
            builder.AddMarkupContent(139, "<label for=\"PmdCheckbox\">PMD</label>\r\n                                        ");
            builder.OpenElement(140, "input");
            builder.AddAttribute(141, "type", "checkbox");
            builder.AddAttribute(142, "id", "PmdCheckbox");
            builder.AddAttribute(143, "checked", BindConverter.FormatValue(PmdSelected));
            builder.AddAttribute(144, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => PmdSelected = value, PmdSelected));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(145, "\r\n                                    ");

            builder.AddMarkupContent(146, "<th>TSP</th>\r\n                                    ");
            builder.AddMarkupContent(147, "<th>Time</th>\r\n                                    ");
            builder.AddMarkupContent(148, "<th>Action</th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(149, "\r\n                            ");

            builder.OpenElement(150, "tbody");
            // Each device in the snapshot becomes one row: its name, five reading cells, a time
            // cell and a remove icon.
            if (selectedDevices != null)
            {
                foreach (var device in selectedDevices)
                {
                    builder.OpenElement(151, "tr");
                    builder.OpenElement(152, "td");
                    builder.AddContent(153, device.Name);
                    builder.CloseElement();

                    // A device that has not reported yet gets blank cells, keeping the row aligned
                    // with the header.
                    if (device.LatestReading != null)
                    {
                        // For the instantaneous view the loop runs from index 4 up to, but not
                        // including, 9, which gives five cells.
                        for (int index = viewIndex; index < viewIndex + SensorCount; index++)
                        {
                            // Each Rdgs element is a key/value pair. The key labels the reading
                            // and the value is its number.
                            var reading = device.LatestReading.Rdgs.ElementAt(index);
                            string text;
                            // Values are shown unchanged for ug. For any other unit they are
                            // divided by Utilities.MgConversion before the unit label and "/m3"
                            // are added.
                            if (device.Settings.Units == PmUnits.ug)
                            {
                                text = $"{reading.Key} {reading.Value}{device.Settings.Units}/m3";
                            }
                            else
                            {
                                text = $"{reading.Key} {reading.Value / Utilities.MgConversion}{device.Settings.Units}/m3";
                            }
                            builder.OpenElement(154, "td");
                            builder.AddContent(155, text);
                            builder.CloseElement();
                        }
                        builder.OpenElement(156, "td");
                        // The reading timestamp is converted to local time and shown as
                        // hours:minutes:seconds.
                        builder.AddContent(157, device.LatestReading.Ts.ToLocalTime().ToString("HH:mm:ss"));
                        builder.CloseElement();
                    }
                    else
                    {
                        // The loop runs from 0 through SensorCount inclusive, so it writes six
                        // blank cells: five for the sensors and one for Time.
                        for (int index = 0; index <= SensorCount; index++)
                        {
                            builder.AddMarkupContent(158, "<td></td>");
                        }
                    }

                    builder.OpenElement(159, "td");
                    builder.OpenElement(160, "div");
                    builder.AddAttribute(161, "class", "form-group form-check");
                    builder.OpenElement(162, "i");
                    builder.AddAttribute(163, "class", "fas fa-trash-alt");
                    // Each iteration has its own foreach variable, so every row's trash icon
                    // removes that row's device.
                    builder.AddAttribute(164, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveDevice(device)));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            // These close the tbody, the table and the Table tab pane.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(165, "\r\n                    ");

            // Map tab
            builder.OpenElement(166, "div");
            builder.AddAttribute(167, "class", "tab-pane fade");
            builder.AddAttribute(168, "id", "map");
            builder.AddAttribute(169, "role", "tabpanel");
            builder.AddAttribute(170, "aria-labelledby", "map-tab");
            builder.OpenElement(171, "div");
            builder.AddAttribute(172, "class", "col-xl-12 col-lg-12");
            // The Syncfusion map is built from nested render fragments: zoom settings, then
            // layers, a tile layer, marker settings, markers and tooltip settings.
            builder.OpenComponent<Maps.SfMaps>(173);
            builder.AddAttribute(174, "ChildContent", (RenderFragment)(mapsBuilder =>
            {
                mapsBuilder.OpenComponent<Maps.MapsZoomSettings>(175);
                mapsBuilder.AddComponentParameter(176, "Enable", true);
                mapsBuilder.AddComponentParameter(177, "ShouldZoomInitially", true);
                mapsBuilder.AddComponentParameter(178, "PinchZooming", false);
                mapsBuilder.AddComponentParameter(179, "ZoomOnClick", false);
                mapsBuilder.AddComponentParameter(180, "DoubleClickZoom", false);
                // Zoom can go from level 1 to level 19 and is applied when the map first loads.
                // Pinch, click and double-click zooming are all turned off.
                mapsBuilder.AddComponentParameter(181, "MinZoom", 1d);
                mapsBuilder.AddComponentParameter(182, "MaxZoom", 19d);
                mapsBuilder.CloseComponent();
                mapsBuilder.AddMarkupContent(183, "\r\n                                    ");
                mapsBuilder.OpenComponent<Maps.MapsLayers>(184);
                mapsBuilder.AddAttribute(185, "ChildContent", (RenderFragment)(layersBuilder =>
                {
                    layersBuilder.OpenComponent<Maps.MapsLayer<string>>(186);
                    // The tile layer fetches map images from this URL template.
                    layersBuilder.AddComponentParameter(187, "UrlTemplate", "https://tile.openstreetmap.org/level/tileX/tileY.png");
                    layersBuilder.AddAttribute(188, "ChildContent", (RenderFragment)(layerBuilder =>
                    {
                        layerBuilder.OpenComponent<Maps.MapsMarkerSettings>(189);
                        layerBuilder.AddAttribute(190, "ChildContent", (RenderFragment)(markerSettingsBuilder =>
                        {
                            markerSettingsBuilder.OpenComponent<Maps.MapsMarker<IDevice>>(191);
                            markerSettingsBuilder.AddComponentParameter(192, "Visible", true);
                            markerSettingsBuilder.AddComponentParameter(193, "Height", 25d);
                            markerSettingsBuilder.AddComponentParameter(194, "Width", 25d);
                            // Markers come from the same selectedDevices snapshot as the table.
                            // Colour, shape and tooltip text are read from each device's Color,
                            // Marker and Tooltip properties by name.
                            markerSettingsBuilder.AddComponentParameter(195, "DataSource", (IEnumerable<object>)selectedDevices);
                            // Zero animation duration makes markers appear without any movement
                            // effect when the map is drawn.
                            markerSettingsBuilder.AddComponentParameter(196, "AnimationDuration", 0d);
                            markerSettingsBuilder.AddComponentParameter(197, "ColorValuePath", "Color");
                            markerSettingsBuilder.AddComponentParameter(198, "ShapeValuePath", "Marker");
                            markerSettingsBuilder.AddAttribute(199, "ChildContent", (RenderFragment)(markerBuilder =>
                            {
                                markerBuilder.OpenComponent<Maps.MapsMarkerTooltipSettings>(200);
                                markerBuilder.AddComponentParameter(201, "Visible", true);
                                markerBuilder.AddComponentParameter(202, "ValuePath", "Tooltip");
                                markerBuilder.CloseComponent();
                            }));
                            markerSettingsBuilder.CloseComponent();
                        }));
                        layerBuilder.CloseComponent();
                    }));
                    layersBuilder.CloseComponent();
                }));
                mapsBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(203, "\r\n                    ");

            // Graph tab
            builder.OpenElement(204, "div");
            builder.AddAttribute(205, "class", "tab-pane fade");
            builder.AddAttribute(206, "id", "graph");
            builder.AddAttribute(207, "role", "tabpanel");
            builder.AddAttribute(208, "aria-labelledby", "graph-tab");
            // Chart configuration and layout come from the readonly fields, and the data comes
            // from liveChartData.
            builder.OpenComponent<PlotlyChart>(209);
            builder.AddComponentParameter(210, "Id", "LiveChart");
            builder.AddComponentParameter(211, "Config", liveChartConfig);
            builder.AddComponentParameter(212, "Layout", liveChartLayout);
            builder.AddComponentParameter(213, "Data", liveChartData);
            // After render, liveChart points at this on-page chart, which DisplayLiveChartAsync
            // then clears and fills.
            builder.AddComponentReferenceCapture(214, chart => liveChart = (PlotlyChart)chart);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(215, "\r\n                    ");

            // Alarms tab
            builder.OpenElement(216, "div");
            builder.AddAttribute(217, "class", "tab-pane fade");
            builder.AddAttribute(218, "id", "alarms");
            builder.AddAttribute(219, "role", "tabpanel");
            builder.AddAttribute(220, "aria-labelledby", "alarms-tab");
            // Shows the alarm list with 15 rows per page. Every column can be sorted and filtered.
            builder.OpenComponent<BlazorTable.Table<IAlarm>>(221);
            builder.AddComponentParameter(222, "Items", (IEnumerable<IAlarm>)alarms);
            builder.AddComponentParameter(223, "PageSize", 15);
            builder.AddAttribute(224, "ChildContent", (RenderFragment)(tableBuilder =>
            {
                tableBuilder.OpenComponent<BlazorTable.Column<IAlarm>>(225);
                tableBuilder.AddComponentParameter(226, "Title", "Timestamp");
                // The Field expression drives sorting and filtering on StartTime. The Template
                // only changes how the value is shown, as local time in year-month-day format.
                tableBuilder.AddComponentParameter(227, "Field", (Expression<Func<IAlarm, object>>)(x => x.StartTime));
                tableBuilder.AddComponentParameter(228, "Sortable", true);
                tableBuilder.AddComponentParameter(229, "Filterable", true);
                tableBuilder.AddAttribute(230, "Template", (RenderFragment<IAlarm>)(alarm => templateBuilder =>
                    templateBuilder.AddContent(231, alarm.StartTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"))));
                tableBuilder.CloseComponent();
                tableBuilder.AddMarkupContent(232, "\r\n                            ");

                tableBuilder.OpenComponent<BlazorTable.Column<IAlarm>>(233);
                tableBuilder.AddComponentParameter(234, "Title", "Device");
                tableBuilder.AddComponentParameter(235, "Field", (Expression<Func<IAlarm, object>>)(x => x.Name));
                tableBuilder.AddComponentParameter(236, "Sortable", true);
                tableBuilder.AddComponentParameter(237, "Filterable", true);
                tableBuilder.CloseComponent();
                tableBuilder.AddMarkupContent(238, "\r\n                            ");

                tableBuilder.OpenComponent<BlazorTable.Column<IAlarm>>(239);
                tableBuilder.AddComponentParameter(240, "Title", "Sensor");
                tableBuilder.AddComponentParameter(241, "Field", (Expression<Func<IAlarm, object>>)(x => x.Sensor));
                tableBuilder.AddComponentParameter(242, "Sortable", true);
                tableBuilder.AddComponentParameter(243, "Filterable", true);
                tableBuilder.CloseComponent();
                tableBuilder.AddMarkupContent(244, "\r\n                            ");

                tableBuilder.OpenComponent<BlazorTable.Column<IAlarm>>(245);
                tableBuilder.AddComponentParameter(246, "Title", "Reading");
                tableBuilder.AddComponentParameter(247, "Field", (Expression<Func<IAlarm, object>>)(x => x.Rdg));
                tableBuilder.AddComponentParameter(248, "Sortable", true);
                tableBuilder.AddComponentParameter(249, "Filterable", true);
                tableBuilder.CloseComponent();
                tableBuilder.AddMarkupContent(250, "\r\n                            ");

                tableBuilder.OpenComponent<BlazorTable.Column<IAlarm>>(251);
                tableBuilder.AddComponentParameter(252, "Title", "Units");
                tableBuilder.AddComponentParameter(253, "Field", (Expression<Func<IAlarm, object>>)(x => x.Units));
                tableBuilder.AddComponentParameter(254, "Sortable", true);
                tableBuilder.AddComponentParameter(255, "Filterable", true);
                tableBuilder.CloseComponent();
                tableBuilder.AddMarkupContent(256, "\r\n                            ");

                // The pager shows the current page number and the total alarm count.
                tableBuilder.OpenComponent<BlazorTable.Pager>(257);
                tableBuilder.AddComponentParameter(258, "ShowPageNumber", true);
                tableBuilder.AddComponentParameter(259, "ShowTotalCount", true);
                tableBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(260, "\r\n                    ");

            // Log tab
            builder.OpenElement(261, "div");
            builder.AddAttribute(262, "class", "tab-pane fade");
            builder.AddAttribute(263, "id", "log");
            builder.AddAttribute(264, "role", "tabpanel");
            builder.AddAttribute(265, "aria-labelledby", "log-tab");
            // Each status line from the latest StatusUpdate becomes its own paragraph. The list is
            // empty until the first update arrives.
            foreach (var log in logs)
            {
                builder.OpenElement(266, "p");
                builder.AddContent(267, log);
                builder.CloseElement();
            }
            builder.CloseElement();

            // These five closes end the tab content, the card body, the card, the column and the
            // row of the tabbed card.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
