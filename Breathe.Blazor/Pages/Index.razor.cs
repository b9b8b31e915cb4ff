/*
 * Builds the dashboard page at the root route from data held in fields. On initialization it
 * subscribes to import-status messages, fixes a start date 30 days back, and loads the devices,
 * the 30 most recent alarms and the device and alarm totals. The render tree then draws stat
 * cards, a Plotly bar chart, an alarm list and a map of device markers from those fields. The
 * chart is filled only after the first render, because its reference is captured during rendering,
 * and a Success import message reruns the loading and the chart steps. One CancellationTokenSource
 * is shared by every loader and cancelled in Dispose, and each loader catches its own exceptions,
 * so one failing step keeps its old field value while the later steps still run.
 */
using Blazored.Toast.Services;
using Breathe.Blazor.Interfaces;
using Breathe.Core.Enums;
using Breathe.Core.Interfaces;
using Breathe.Core.Repositories;
using Breathe.Core.Services;
using Easy.MessageHub;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using Plotly.Blazor;
using Plotly.Blazor.Traces;

#pragma warning disable CA2017

namespace Breathe.Blazor.Pages;

/// <summary>
/// The page uses the shared MainLayout and answers the root route; the routing and layout come from
/// these attributes, not from a .razor directive.
/// </summary>
[Microsoft.AspNetCore.Components.LayoutAttribute(typeof(Shared.MainLayout))]
[Route("/")]

public class Index : ComponentBase, IDisposable
{
    /// <summary>
    /// These properties are filled by the framework's injection before OnInitializedAsync runs, so
    /// every service is available from that point on.
    /// </summary>
    [Inject] NavigationManager uriHelper { get; set; }
    [Inject] IGenericRepository genericRepository { get; set; }
    [Inject] ILogger<Index> logger { get; set; }
    [Inject] IMessageHub messageHub { get; set; }
    [Inject] IReadingHistoryService readingHistoryService { get; set; }
    [Inject] IChartService chartService { get; set; }
    [Inject] IDeviceService deviceService { get; set; }
    [Inject] IAlarmService alarmService { get; set; }
    [Inject] IAirxFileService airxFileService { get; set; }
    [Inject] IToastService toastService { get; set; }

    #region Fields
    /// <summary>
    /// Set once in OnInitializedAsync. It is the start of the chart's reading range and the first
    /// date shown in the header, and a later refresh does not move it.
    /// </summary>
    private DateTime StartDate;
    /// <summary>
    /// Assigned by the reference capture in BuildRenderTree, so it is null until the first render
    /// has completed; DisplayChartAsync dereferences it and is therefore never called before that.
    /// </summary>
    private PlotlyChart chart;
    /// <summary>
    /// Bound to the chart's Data parameter, with the DataChanged callback writing the chart's list
    /// back into this field.
    /// </summary>
    private IList<ITrace> data = new List<ITrace>();
    /// <summary>
    /// Responsive lets the chart resize with its card instead of keeping a fixed size.
    /// </summary>
    private Config config = new Config
    {
        Responsive = true
    };
    /// <summary>
    /// One y axis titled with the reading units; the x axis is left to the chart's defaults.
    /// </summary>
    private Layout layout = new Layout
    {
        YAxis = new List<Plotly.Blazor.LayoutLib.YAxis>
        {
            new Plotly.Blazor.LayoutLib.YAxis
            {
                Title = new Plotly.Blazor.LayoutLib.YAxisLib.Title
                {
                    Text = "ug/m3"
                }
            }
        }
    };

    /// <summary>
    /// Empty lists with capacity 0, so a render before loading finishes shows no alarms and no map
    /// markers rather than failing on null.
    /// </summary>
    private List<IAlarm> alarms = new(0);
    private List<IDevice> devices = new(0);
    /// <summary>
    /// Both stay 0 until DisplayStatsAsync succeeds; a failed count keeps the last value shown.
    /// </summary>
    private long TotalDevices;
    private long TotalAlarms;
    /// <summary>
    /// Shared by every loader; Dispose cancels whichever source is current.
    /// </summary>
    private CancellationTokenSource cts = new();
    private Guid subscriptionToken;
    #endregion

    /// <summary>
    /// Runs once per page instance. Any exception is only logged, so the page still renders with
    /// whatever fields were loaded.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // A fresh source replaces the one from the field initializer before any loader reads
            // cts.Token.
            cts = new CancellationTokenSource();

            // The subscription token is kept so that Dispose can unsubscribe.
            subscriptionToken = messageHub.Subscribe<Status>(async p => await FileImportedAsync(p));
            // For example, if now is day 40 of the year at 09:00, StartDate is day 10 at 09:00,
            // and the header shows both dates.
            StartDate = DateTime.Now.AddDays(-30);
            await SetupDisplayAsync();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, nameof(OnInitializedAsync));
        }
    }

    /// <summary>
    /// The chart component exists only after the first render has captured it, so the chart is
    /// filled here and only on that first render, not after every re-render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await DisplayChartAsync(cts.Token);
        }
    }

    /// <summary>
    /// Loads devices, recent alarms and totals, then re-renders. If ConnectToDatabase returns false
    /// it returns at once, leaving every field as it was and triggering no re-render.
    /// </summary>
    private async Task SetupDisplayAsync()
    {
        try
        {
            if (!genericRepository.ConnectToDatabase())
            {
                return;
            }

            // The totals are queried separately from the lists of devices and recent alarms.
            await GetDevicesAsync(cts.Token);
            // Each step has its own try/catch, so a failure here does not stop DisplayStatsAsync
            // from running.
            await DisplayAlarmsAsync(cts.Token);
            await DisplayStatsAsync(cts.Token);

            // InvokeAsync runs StateHasChanged on the renderer's dispatcher, which matters when
            // this method is reached from the message-hub callback rather than from a lifecycle
            // method.
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, nameof(SetupDisplayAsync));
        }
    }

    /// <summary>
    /// The token is checked only before the call and is not passed to the service, so a cancel that
    /// comes during the query does not stop it.
    /// </summary>
    private async Task GetDevicesAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            IEnumerable<IDevice> data = await deviceService.GetAllAsync();
            // Copies the result into a new list; on an exception the previous list stays, and the
            // map keeps showing the earlier markers.
            devices = new List<IDevice>(data);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, nameof(GetDevicesAsync));
            toastService.ShowError("An error has occurred: " + ex.Message);
        }
    }

    /// <summary>
    /// Counts come from the services, independent of the lists already loaded.
    /// </summary>
    private async Task DisplayStatsAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // If this call throws, TotalAlarms is not queried and both totals keep their earlier
            // values.
            TotalDevices = await deviceService.CountAllAsync();
            // Every alarm in the store is counted, not only the 30 loaded above.
            TotalAlarms = await alarmService.CountAllAsync();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, nameof(DisplayStatsAsync));
            toastService.ShowError("An error has occurred: " + ex.Message);
        }
    }

    /// <summary>
    /// Clears the chart, reads the readings from StartDate to now, turns them into Bar traces
    /// through the chart service and adds them one at a time. Errors are logged and shown as a
    /// toast.
    /// </summary>
    private async Task DisplayChartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Clear is awaited, so the old traces are gone before new ones are added and a failure
            // from Clear reaches the exception handler below.
            await chart.Clear(cancellationToken);
            // Replacing the field does not change what the chart displays until the next render
            // passes it in as Data.
            data = new List<ITrace>();
            // The end of the range is taken at call time, so after an import refresh the window
            // runs from the fixed StartDate to the current moment.
            List<IReadingHistory> readings = await readingHistoryService.GetReadingHistoryForDashboardAsync(StartDate, DateTime.Now);
            // The traces are copied into a list before the loop, so the chart service's sequence
            // is enumerated only once.
            List<Bar> traces = new(chartService.CreateDashboardChart(readings));
            foreach (Bar trace in traces)
            {
                // A cancel between traces returns at once, leaving the chart with only the traces
                // added so far.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                await chart.AddTrace(trace, null, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, nameof(DisplayChartAsync));
            toastService.ShowError("An error has occurred: " + ex.Message);
        }
    }

    /// <summary>
    /// Loads at most 30 alarms in the order the service returns them; the Alarms card total comes
    /// separately from DisplayStatsAsync.
    /// </summary>
    private async Task DisplayAlarmsAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            // The count here matches nothing else on the page; the total shown in the card can be
            // larger than the list.
            IEnumerable<IAlarm> data = await alarmService.GetMostRecentAsync(30);
            alarms = new List<IAlarm>(data);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, nameof(DisplayAlarmsAsync));
            toastService.ShowError("An error has occurred: " + ex.Message);
        }
    }

    /// <summary>
    /// Called through the message-hub subscription set up in OnInitializedAsync whenever a Status
    /// is published.
    /// </summary>
    private async Task FileImportedAsync(Status importStatus)
    {
        try
        {
            // Only a Success status refreshes the page; other import statuses are ignored.
            if (importStatus == Status.Success)
            {
                // SetupDisplayAsync runs first so devices, alarms and totals are fresh before the
                // chart is rebuilt; both steps use the shared token, so a page disposed in between
                // stops at the next cancellation check.
                await SetupDisplayAsync();
                await DisplayChartAsync(cts.Token);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, nameof(FileImportedAsync));
            toastService.ShowError("An error has occurred: " + ex.Message);
        }
    }

    /// <summary>
    /// Cancelling first makes any loader still in progress stop at its next check, and
    /// unsubscribing stops further import callbacks into this disposed page.
    /// </summary>
    public void Dispose()
    {
        cts.Cancel();
        messageHub.Unsubscribe(subscriptionToken);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can diff renders; inside the
    /// alarm loop the same numbers repeat for every alarm.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // This component is rendered above everything else, independent of the data loaded here.
        builder.OpenComponent<Shared.CheckDatabaseConnection>(0);
        builder.CloseComponent();
        builder.AddMarkupContent(1, "\r\n");

        // Header with date range
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex align-items-sm-center flex-column flex-sm-row mb-4");
        builder.AddMarkupContent(4, "<div class=\"mr-4 mb-3 mb-sm-0\"><h1 class=\"h3 mb-0 text-gray-800\">Dashboard</h1></div>\r\n    ");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "dropdown");
        builder.AddMarkupContent(7, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" class=\"feather feather-calendar text-primary mr-2\"><rect x=\"3\" y=\"4\" width=\"18\" height=\"18\" rx=\"2\" ry=\"2\"></rect><line x1=\"16\" y1=\"2\" x2=\"16\" y2=\"6\"></line><line x1=\"8\" y1=\"2\" x2=\"8\" y2=\"6\"></line><line x1=\"3\" y1=\"10\" x2=\"21\" y2=\"10\"></line></svg>");
        // StartDate is shown without a year and the current date with one.
        builder.AddContent(8, StartDate.ToString("dd MMM"));
        builder.AddContent(9, " - ");
        builder.AddContent(10, DateTime.Now.ToString("dd MMM yyyy"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n");

        // Stat cards
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "row");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "col-xl-3 col-md-6 mb-4");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "card border-left-primary shadow h-100 py-2");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "card-body");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "row no-gutters align-items-center");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "col mr-2");
        builder.AddMarkupContent(24, "<div class=\"text-xs font-weight-bold text-primary text-uppercase mb-1\">Total Devices</div>\r\n                        ");
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "h5 mb-0 font-weight-bold text-gray-800");
        // Rendered as the current field value, which is 0 until DisplayStatsAsync has run.
        builder.AddContent(27, TotalDevices);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(28, "\r\n                    ");
        builder.AddMarkupContent(29, "<div class=\"col-auto\"><i class=\"fas fa-window-restore fa-2x text-gray-300\"></i></div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(30, "\r\n    ");

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "col-xl-3 col-md-6 mb-4");
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "card border-left-danger shadow h-100 py-2");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "card-body");
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "row no-gutters align-items-center");
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "col mr-2");
        builder.AddMarkupContent(41, "<div class=\"text-xs font-weight-bold text-danger text-uppercase mb-1\">Alarms</div>\r\n                        ");
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "row no-gutters align-items-center");
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "col-auto");
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "h5 mb-0 mr-3 font-weight-bold text-gray-800");
        // Shows the count of all alarms, not the length of the 30-item list below.
        builder.AddContent(48, TotalAlarms);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(49, "\r\n                    ");
        builder.AddMarkupContent(50, "<div class=\"col-auto\"><i class=\"fas fa-exclamation-triangle fa-2x text-gray-300\"></i></div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(51, "\r\n    ");

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "col-xl-3 col-md-6 mb-4");
        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "card border-left-success shadow h-100 py-2");
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "card-body");
        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "row no-gutters align-items-center");
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "col mr-2");
        builder.AddMarkupContent(62, "<div class=\"text-xs font-weight-bold text-success text-uppercase mb-1\">Import Files</div>\r\n                        ");
        // The import component sits inside the third card; this page reacts to imports only
        // through the message-hub subscription.
        builder.OpenComponent<Shared.ImportFiles>(63);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(64, "\r\n                    ");
        builder.AddMarkupContent(65, "<div class=\"col-auto\"><i class=\"fas fa-file-code fa-2x text-gray-300\"></i></div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(66, "\r\n    ");

        // Static markup with a fixed text; nothing in this class updates it.
        builder.AddMarkupContent(67, "<div class=\"col-xl-3 col-md-6 mb-4\"><div class=\"card border-left-warning shadow h-100 py-2\"><div class=\"card-body\"><div class=\"row no-gutters align-items-center\"><div class=\"col mr-2\"><div class=\"text-xs font-weight-bold text-warning text-uppercase mb-1\">Version</div>\r\n                        <div class=\"h5 mb-0 font-weight-bold text-gray-800\">3.0.0</div></div>\r\n                    <div class=\"col-auto\"><i class=\"fas fa-info-circle fa-2x text-gray-300\"></i></div></div></div></div></div>");
        builder.CloseElement();
        builder.AddMarkupContent(68, "\r\n");

        // Readings chart and alarms list
        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "row");

        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "col-xl-8 col-lg-8");
        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "class", "card shadow mb-4");
        builder.AddMarkupContent(75, "<div class=\"card-header py-3 d-flex flex-row align-items-center justify-content-between\"><h6 class=\"m-0 font-weight-bold text-primary\">Readings Overview</h6></div>\r\n            ");
        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "card-body");
        // The Id, Config, Layout and Data parameters are passed with change callbacks, so values
        // the chart raises are stored back into the matching fields.
        builder.OpenComponent<PlotlyChart>(78);
        builder.AddComponentParameter(79, "Id", "DashboardChart");
        builder.AddComponentParameter(80, "Config", config);
        builder.AddComponentParameter(81, "ConfigChanged", EventCallback.Factory.Create<Config>(this, value => config = value));
        builder.AddComponentParameter(82, "Layout", layout);
        builder.AddComponentParameter(83, "LayoutChanged", EventCallback.Factory.Create<Layout>(this, value => layout = value));
        builder.AddComponentParameter(84, "Data", data);
        builder.AddComponentParameter(85, "DataChanged", EventCallback.Factory.Create<IList<ITrace>>(this, value => data = value));
        // This capture is the only place where chart is assigned; it happens when the component is
        // created during the first render.
        builder.AddComponentReferenceCapture(86, component => chart = (PlotlyChart)component);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(87, "\r\n            ");
        builder.AddMarkupContent(88, "<div class=\"card-footer\"><a class=\"text-xs d-flex align-items-center justify-content-between\" href=\"/dataanalysis\">View More</a></div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(89, "\r\n    ");

        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "col-xl-4 col-lg-4");
        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "card shadow mb-4");
        builder.AddMarkupContent(94, "<div class=\"card-header py-3 d-flex flex-row align-items-center justify-content-between\"><h6 class=\"m-0 font-weight-bold text-primary\">Alarms Overview</h6></div>\r\n            ");
        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "card-body");
        builder.AddAttribute(97, "style", "overflow-y: scroll; height: 390px;");
        // alarms starts as an empty list, so the loop simply emits nothing before loading or after
        // an empty result.
        if (alarms != null)
        {
            foreach (IAlarm alarm in alarms)
            {
                builder.OpenElement(98, "a");
                builder.AddAttribute(99, "class", "dropdown-item d-flex align-items-center");
                builder.AddAttribute(100, "href", "#");
                builder.AddMarkupContent(101, "<div class=\"mr-3\"><div class=\"icon-circle bg-danger\"><i class=\"fas fa-exclamation-triangle text-white\"></i></div></div>\r\n                            ");
                builder.OpenElement(102, "div");
                builder.OpenElement(103, "div");
                builder.AddAttribute(104, "class", "small text-gray-500");
                // StartTime is converted to local time before formatting, so the list shows times
                // in the server's time zone.
                builder.AddContent(105, alarm.StartTime.ToLocalTime().ToString("MMMM dd, yyyy · HH:mm"));
                builder.CloseElement();
                builder.AddMarkupContent(106, "\r\n                                ");
                builder.OpenElement(107, "div");
                builder.AddAttribute(108, "class", "small");
                builder.AddContent(109, alarm.Name);
                builder.AddContent(110, " ");
                builder.AddContent(111, alarm.Sensor);
                builder.AddMarkupContent(112, " <br> ");
                // The reading and its units are written directly after one another with no
                // separator.
                builder.AddContent(113, alarm.Rdg);
                builder.AddContent(114, alarm.Units);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(115, "\r\n            ");
        builder.AddMarkupContent(116, "<div class=\"card-footer\"><a class=\"text-xs d-flex align-items-center justify-content-between\" href=\"/alarms\">View More</a></div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(117, "\r\n\r\n\r\n");

        // Device location map
        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "row");
        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "col-xl-12 col-lg-12");
        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "card shadow mb-4");
        builder.AddMarkupContent(124, "<div class=\"card-header py-3 d-flex flex-row align-items-center justify-content-between\"><h6 class=\"m-0 font-weight-bold text-primary\">Location Overview</h6></div>\r\n            ");
        builder.OpenElement(125, "div");
        builder.AddAttribute(126, "class", "card-body");
        // The map is built through nested render fragments: zoom settings, then a tile layer
        // holding marker settings with one marker group fed from devices.
        builder.OpenComponent<Syncfusion.Blazor.Maps.SfMaps>(127);
        builder.AddAttribute(128, "ChildContent", (RenderFragment)(mapBuilder =>
        {
            mapBuilder.OpenComponent<Syncfusion.Blazor.Maps.MapsZoomSettings>(129);
            // Zoom starts enabled and is applied on first display; pinch, click and double-click
            // zoom are off, and the level is limited to 1 through 19.
            mapBuilder.AddComponentParameter(130, "Enable", true);
            mapBuilder.AddComponentParameter(131, "ShouldZoomInitially", true);
            mapBuilder.AddComponentParameter(132, "PinchZooming", false);
            mapBuilder.AddComponentParameter(133, "ZoomOnClick", false);
            mapBuilder.AddComponentParameter(134, "DoubleClickZoom", false);
            mapBuilder.AddComponentParameter(135, "MinZoom", 1d);
            mapBuilder.AddComponentParameter(136, "MaxZoom", 19d);
            mapBuilder.CloseComponent();
            mapBuilder.AddMarkupContent(137, "\r\n                    ");
            mapBuilder.OpenComponent<Syncfusion.Blazor.Maps.MapsLayers>(138);
            mapBuilder.AddAttribute(139, "ChildContent", (RenderFragment)(layersBuilder =>
            {
                layersBuilder.OpenComponent<Syncfusion.Blazor.Maps.MapsLayer<string>>(140);
                // Tiles are taken from a URL template in which the level and tile coordinates are
                // filled in for each tile.
                layersBuilder.AddComponentParameter(141, "UrlTemplate", "https://tile.openstreetmap.org/level/tileX/tileY.png");
                layersBuilder.AddAttribute(142, "ChildContent", (RenderFragment)(layerBuilder =>
                {
                    layerBuilder.OpenComponent<Syncfusion.Blazor.Maps.MapsMarkerSettings>(143);
                    layerBuilder.AddAttribute(144, "ChildContent", (RenderFragment)(markerSettingsBuilder =>
                    {
                        markerSettingsBuilder.OpenComponent<Syncfusion.Blazor.Maps.MapsMarker<IDevice>>(145);
                        markerSettingsBuilder.AddComponentParameter(146, "Visible", true);
                        markerSettingsBuilder.AddComponentParameter(147, "Height", 25d);
                        markerSettingsBuilder.AddComponentParameter(148, "Width", 25d);
                        // The current devices list is passed by reference at render time; a reload
                        // assigns a new list, which reaches the map only on the next render.
                        markerSettingsBuilder.AddComponentParameter(149, "DataSource", (IEnumerable<object>)devices);
                        markerSettingsBuilder.AddComponentParameter(150, "AnimationDuration", 0d);
                        // Color and shape are read from the device properties named by these
                        // paths, so each marker can differ per device.
                        markerSettingsBuilder.AddComponentParameter(151, "ColorValuePath", "Color");
                        markerSettingsBuilder.AddComponentParameter(152, "ShapeValuePath", "Marker");
                        markerSettingsBuilder.AddAttribute(153, "ChildContent", (RenderFragment)(markerBuilder =>
                        {
                            markerBuilder.OpenComponent<Syncfusion.Blazor.Maps.MapsMarkerTooltipSettings>(154);
                            markerBuilder.AddComponentParameter(155, "Visible", true);
                            // The tooltip text is read from each device's Tooltip property.
                            markerBuilder.AddComponentParameter(156, "ValuePath", "Tooltip");
                            markerBuilder.CloseComponent();
                        }));
                        markerSettingsBuilder.CloseComponent();
                    }));
                    layerBuilder.CloseComponent();
                }));
                layersBuilder.CloseComponent();
            }));
            mapBuilder.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(157, "\r\n            ");
        builder.AddMarkupContent(158, "<div class=\"card-footer\"><a class=\"text-xs d-flex align-items-center justify-content-between\" href=\"/dataanalysis\">View More</a></div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
