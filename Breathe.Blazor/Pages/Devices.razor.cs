/*
 * Serves the /devices page. A user picks a device from a list, edits its connection, settings and
 * location fields, and then either saves them to the database or, after a download, uploads the
 * settings to the hardware. The device's alarms and files appear in paged tables.
 * OnInitializedAsync calls SetupDisplayAsync to load the device list and every option list, and a
 * confirmed add or delete through a modal calls it again to reload. Clicking a device runs
 * SelectDeviceAsync, which fetches that device and then its files and alarms. Every form control
 * binds into the one selectedDevice object that Save, Download and Upload act on, and each render
 * reads selectedDevice, deviceSettingsDownloaded and isLoading to decide which tabs, menu items
 * and fields exist.
 */
using Blazored.Modal;
using Blazored.Modal.Services;
using Blazored.Toast.Services;
using BlazorPro.Spinkit;
using BlazorTable;
using Breathe.Blazor.Shared;
using Breathe.Core.Enums;
using Breathe.Core.Interfaces;
using Breathe.Core.Repositories;
using Breathe.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq.Expressions;

namespace Breathe.Blazor.Pages;

/// <summary>
/// The page answers the /devices route and renders inside MainLayout.
/// </summary>
[Route("/devices")]
[Layout(typeof(MainLayout))]
public class Devices : ComponentBase
{
    #region Properties

    /// <summary>
    /// Blazor sets every [Inject] property before OnInitializedAsync runs, so the null!
    /// initialisers only satisfy nullable analysis. Every catch block below logs through this
    /// logger, passing the exception and the method's name.
    /// </summary>
    [Inject]
    private ILogger<Devices> logger { get; set; } = null!;

    /// <summary>
    /// Used only for the ConnectToDatabase check at the start of SetupDisplayAsync. Every device,
    /// file and alarm read goes through the services below instead.
    /// </summary>
    [Inject]
    private IGenericRepository genericRepository { get; set; } = null!;

    /// <summary>
    /// Only IsLogging is read, and only while rendering the Actions menu. Nothing in this class
    /// listens for that flag changing, so the menu shows the flag's value as of the latest render.
    /// </summary>
    [Inject]
    private ILiveDataService liveDataService { get; set; } = null!;

    /// <summary>
    /// Every failure path on the page ends in ShowError with the exception message. Success
    /// messages and the missing-selection warning in ShowDeleteDeviceModal also go through this
    /// service.
    /// </summary>
    [Inject]
    private IToastService toastService { get; set; } = null!;

    /// <summary>
    /// Opens the add and delete dialogs. Each caller awaits the returned reference's Result to
    /// learn whether the user cancelled.
    /// </summary>
    [Inject]
    private IModalService Modal { get; set; } = null!;

    /// <summary>
    /// Supplies the alarm rows for the selected device, looked up by serial number in
    /// PopulateAlarmsAsync.
    /// </summary>
    [Inject]
    private IAlarmService alarmService { get; set; } = null!;

    /// <summary>
    /// Supplies the file rows for the selected device, looked up by serial number in
    /// PopulateFilesAsync.
    /// </summary>
    [Inject]
    private IAirxFileService airxFileService { get; set; } = null!;

    /// <summary>
    /// Carries most of the page's work. It loads all devices and the option lists, finds a device
    /// by serial number, writes a device to the database, checks settings, and downloads from or
    /// uploads to the hardware.
    /// </summary>
    [Inject]
    private IDeviceService deviceService { get; set; } = null!;

    /// <summary>
    /// Source of the links in the left-hand card. SetupDisplayAsync copies the service result into
    /// a new list, so a reload replaces this reference rather than editing it in place.
    /// </summary>
    private List<IDevice> devices = [];
    /// <summary>
    /// Sensor names offered in both alarm sensor selects and both 4-20mA sensor selects. The chosen
    /// name is stored as a string in the device settings.
    /// </summary>
    private List<string> pmSensors = [];
    /// <summary>
    /// Filled only in SetupDisplayAsync. A port that appears after the page loads shows in the Com
    /// Ports select only after a confirmed add or delete reloads the lists.
    /// </summary>
    private List<string> comPorts = [];
    /// <summary>
    /// Options for the Parity select. They come from the service, not from every member of the
    /// Parity enum.
    /// </summary>
    private List<Parity> parities = [];
    /// <summary>
    /// Feeds two selects, the connection baud rate on the About tab and the one in the Settings
    /// tab's Comms section. Both selects write the same property.
    /// </summary>
    private List<int> baudRates = [];
    /// <summary>
    /// Replaced with a new list on each device selection and emptied on each reload. The Alarms
    /// table takes this reference as its Items.
    /// </summary>
    private List<IAlarm> alarms = [];
    /// <summary>
    /// Handled the same way as alarms: rebuilt for each selected device, emptied on reload and
    /// passed to the Files table.
    /// </summary>
    private List<IAirxFile> files = [];
    /// <summary>
    /// The three enum sequences are deferred Cast queries over Enum.GetValues, not stored lists.
    /// Each render that lists their options enumerates them again.
    /// </summary>
    private IEnumerable<CommsProtocol> protocols = [];
    private IEnumerable<Endian> endians = [];
    private IEnumerable<PmUnits> pmUnits = [];
    /// <summary>
    /// Holds at most one entry, the current selection. SelectDeviceAsync and UpdateLocation reset
    /// it by Clear then Add, while SetupDisplayAsync swaps in a new empty collection. It can hold a
    /// single null entry when a serial number lookup finds nothing.
    /// </summary>
    private ObservableCollection<IDevice> selectedDevices = [];

    /// <summary>
    /// The one device that the details card edits. It is null until a link is clicked and again
    /// after each reload, and while it is null the details card body is empty.
    /// </summary>
    private IDevice? selectedDevice;
    /// <summary>
    /// Set only by DownloadAsync on success and cleared only by SelectDeviceAsync. It reveals the
    /// Settings pill and is the gate that UploadAsync checks.
    /// </summary>
    private bool deviceSettingsDownloaded;
    /// <summary>
    /// True while a download or upload is running. While it holds, the render shows the spinner
    /// instead of the tabs.
    /// </summary>
    private bool isLoading;

    #endregion

    #region Overrides

    /// <summary>
    /// Any failure during the first load is logged and shown as a toast, and the page then renders
    /// with empty lists.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Passing false skips the explicit re-render request, because the framework renders
            // after initialisation anyway. SetupDisplayAsync catches its own failures, so the
            // catch here only sees what escapes it.
            await SetupDisplayAsync(false);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "OnInitializedAsync");
            // Only the exception message reaches the toast. The full exception, with its stack,
            // goes to the logger under the method's name.
            toastService.ShowError($"An error has occurred: {ex.Message}");
        }
    }

    /// <summary>
    /// The render tree is built by hand. Each sequence number marks a fixed place in this method,
    /// and the renderer uses those numbers to diff one render against the next. Keep them constant
    /// and in ascending order. Never compute them at run time. Inside a loop, every iteration
    /// reuses the same numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Rendered at the top of every render with no parameters from this page. Any connection
        // status it shows comes from the component itself.
        builder.OpenComponent<CheckDatabaseConnection>(0);
        builder.CloseComponent();
        // Static markup frames such as this whitespace and the heading below compare equal on
        // every render, so after the first render the diff produces no DOM changes for them.
        builder.AddMarkupContent(1, "\r\n");
        // The page heading is a fixed markup string with no bound values. Editing it changes only
        // what is displayed.
        builder.AddMarkupContent(2, "<div class=\"d-sm-flex align-items-center justify-content-between mb-4\"><h1 class=\"h3 mb-0 text-gray-800\">Devices</h1></div>\r\n");
        // The outer row holds two columns: the device list takes 3 of 12 grid columns and the
        // details card takes the other 9 at large and extra-large widths.
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "row");

        // Device list
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "col-xl-3 col-lg-3");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "card shadow mb-4");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "card-header py-3 d-flex flex-row align-items-center justify-content-between");
        builder.AddMarkupContent(11, "<h6 class=\"m-0 font-weight-bold text-primary\">Devices</h6>\r\n                ");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "dropdown");
        // The Actions toggle is plain markup using Bootstrap's data-toggle, so opening the menu
        // happens in the browser. Only the items inside it carry Blazor handlers.
        builder.AddMarkupContent(14, "<button class=\"btn btn-primary dropdown-toggle\" id=\"dropdownMenuButton\" type=\"button\" data-toggle=\"dropdown\" aria-haspopup=\"true\" aria-expanded=\"false\">Actions</button>\r\n                    ");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "dropdown-menu");
        builder.AddAttribute(17, "aria-labelledby", "dropdownMenuButton");
        builder.OpenElement(18, "a");
        builder.AddAttribute(19, "class", "dropdown-item");
        // Creating the callback with this as the receiver makes the page re-render after
        // ShowAddNewDeviceModal finishes, so a reloaded device list shows up.
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddNewDeviceModal));
        builder.AddMarkupContent(21, "<i class=\"fas fa-plus-circle\"></i> Add New Device");
        builder.CloseElement();
        builder.AddMarkupContent(22, "\r\n                        ");
        builder.OpenElement(23, "a");
        builder.AddAttribute(24, "class", "dropdown-item");
        // Delete is always offered. ShowDeleteDeviceModal itself shows a warning and stops when no
        // device is selected.
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowDeleteDeviceModal));
        builder.AddMarkupContent(26, "<i class=\"fas fa-minus-circle\"></i> Delete Device");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, "\r\n            ");
        // The card body holds one link per device and nothing else, so with no devices it renders
        // empty.
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "card-body");

        if (devices != null)
        {
            foreach (var device in devices)
            {
                // Every device's link reuses sequence numbers 30 to 46. With no key set, the
                // renderer matches links by position, so after a reload each position is updated
                // in place with the device that now occupies it.
                builder.OpenElement(30, "a");
                builder.AddAttribute(31, "class", "dropdown-item d-flex align-items-center");
                // The lambda captures the foreach variable. C# gives that variable a fresh copy on
                // each iteration, so each link selects its own device by serial number.
                builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectDeviceAsync(device.SerNo)));
                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "mr-3");
                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "icon-circle bg-black text-yellow");
                // The icon letter is the first character of the name, for example "B" for "Boiler
                // 2". Substring(0, 1) needs a name at least one character long and throws during
                // rendering otherwise.
                builder.AddContent(37, device?.Name.Substring(0, 1));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(38, "\r\n                            ");
                builder.OpenElement(39, "div");
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "small text-gray-500");
                // LastSeen is formatted with the current thread culture. The month abbreviation
                // therefore follows the machine locale, for example "Mar 05, 2024" under en-US.
                builder.AddContent(42, device!.LastSeen.ToString("MMM dd, yyyy"));
                builder.CloseElement();
                builder.AddMarkupContent(43, "\r\n                                ");
                builder.OpenElement(44, "span");
                builder.AddAttribute(45, "class", "font-weight-bold");
                builder.AddContent(46, device.Name);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // These three closes end the card body, the card and the left column, in that order. Every
        // open needs a matching close, or the render fails.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(47, "\r\n    ");

        // Device details
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "col-xl-9 col-lg-9");
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "card shadow mb-4");
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "card-header py-3 d-flex flex-row align-items-center justify-content-between");
        // The pills switch panes through Bootstrap's data-toggle and their href targets. Each href
        // must match a pane id rendered further down, for example #aboutPill and the div with id
        // aboutPill.
        builder.OpenElement(54, "ul");
        builder.AddAttribute(55, "class", "nav nav-pills card-header-pills");
        builder.AddAttribute(56, "id", "cardPill");
        builder.AddAttribute(57, "role", "tablist");
        builder.AddMarkupContent(58, "<li class=\"nav-item\"><a class=\"nav-link active\" id=\"about-pill\" href=\"#aboutPill\" data-toggle=\"tab\" role=\"tab\" aria-controls=\"about\" aria-selected=\"true\">About</a></li>\r\n                    ");
        builder.AddMarkupContent(59, "<li class=\"nav-item\"><a class=\"nav-link\" id=\"location-pill\" href=\"#locationPill\" data-toggle=\"tab\" role=\"tab\" aria-controls=\"activities\" aria-selected=\"false\">Location</a></li>");

        // The Settings pill appears only after a download of the selected device has succeeded.
        // DownloadAsync sets the flag and SelectDeviceAsync clears it.
        if (deviceSettingsDownloaded)
        {
            // Sequence 60 is used only when the flag is set. The renderer inserts or removes this
            // one pill while the pills at 59 and 61 stay where they are.
            builder.AddMarkupContent(60, "<li class=\"nav-item\"><a class=\"nav-link\" id=\"activities-pill\" href=\"#activitiesPill\" data-toggle=\"tab\" role=\"tab\" aria-controls=\"activities\" aria-selected=\"false\">Settings</a></li>");
        }

        builder.AddMarkupContent(61, "<li class=\"nav-item\"><a class=\"nav-link\" id=\"alarms-pill\" href=\"#alarmsPill\" data-toggle=\"tab\" role=\"tab\" aria-controls=\"activities\" aria-selected=\"false\">Alarms</a></li>\r\n                    ");
        builder.AddMarkupContent(62, "<li class=\"nav-item\"><a class=\"nav-link\" id=\"files-pill\" href=\"#filesPill\" data-toggle=\"tab\" role=\"tab\" aria-controls=\"activities\" aria-selected=\"false\">Files</a></li>");
        builder.CloseElement();
        builder.AddMarkupContent(63, "\r\n                ");
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "dropdown text-right");
        builder.AddMarkupContent(66, "<button class=\"btn btn-primary dropdown-toggle\" id=\"settingsDropDownMenu\" type=\"button\" data-toggle=\"dropdown\" aria-haspopup=\"true\" aria-expanded=\"false\">Actions</button>\r\n                    ");
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "dropdown-menu");
        builder.AddAttribute(69, "aria-labelledby", "dropdownMenuButton");
        builder.OpenElement(70, "a");
        builder.AddAttribute(71, "class", "dropdown-item");
        // Save is always listed. With nothing selected, SaveAsync returns without any message.
        builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddMarkupContent(73, "<i class=\"far fa-save\"></i> Save");
        builder.CloseElement();

        // Download and Upload are offered only when the device has a real transport and the live
        // data service is not logging. While logging is running, only Save is available.
        if (selectedDevice != null && selectedDevice.Protocol != CommsProtocol.Offline && !liveDataService.IsLogging)
        {
            builder.OpenElement(74, "a");
            builder.AddAttribute(75, "class", "dropdown-item");
            // Download has to succeed before Upload does anything, because only DownloadAsync sets
            // the flag that UploadAsync checks.
            builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadAsync));
            builder.AddMarkupContent(77, "<i class=\"fas fa-download\"></i> Download Settings");
            builder.CloseElement();
            builder.AddMarkupContent(78, "\r\n                            ");
            builder.OpenElement(79, "a");
            builder.AddAttribute(80, "class", "dropdown-item");
            builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UploadAsync));
            builder.AddMarkupContent(82, "<i class=\"fas fa-upload\"></i> Upload Settings");
            builder.CloseElement();
        }

        // These closes end the dropdown menu, the dropdown and the card header. Download and
        // Upload are in the menu only when the condition above holds.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(83, "\r\n            ");
        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "card-body");

        // While a download or upload runs, the spinner replaces the whole details body, so no tab
        // can be edited mid-transfer.
        if (isLoading)
        {
            // The Circle spinner comes from BlazorPro.Spinkit with its default settings. It
            // appears because an async handler triggers a render when it first awaits, after
            // isLoading has already been set.
            builder.OpenComponent<Circle>(86);
            builder.CloseComponent();
        }
        else if (selectedDevice != null)
        {
            // All five panes are rendered together, and only CSS classes decide which one is
            // visible. While isLoading holds, this whole block is left out. After a download or
            // upload it is therefore rebuilt from the markup, and the About pane is visible again.
            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "tab-content");
            builder.AddAttribute(89, "id", "cardPillContent");

            // About tab
            builder.OpenElement(90, "div");
            // Only About starts with "active show". The other panes have just "tab-pane fade"
            // until Bootstrap changes their classes in the browser. The renderer diffs against its
            // own previous tree rather than the DOM, so a re-render with the same class string
            // leaves Bootstrap's changes in place.
            builder.AddAttribute(91, "class", "tab-pane fade active show");
            builder.AddAttribute(92, "id", "aboutPill");
            builder.AddAttribute(93, "role", "tabpanel");
            builder.AddAttribute(94, "aria-labelledby", "about-pill");

            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "form-group");
            builder.AddMarkupContent(97, "<label for=\"serNo\">Serial Number</label>\r\n                                    ");
            builder.OpenElement(98, "input");
            builder.AddAttribute(99, "id", "serNo");
            builder.AddAttribute(100, "type", "text");
            builder.AddAttribute(101, "class", "form-control");
            // The serial number identifies the device for every service call (files, alarms,
            // delete), so the field is shown but cannot be edited.
            builder.AddAttribute(102, "readonly");
            // FormatValue returns a string unchanged, so the box shows SerNo exactly as stored.
            builder.AddAttribute(103, "value", BindConverter.FormatValue(selectedDevice.SerNo));
            builder.AddAttribute(104, "onchange", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.SerNo = value, selectedDevice.SerNo));
            // SetUpdatesAttributeName tells the renderer which DOM attribute the binder writes
            // back to. Without it, the input can show a stale value after the bound property
            // changes.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(105, "\r\n                                ");

            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "form-group");
            builder.AddMarkupContent(108, "<label for=\"deviceName\">Device Name</label>\r\n                                    ");
            builder.OpenElement(109, "input");
            builder.AddAttribute(110, "id", "deviceName");
            builder.AddAttribute(111, "type", "text");
            builder.AddAttribute(112, "class", "form-control");
            builder.AddAttribute(113, "value", BindConverter.FormatValue(selectedDevice.Name));
            // oninput writes the name on every keystroke rather than on blur. Nothing is persisted
            // until Save or Upload runs.
            builder.AddAttribute(114, "oninput", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.Name = value, selectedDevice.Name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(115, "\r\n                                ");

            builder.OpenElement(116, "div");
            builder.AddAttribute(117, "class", "form-group");
            builder.AddMarkupContent(118, "<label for=\"protocol\">Protocol</label>\r\n                                    ");
            // Picking a protocol writes selectedDevice.Protocol and re-renders. The serial,
            // Ethernet and Modbus fields below and the Download and Upload menu items above all
            // test that property, so they appear or disappear at once.
            builder.OpenElement(119, "select");
            builder.AddAttribute(120, "class", "form-control");
            // Enum options use the member name as both value and text. The binder parses that name
            // back into the enum, so renaming a member changes what the select round-trips.
            builder.AddAttribute(121, "value", BindConverter.FormatValue<CommsProtocol>(selectedDevice.Protocol));
            builder.AddAttribute(122, "onchange", EventCallback.Factory.CreateBinder<CommsProtocol>(this, value => selectedDevice!.Protocol = value, selectedDevice.Protocol));
            builder.SetUpdatesAttributeName("value");

            if (comPorts != null)
            {
                // One option is rendered per CommsProtocol member with no filtering, so Offline
                // can be chosen like any other protocol.
                foreach (var protocol in protocols)
                {
                    builder.OpenElement(123, "option");
                    builder.AddAttribute(124, "value", protocol);
                    builder.AddContent(125, protocol);
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            builder.CloseElement();

            // Serial settings are rendered only for the Serial protocol. Switching protocol hides
            // these fields but leaves their values on the device object.
            if (selectedDevice.Protocol == CommsProtocol.Serial)
            {
                builder.OpenElement(126, "div");
                builder.AddAttribute(127, "class", "form-group");
                builder.AddMarkupContent(128, "<label for=\"comPorts\">Com Ports</label>\r\n                                        ");
                builder.OpenElement(129, "select");
                builder.AddAttribute(130, "class", "form-control");
                // Rendering the select writes nothing back. The device keeps its stored ComPort
                // until the user picks an option and the change binder runs.
                builder.AddAttribute(131, "value", BindConverter.FormatValue(selectedDevice.ComPort));
                builder.AddAttribute(132, "onchange", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.ComPort = value, selectedDevice.ComPort));
                builder.SetUpdatesAttributeName("value");

                if (comPorts != null)
                {
                    // Each port name from GetComPorts is both the option's value and its text, so
                    // the stored ComPort is exactly that name.
                    foreach (var comPort in comPorts)
                    {
                        builder.OpenElement(133, "option");
                        builder.AddAttribute(134, "value", comPort);
                        builder.AddContent(135, comPort);
                        builder.CloseElement();
                    }
                }

                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(136, "\r\n                                    ");

                builder.OpenElement(137, "div");
                builder.AddAttribute(138, "class", "form-group");
                builder.AddMarkupContent(139, "<label for=\"baudRates\">Baud Rate</label>\r\n                                        ");
                builder.OpenElement(140, "select");
                builder.AddAttribute(141, "class", "form-control");
                // The binder parses the chosen option's text back into BaudRate, so picking the
                // option 9600 sets BaudRate to 9600.
                builder.AddAttribute(142, "value", BindConverter.FormatValue(selectedDevice.BaudRate));
                builder.AddAttribute(143, "onchange", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.BaudRate = value, selectedDevice.BaudRate));
                builder.SetUpdatesAttributeName("value");

                if (comPorts != null)
                {
                    foreach (var baudRate in baudRates)
                    {
                        builder.OpenElement(144, "option");
                        builder.AddAttribute(145, "value", baudRate);
                        builder.AddContent(146, baudRate);
                        builder.CloseElement();
                    }
                }

                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(147, "\r\n                                    ");

                builder.OpenElement(148, "div");
                builder.AddAttribute(149, "class", "form-group");
                builder.AddMarkupContent(150, "<label for=\"parity\">Parity</label>\r\n                                        ");
                builder.OpenElement(151, "select");
                builder.AddAttribute(152, "class", "form-control");
                // Parity here is the System.IO.Ports enum. Its member names, such as None or Even,
                // are what the options carry and what the binder parses.
                builder.AddAttribute(153, "value", BindConverter.FormatValue<Parity>(selectedDevice.Parity));
                builder.AddAttribute(154, "onchange", EventCallback.Factory.CreateBinder<Parity>(this, value => selectedDevice!.Parity = value, selectedDevice.Parity));
                builder.SetUpdatesAttributeName("value");

                if (comPorts != null)
                {
                    foreach (var parity in parities)
                    {
                        builder.OpenElement(155, "option");
                        builder.AddAttribute(156, "value", parity);
                        builder.AddContent(157, parity);
                        builder.CloseElement();
                    }
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            // The Ethernet block appears only for that protocol. Its address and port values stay
            // on the device when the protocol is changed.
            if (selectedDevice.Protocol == CommsProtocol.Ethernet)
            {
                builder.OpenElement(158, "div");
                builder.AddAttribute(159, "class", "form-group");
                builder.AddMarkupContent(160, "<label for=\"ipAddress\">IP Address</label>\r\n                                    ");
                builder.OpenElement(161, "input");
                builder.AddAttribute(162, "id", "ipAddress");
                builder.AddAttribute(163, "type", "text");
                builder.AddAttribute(164, "class", "form-control");
                // The address is kept as plain text. Nothing on this page parses or checks it
                // before Save or Upload.
                builder.AddAttribute(165, "value", BindConverter.FormatValue(selectedDevice.IpAddress));
                // Unlike the oninput fields, this onchange binder writes only when the field loses
                // focus or Enter commits the text.
                builder.AddAttribute(166, "onchange", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.IpAddress = value, selectedDevice.IpAddress));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(167, "\r\n                                ");

                builder.OpenElement(168, "div");
                builder.AddAttribute(169, "class", "form-group");
                builder.AddMarkupContent(170, "<label for=\"port\">Port</label>\r\n                                    ");
                builder.OpenElement(171, "input");
                builder.AddAttribute(172, "id", "port");
                builder.AddAttribute(173, "type", "number");
                // The min and max attributes are hints to the browser's number control only. The
                // binder does no range checks of its own.
                builder.AddAttribute(174, "min", "1");
                builder.AddAttribute(175, "max", int.MaxValue);
                builder.AddAttribute(176, "class", "form-control");
                // InvariantCulture is used both for formatting and in the binder. The number
                // therefore round-trips with a '.' decimal separator whatever the machine locale
                // is.
                builder.AddAttribute(177, "value", BindConverter.FormatValue(selectedDevice.PortNumber, CultureInfo.InvariantCulture));
                // A cleared box sends an empty string, which the binder turns into the type's
                // default, so PortNumber becomes 0 even though the min hint is 1. Non-empty text
                // that fails to parse leaves PortNumber unchanged, and the box shows the old value
                // again on the next render.
                builder.AddAttribute(178, "onchange", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.PortNumber = value, selectedDevice.PortNumber, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }

            // The Modbus address and email option apply to both Modbus transports. For the Offline
            // protocol these fields stay hidden.
            if (selectedDevice.Protocol == CommsProtocol.Ethernet || selectedDevice.Protocol == CommsProtocol.Serial)
            {
                builder.OpenElement(179, "div");
                builder.AddAttribute(180, "class", "form-group");
                builder.AddMarkupContent(181, "<label for=\"modbusAddress\">Modbus Address</label>\r\n                                        ");
                builder.OpenElement(182, "input");
                builder.AddAttribute(183, "id", "modbusAddress");
                builder.AddAttribute(184, "type", "number");
                builder.AddAttribute(185, "min", "1");
                builder.AddAttribute(186, "max", int.MaxValue);
                builder.AddAttribute(187, "class", "form-control");
                // This connection-level SlaveId follows the same parsing rules as the port, so
                // clearing the box stores 0.
                builder.AddAttribute(188, "value", BindConverter.FormatValue(selectedDevice.SlaveId, CultureInfo.InvariantCulture));
                builder.AddAttribute(189, "onchange", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.SlaveId = value, selectedDevice.SlaveId, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(190, "\r\n                                    ");

                builder.OpenElement(191, "div");
                builder.AddAttribute(192, "class", "custom-control custom-checkbox");
                builder.OpenElement(193, "input");
                builder.AddAttribute(194, "class", "custom-control-input");
                builder.AddAttribute(195, "id", "sendEmailAlerts");
                builder.AddAttribute(196, "type", "checkbox");
                // A checkbox binds through its checked attribute. The bool binder reads the box's
                // ticked state on each change.
                builder.AddAttribute(197, "checked", BindConverter.FormatValue(selectedDevice.SendEmailAlerts));
                // Changing the box re-renders at once, which adds or removes the Email Address
                // field below.
                builder.AddAttribute(198, "onchange", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.SendEmailAlerts = value, selectedDevice.SendEmailAlerts));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddMarkupContent(199, "\r\n                                        ");
                builder.AddMarkupContent(200, "<label class=\"custom-control-label\" for=\"sendEmailAlerts\">Send Email Alerts</label>");
                builder.CloseElement();
            }

            // The email field depends only on SendEmailAlerts. It still shows for a device whose
            // protocol hides the checkbox, as long as the flag was set earlier.
            if (selectedDevice.SendEmailAlerts)
            {
                builder.OpenElement(201, "div");
                builder.AddAttribute(202, "class", "form-group");
                builder.AddMarkupContent(203, "<label for=\"emailAddress\">Email Address</label>\r\n                                        ");
                builder.OpenElement(204, "input");
                builder.AddAttribute(205, "id", "emailAddress");
                builder.AddAttribute(206, "type", "text");
                builder.AddAttribute(207, "class", "form-control");
                builder.AddAttribute(208, "value", BindConverter.FormatValue(selectedDevice.EmailAddress));
                // Written on every keystroke with no format check on this page. The address is
                // persisted only when Save or Upload passes the device to the service.
                builder.AddAttribute(209, "oninput", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.EmailAddress = value, selectedDevice.EmailAddress));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(210, "\r\n                            ");

            // Settings tab
            builder.OpenElement(211, "div");
            // The Settings pane is rendered for every selected device, even before a download.
            // Until DownloadAsync sets the flag, though, there is no pill linking to it.
            builder.AddAttribute(212, "class", "tab-pane fade");
            builder.AddAttribute(213, "id", "activitiesPill");
            builder.AddAttribute(214, "role", "tabpanel");
            builder.AddAttribute(215, "aria-labelledby", "activities-pill");

            // Each form-group below is one settings section with a bold heading. Its fields bind
            // to selectedDevice.Settings, not to the device's own connection fields.
            builder.OpenElement(216, "div");
            builder.AddAttribute(217, "class", "form-group");
            builder.AddMarkupContent(218, "<h6 class=\"font-weight-bold text-primary\">PM Sizes</h6>\r\n                                    ");
            builder.AddMarkupContent(219, "<label for=\"pmA\">Channel 1</label>\r\n                                    ");
            builder.OpenElement(220, "input");
            builder.AddAttribute(221, "id", "pmA");
            builder.AddAttribute(222, "type", "number");
            builder.AddAttribute(223, "min", "0");
            // The channel inputs are limited to 0–10 in the browser. The values are sent to the
            // device only after CheckDeviceSettingsAreValid accepts them in UploadAsync.
            builder.AddAttribute(224, "max", "10");
            builder.AddAttribute(225, "class", "form-control");
            // The four channel inputs bind with InvariantCulture in both directions and write on
            // every keystroke.
            builder.AddAttribute(226, "value", BindConverter.FormatValue(selectedDevice.Settings.PmA, CultureInfo.InvariantCulture));
            // Because the binder parses on each keystroke, erasing the box completely stores the
            // type's default, and the next digit typed replaces it.
            builder.AddAttribute(227, "oninput", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.Settings.PmA = value, selectedDevice.Settings.PmA, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(228, "\r\n                                    ");
            builder.AddMarkupContent(229, "<label for=\"pmB\">Channel 2</label>\r\n                                    ");
            builder.OpenElement(230, "input");
            builder.AddAttribute(231, "id", "pmB");
            builder.AddAttribute(232, "type", "number");
            builder.AddAttribute(233, "min", "0");
            builder.AddAttribute(234, "max", "10");
            builder.AddAttribute(235, "class", "form-control");
            builder.AddAttribute(236, "value", BindConverter.FormatValue(selectedDevice.Settings.PmB, CultureInfo.InvariantCulture));
            builder.AddAttribute(237, "oninput", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.Settings.PmB = value, selectedDevice.Settings.PmB, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(238, "\r\n                                    ");
            builder.AddMarkupContent(239, "<label for=\"pmC\">Channel 3</label>\r\n                                    ");
            builder.OpenElement(240, "input");
            builder.AddAttribute(241, "id", "pmC");
            builder.AddAttribute(242, "type", "number");
            builder.AddAttribute(243, "min", "0");
            builder.AddAttribute(244, "max", "10");
            builder.AddAttribute(245, "class", "form-control");
            builder.AddAttribute(246, "value", BindConverter.FormatValue(selectedDevice.Settings.PmC, CultureInfo.InvariantCulture));
            builder.AddAttribute(247, "oninput", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.Settings.PmC = value, selectedDevice.Settings.PmC, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(248, "\r\n                                    ");
            builder.AddMarkupContent(249, "<label for=\"pmD\">Channel 4</label>\r\n                                    ");
            builder.OpenElement(250, "input");
            builder.AddAttribute(251, "id", "pmD");
            builder.AddAttribute(252, "type", "number");
            builder.AddAttribute(253, "min", "0");
            builder.AddAttribute(254, "max", "10");
            builder.AddAttribute(255, "class", "form-control");
            builder.AddAttribute(256, "value", BindConverter.FormatValue(selectedDevice.Settings.PmD, CultureInfo.InvariantCulture));
            builder.AddAttribute(257, "oninput", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.Settings.PmD = value, selectedDevice.Settings.PmD, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(258, "\r\n                                ");

            // Both averaging timespans are in minutes, as their labels say, with a browser range
            // of 1 to 65535.
            builder.OpenElement(259, "div");
            builder.AddAttribute(260, "class", "form-group");
            builder.AddMarkupContent(261, "<h6 class=\"font-weight-bold text-primary\">Averages</h6>\r\n                                    ");
            builder.AddMarkupContent(262, "<label for=\"avgOneTimespan\">Avg 1 Timespan (mins)</label>\r\n                                    ");
            builder.OpenElement(263, "input");
            builder.AddAttribute(264, "id", "avgOneTimespan");
            builder.AddAttribute(265, "type", "number");
            builder.AddAttribute(266, "min", "1");
            // Timespans are ushort, so the browser maximum matches the type's 65535 limit.
            builder.AddAttribute(267, "max", ushort.MaxValue);
            builder.AddAttribute(268, "class", "form-control");
            // The explicit ushort type argument selects the ushort overloads of FormatValue and
            // CreateBinder. A value typed as 15 therefore stores 15 minutes, whatever the locale.
            builder.AddAttribute(269, "value", BindConverter.FormatValue<ushort>(selectedDevice.Settings.AverageATimespan, CultureInfo.InvariantCulture));
            builder.AddAttribute(270, "oninput", EventCallback.Factory.CreateBinder<ushort>(this, value => selectedDevice!.Settings.AverageATimespan = value, selectedDevice.Settings.AverageATimespan, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(271, "\r\n                                    ");
            builder.AddMarkupContent(272, "<label for=\"avgTwoTimespan\">Avg 2 Timespan (mins)</label>\r\n                                    ");
            builder.OpenElement(273, "input");
            builder.AddAttribute(274, "id", "avgTwoTimespan");
            builder.AddAttribute(275, "type", "number");
            builder.AddAttribute(276, "min", "1");
            builder.AddAttribute(277, "max", ushort.MaxValue);
            builder.AddAttribute(278, "class", "form-control");
            builder.AddAttribute(279, "value", BindConverter.FormatValue<ushort>(selectedDevice.Settings.AverageBTimespan, CultureInfo.InvariantCulture));
            builder.AddAttribute(280, "oninput", EventCallback.Factory.CreateBinder<ushort>(this, value => selectedDevice!.Settings.AverageBTimespan = value, selectedDevice.Settings.AverageBTimespan, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(281, "\r\n                                ");

            builder.OpenElement(282, "div");
            builder.AddAttribute(283, "class", "form-group");
            builder.AddMarkupContent(284, "<h6 class=\"font-weight-bold text-primary\">Comms</h6>\r\n                                    ");
            builder.AddMarkupContent(285, "<label for=\"settingsBaudRate\">Baud Rate</label>\r\n                                    ");
            builder.OpenElement(286, "select");
            builder.AddAttribute(287, "id", "settingsBaudRate");
            builder.AddAttribute(288, "class", "form-control");
            // This select binds to the same selectedDevice.BaudRate as the About tab's select, so
            // the two controls always show the same value.
            builder.AddAttribute(289, "value", BindConverter.FormatValue(selectedDevice.BaudRate));
            builder.AddAttribute(290, "onchange", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.BaudRate = value, selectedDevice.BaudRate));
            builder.SetUpdatesAttributeName("value");

            if (comPorts != null)
            {
                foreach (var baudRate in baudRates)
                {
                    builder.OpenElement(291, "option");
                    builder.AddAttribute(292, "value", baudRate);
                    builder.AddContent(293, baudRate);
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            builder.AddMarkupContent(294, "\r\n                                    ");
            builder.AddMarkupContent(295, "<label for=\"settingsModbusAddress\">Modbus Address</label>\r\n                                    ");
            builder.OpenElement(296, "input");
            builder.AddAttribute(297, "id", "settingsModbusAddress");
            builder.AddAttribute(298, "type", "number");
            builder.AddAttribute(299, "min", "1");
            // This field's browser maximum is 65535, while the About tab's Modbus Address allows
            // up to int.MaxValue. The two fields hold separate values.
            builder.AddAttribute(300, "max", ushort.MaxValue);
            builder.AddAttribute(301, "class", "form-control");
            // This is Settings.SlaveId, which is separate from the connection SlaveId on the About
            // tab. One value is held in the device settings; the other is the address used to
            // reach it.
            builder.AddAttribute(302, "value", BindConverter.FormatValue(selectedDevice.Settings.SlaveId, CultureInfo.InvariantCulture));
            builder.AddAttribute(303, "oninput", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.Settings.SlaveId = value, selectedDevice.Settings.SlaveId, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(304, "\r\n                                ");

            builder.OpenElement(305, "div");
            builder.AddAttribute(306, "class", "form-group");
            builder.AddMarkupContent(307, "<h6 class=\"font-weight-bold text-primary\">Alarm 1</h6>\r\n                                    ");
            builder.OpenElement(308, "div");
            builder.AddAttribute(309, "class", "custom-control custom-checkbox");
            builder.OpenElement(310, "input");
            builder.AddAttribute(311, "class", "custom-control-input");
            builder.AddAttribute(312, "id", "alarmOneEnabled");
            builder.AddAttribute(313, "type", "checkbox");
            // Ticking the box writes AlarmAEnabled and re-renders, which reveals the sensor select
            // and the threshold input below.
            builder.AddAttribute(314, "checked", BindConverter.FormatValue(selectedDevice.Settings.AlarmAEnabled));
            builder.AddAttribute(315, "onchange", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.Settings.AlarmAEnabled = value, selectedDevice.Settings.AlarmAEnabled));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(316, "\r\n                                        ");
            builder.AddMarkupContent(317, "<label class=\"custom-control-label\" for=\"alarmOneEnabled\">Enabled</label>");
            builder.CloseElement();

            // The sensor and threshold controls show only while the alarm is enabled. Unticking
            // the box hides them but does not clear AlarmA or AlarmAThreshold.
            if (selectedDevice.Settings.AlarmAEnabled)
            {
                builder.AddMarkupContent(318, "<label for=\"alarmOne\">Sensor</label>\r\n                                        ");
                builder.OpenElement(319, "select");
                builder.AddAttribute(320, "id", "alarmOne");
                builder.AddAttribute(321, "class", "form-control");
                builder.AddAttribute(322, "value", BindConverter.FormatValue(selectedDevice.Settings.AlarmA));
                // The alarm sensor is stored as the chosen name from pmSensors.
                builder.AddAttribute(323, "onchange", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.Settings.AlarmA = value, selectedDevice.Settings.AlarmA));
                builder.SetUpdatesAttributeName("value");

                if (pmSensors != null)
                {
                    foreach (var sensor in pmSensors)
                    {
                        builder.OpenElement(324, "option");
                        builder.AddAttribute(325, "value", sensor);
                        builder.AddContent(326, sensor);
                        builder.CloseElement();
                    }
                }

                builder.CloseElement();
                builder.AddMarkupContent(327, "\r\n                                        ");
                builder.AddMarkupContent(328, "<label for=\"alarmOneThreshold\">Threshold</label>\r\n                                        ");
                builder.OpenElement(329, "input");
                builder.AddAttribute(330, "id", "alarmOneThreshold");
                builder.AddAttribute(331, "type", "number");
                builder.AddAttribute(332, "min", "1");
                // The threshold's browser range is 1 to 65535, the full positive range of the
                // ushort it binds to.
                builder.AddAttribute(333, "max", ushort.MaxValue);
                builder.AddAttribute(334, "class", "form-control");
                builder.AddAttribute(335, "value", BindConverter.FormatValue<ushort>(selectedDevice.Settings.AlarmAThreshold, CultureInfo.InvariantCulture));
                builder.AddAttribute(336, "oninput", EventCallback.Factory.CreateBinder<ushort>(this, value => selectedDevice!.Settings.AlarmAThreshold = value, selectedDevice.Settings.AlarmAThreshold, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(337, "\r\n                                ");

            builder.OpenElement(338, "div");
            builder.AddAttribute(339, "class", "form-group");
            builder.AddMarkupContent(340, "<h6 class=\"font-weight-bold text-primary\">Alarm 2</h6>\r\n                                    ");
            builder.OpenElement(341, "div");
            builder.AddAttribute(342, "class", "custom-control custom-checkbox");
            builder.OpenElement(343, "input");
            builder.AddAttribute(344, "class", "custom-control-input");
            builder.AddAttribute(345, "id", "alarmTwoEnabled");
            builder.AddAttribute(346, "type", "checkbox");
            builder.AddAttribute(347, "checked", BindConverter.FormatValue(selectedDevice.Settings.AlarmBEnabled));
            builder.AddAttribute(348, "onchange", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.Settings.AlarmBEnabled = value, selectedDevice.Settings.AlarmBEnabled));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(349, "\r\n                                        ");
            builder.AddMarkupContent(350, "<label class=\"custom-control-label\" for=\"alarmTwoEnabled\">Enabled</label>");
            builder.CloseElement();

            // Alarm 2 follows the same pattern as Alarm 1, with its own AlarmB, AlarmBEnabled and
            // AlarmBThreshold fields and its own sequence numbers.
            if (selectedDevice.Settings.AlarmBEnabled)
            {
                builder.AddMarkupContent(351, "<label for=\"alarmTwo\">Sensor</label>\r\n                                        ");
                builder.OpenElement(352, "select");
                builder.AddAttribute(353, "id", "alarmTwo");
                builder.AddAttribute(354, "class", "form-control");
                builder.AddAttribute(355, "value", BindConverter.FormatValue(selectedDevice.Settings.AlarmB));
                builder.AddAttribute(356, "onchange", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.Settings.AlarmB = value, selectedDevice.Settings.AlarmB));
                builder.SetUpdatesAttributeName("value");

                if (pmSensors != null)
                {
                    foreach (var sensor in pmSensors)
                    {
                        builder.OpenElement(357, "option");
                        builder.AddAttribute(358, "value", sensor);
                        builder.AddContent(359, sensor);
                        builder.CloseElement();
                    }
                }

                builder.CloseElement();
                builder.AddMarkupContent(360, "\r\n                                        ");
                builder.AddMarkupContent(361, "<label for=\"alarmTwoThreshold\">Threshold </label>\r\n                                        ");
                builder.OpenElement(362, "input");
                builder.AddAttribute(363, "id", "alarmTwoThreshold");
                builder.AddAttribute(364, "type", "number");
                builder.AddAttribute(365, "min", "1");
                builder.AddAttribute(366, "max", ushort.MaxValue);
                builder.AddAttribute(367, "class", "form-control");
                builder.AddAttribute(368, "value", BindConverter.FormatValue<ushort>(selectedDevice.Settings.AlarmBThreshold, CultureInfo.InvariantCulture));
                builder.AddAttribute(369, "oninput", EventCallback.Factory.CreateBinder<ushort>(this, value => selectedDevice!.Settings.AlarmBThreshold = value, selectedDevice.Settings.AlarmBThreshold, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(370, "\r\n                                ");

            builder.OpenElement(371, "div");
            builder.AddAttribute(372, "class", "form-group");
            builder.AddMarkupContent(373, "<h6 class=\"font-weight-bold text-primary\">4-20mA Channel 1</h6>\r\n                                    ");
            builder.OpenElement(374, "div");
            builder.AddAttribute(375, "class", "custom-control custom-checkbox");
            builder.OpenElement(376, "input");
            builder.AddAttribute(377, "class", "custom-control-input");
            builder.AddAttribute(378, "id", "fourtToTwentyOneEnabled");
            builder.AddAttribute(379, "type", "checkbox");
            builder.AddAttribute(380, "checked", BindConverter.FormatValue(selectedDevice.Settings.FourToTwentyAEnabled));
            builder.AddAttribute(381, "onchange", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.Settings.FourToTwentyAEnabled = value, selectedDevice.Settings.FourToTwentyAEnabled));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(382, "\r\n                                        ");
            builder.AddMarkupContent(383, "<label class=\"custom-control-label\" for=\"fourtToTwentyOneEnabled\">Enabled</label>");
            builder.CloseElement();

            // The sensor and scaling controls show only while the channel is enabled. Disabling
            // the channel keeps the previous sensor and scaling values.
            if (selectedDevice.Settings.FourToTwentyAEnabled)
            {
                builder.AddMarkupContent(384, "<label for=\"fourtToTwentyChannelOne\">Sensor</label>\r\n                                        ");
                builder.OpenElement(385, "select");
                builder.AddAttribute(386, "id", "fourtToTwentyChannelOne");
                builder.AddAttribute(387, "class", "form-control");
                builder.AddAttribute(388, "value", BindConverter.FormatValue(selectedDevice.Settings.FourToTwentyA));
                builder.AddAttribute(389, "onchange", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.Settings.FourToTwentyA = value, selectedDevice.Settings.FourToTwentyA));
                builder.SetUpdatesAttributeName("value");

                if (pmSensors != null)
                {
                    foreach (var sensor in pmSensors)
                    {
                        builder.OpenElement(390, "option");
                        builder.AddAttribute(391, "value", sensor);
                        builder.AddContent(392, sensor);
                        builder.CloseElement();
                    }
                }

                builder.CloseElement();
                builder.AddMarkupContent(393, "\r\n                                        ");
                builder.AddMarkupContent(394, "<label for=\"fourToTwentOneScaling\">Scaling</label>\r\n                                        ");
                builder.OpenElement(395, "input");
                builder.AddAttribute(396, "id", "fourToTwentOneScaling");
                builder.AddAttribute(397, "type", "number");
                builder.AddAttribute(398, "min", "1");
                // Scaling uses the same 1 to 65535 browser range as the alarm thresholds.
                builder.AddAttribute(399, "max", ushort.MaxValue);
                builder.AddAttribute(400, "class", "form-control");
                builder.AddAttribute(401, "value", BindConverter.FormatValue<ushort>(selectedDevice.Settings.FourToTwentyAScaling, CultureInfo.InvariantCulture));
                builder.AddAttribute(402, "oninput", EventCallback.Factory.CreateBinder<ushort>(this, value => selectedDevice!.Settings.FourToTwentyAScaling = value, selectedDevice.Settings.FourToTwentyAScaling, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(403, "\r\n                                ");

            builder.OpenElement(404, "div");
            builder.AddAttribute(405, "class", "form-group");
            builder.AddMarkupContent(406, "<h6 class=\"font-weight-bold text-primary\">4-20mA Channel 2</h6>\r\n                                    ");
            builder.OpenElement(407, "div");
            builder.AddAttribute(408, "class", "custom-control custom-checkbox");
            builder.OpenElement(409, "input");
            builder.AddAttribute(410, "class", "custom-control-input");
            builder.AddAttribute(411, "id", "fourtToTwentyTwoEnabled");
            builder.AddAttribute(412, "type", "checkbox");
            builder.AddAttribute(413, "checked", BindConverter.FormatValue(selectedDevice.Settings.FourToTwentyBEnabled));
            builder.AddAttribute(414, "onchange", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.Settings.FourToTwentyBEnabled = value, selectedDevice.Settings.FourToTwentyBEnabled));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(415, "\r\n                                        ");
            builder.AddMarkupContent(416, "<label class=\"custom-control-label\" for=\"fourtToTwentyTwoEnabled\">Enabled</label>");
            builder.CloseElement();

            // Channel 2 mirrors channel 1, using the FourToTwentyB fields.
            if (selectedDevice.Settings.FourToTwentyBEnabled)
            {
                builder.AddMarkupContent(417, "<label for=\"fourtToTwentyChannelTwo\">Sensor</label>\r\n                                        ");
                builder.OpenElement(418, "select");
                builder.AddAttribute(419, "id", "fourtToTwentyChannelTwo");
                builder.AddAttribute(420, "class", "form-control");
                builder.AddAttribute(421, "value", BindConverter.FormatValue(selectedDevice.Settings.FourToTwentyB));
                builder.AddAttribute(422, "onchange", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.Settings.FourToTwentyB = value, selectedDevice.Settings.FourToTwentyB));
                builder.SetUpdatesAttributeName("value");

                if (pmSensors != null)
                {
                    foreach (var sensor in pmSensors)
                    {
                        builder.OpenElement(423, "option");
                        builder.AddAttribute(424, "value", sensor);
                        builder.AddContent(425, sensor);
                        builder.CloseElement();
                    }
                }

                builder.CloseElement();
                builder.AddMarkupContent(426, "\r\n                                        ");
                builder.AddMarkupContent(427, "<label for=\"fourToTwentTwoScaling\">Scaling</label>\r\n                                        ");
                builder.OpenElement(428, "input");
                builder.AddAttribute(429, "id", "fourToTwentTwoScaling");
                builder.AddAttribute(430, "type", "number");
                builder.AddAttribute(431, "min", "1");
                builder.AddAttribute(432, "max", ushort.MaxValue);
                builder.AddAttribute(433, "class", "form-control");
                builder.AddAttribute(434, "value", BindConverter.FormatValue<ushort>(selectedDevice.Settings.FourToTwentyBScaling, CultureInfo.InvariantCulture));
                builder.AddAttribute(435, "oninput", EventCallback.Factory.CreateBinder<ushort>(this, value => selectedDevice!.Settings.FourToTwentyBScaling = value, selectedDevice.Settings.FourToTwentyBScaling, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(436, "\r\n                                ");

            builder.OpenElement(437, "div");
            builder.AddAttribute(438, "class", "form-group");
            builder.AddMarkupContent(439, "<h6 class=\"font-weight-bold text-primary\">Misc</h6>\r\n                                    ");
            builder.AddMarkupContent(440, "<label for=\"particleDensity\">Particle Density</label>\r\n                                    ");
            builder.OpenElement(441, "input");
            builder.AddAttribute(442, "id", "particleDensity");
            builder.AddAttribute(443, "type", "text");
            builder.AddAttribute(444, "class", "form-control");
            // Particle density is bound as free text, not as a number input, so whatever the user
            // types is stored as given.
            builder.AddAttribute(445, "value", BindConverter.FormatValue(selectedDevice.Settings.ParticleDensity));
            builder.AddAttribute(446, "oninput", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.Settings.ParticleDensity = value, selectedDevice.Settings.ParticleDensity));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(447, "\r\n                                    ");
            builder.AddMarkupContent(448, "<label for=\"pmUnits\">PM Units</label>\r\n                                    ");
            builder.OpenElement(449, "select");
            builder.AddAttribute(450, "id", "pmUnits");
            builder.AddAttribute(451, "class", "form-control");
            // One option is listed per PmUnits member, taken from the pmUnits query.
            builder.AddAttribute(452, "value", BindConverter.FormatValue<PmUnits>(selectedDevice.Settings.Units));
            builder.AddAttribute(453, "onchange", EventCallback.Factory.CreateBinder<PmUnits>(this, value => selectedDevice!.Settings.Units = value, selectedDevice.Settings.Units));
            builder.SetUpdatesAttributeName("value");

            if (pmUnits != null)
            {
                foreach (var unit in pmUnits)
                {
                    builder.OpenElement(454, "option");
                    builder.AddAttribute(455, "value", unit);
                    builder.AddContent(456, unit);
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            builder.AddMarkupContent(457, "\r\n                                    ");
            builder.AddMarkupContent(458, "<label for=\"endian\">Endian</label>\r\n                                    ");
            builder.OpenElement(459, "select");
            builder.AddAttribute(460, "id", "endian");
            builder.AddAttribute(461, "class", "form-control");
            // The Endian select works like PM Units, listing each Endian member by name.
            builder.AddAttribute(462, "value", BindConverter.FormatValue<Endian>(selectedDevice.Settings.Endian));
            builder.AddAttribute(463, "onchange", EventCallback.Factory.CreateBinder<Endian>(this, value => selectedDevice!.Settings.Endian = value, selectedDevice.Settings.Endian));
            builder.SetUpdatesAttributeName("value");

            if (endians != null)
            {
                foreach (var endian in endians)
                {
                    builder.OpenElement(464, "option");
                    builder.AddAttribute(465, "value", endian);
                    builder.AddContent(466, endian);
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            builder.AddMarkupContent(467, "\r\n                                    ");
            builder.OpenElement(468, "div");
            builder.AddAttribute(469, "class", "custom-control custom-checkbox");
            builder.OpenElement(470, "input");
            builder.AddAttribute(471, "class", "custom-control-input");
            builder.AddAttribute(472, "id", "byteSwap");
            builder.AddAttribute(473, "type", "checkbox");
            // Byte Swap and both relay overrides are plain booleans with no dependent fields. They
            // reach the service only when Save or Upload passes selectedDevice on.
            builder.AddAttribute(474, "checked", BindConverter.FormatValue(selectedDevice.Settings.ByteSwap));
            builder.AddAttribute(475, "onchange", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.Settings.ByteSwap = value, selectedDevice.Settings.ByteSwap));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(476, "\r\n                                        ");
            builder.AddMarkupContent(477, "<label class=\"custom-control-label\" for=\"byteSwap\">Byte Swap</label>");
            builder.CloseElement();
            builder.AddMarkupContent(478, "\r\n                                    ");
            builder.OpenElement(479, "div");
            builder.AddAttribute(480, "class", "custom-control custom-checkbox");
            builder.OpenElement(481, "input");
            builder.AddAttribute(482, "class", "custom-control-input");
            builder.AddAttribute(483, "id", "relayA");
            builder.AddAttribute(484, "type", "checkbox");
            builder.AddAttribute(485, "checked", BindConverter.FormatValue(selectedDevice.Settings.RelayAOverride));
            builder.AddAttribute(486, "onchange", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.Settings.RelayAOverride = value, selectedDevice.Settings.RelayAOverride));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(487, "\r\n                                        ");
            builder.AddMarkupContent(488, "<label class=\"custom-control-label\" for=\"relayA\">Relay A Override</label>");
            builder.CloseElement();
            builder.AddMarkupContent(489, "\r\n                                    ");
            builder.OpenElement(490, "div");
            builder.AddAttribute(491, "class", "custom-control custom-checkbox");
            builder.OpenElement(492, "input");
            builder.AddAttribute(493, "class", "custom-control-input");
            builder.AddAttribute(494, "id", "relayB");
            builder.AddAttribute(495, "type", "checkbox");
            builder.AddAttribute(496, "checked", BindConverter.FormatValue(selectedDevice.Settings.RelayBOverride));
            builder.AddAttribute(497, "onchange", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.Settings.RelayBOverride = value, selectedDevice.Settings.RelayBOverride));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(498, "\r\n                                        ");
            builder.AddMarkupContent(499, "<label class=\"custom-control-label\" for=\"relayB\">Relay B Override</label>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(500, "\r\n                            ");

            // Alarms tab
            builder.OpenElement(501, "div");
            builder.AddAttribute(502, "class", "tab-pane fade");
            builder.AddAttribute(503, "id", "alarmsPill");
            builder.AddAttribute(504, "role", "tabpanel");
            builder.AddAttribute(505, "aria-labelledby", "alarms-pill");
            // Table comes from BlazorTable. It takes Items, PageSize and its columns as child
            // content, and does the sorting, filtering and paging itself.
            builder.OpenComponent<Table<IAlarm>>(506);
            // The table takes the current alarms list. PopulateAlarmsAsync replaces the list
            // rather than mutating it, so the new reference reaches the table on the next render.
            builder.AddComponentParameter(507, "Items", (IEnumerable<IAlarm>)alarms);
            // With 15 rows per page, 40 alarms make three pages of 15, 15 and 10 rows.
            builder.AddComponentParameter(508, "PageSize", 15);
            // The child content is a fragment that the table renders with its own builder. Its
            // sequence numbers only need to stay fixed within this lambda.
            builder.AddAttribute(509, "ChildContent", (RenderFragment)(tableBuilder =>
            {
                tableBuilder.OpenComponent<Column<IAlarm>>(510);
                tableBuilder.AddComponentParameter(511, "Title", "Sensor");
                // The Field expression gives the table the raw value to sort and filter on. Any
                // Template only changes how the cell is displayed.
                tableBuilder.AddComponentParameter(512, "Field", (Expression<Func<IAlarm, object>>)(x => x.Sensor));
                tableBuilder.AddComponentParameter(513, "Sortable", true);
                tableBuilder.AddComponentParameter(514, "Filterable", true);
                tableBuilder.CloseComponent();
                tableBuilder.AddMarkupContent(515, "\r\n                                    ");
                tableBuilder.OpenComponent<Column<IAlarm>>(516);
                tableBuilder.AddComponentParameter(517, "Title", "Reading");
                tableBuilder.AddComponentParameter(518, "Field", (Expression<Func<IAlarm, object>>)(x => x.Rdg));
                tableBuilder.AddComponentParameter(519, "Sortable", true);
                tableBuilder.AddComponentParameter(520, "Filterable", true);
                tableBuilder.CloseComponent();
                tableBuilder.AddMarkupContent(521, "\r\n                                    ");
                tableBuilder.OpenComponent<Column<IAlarm>>(522);
                tableBuilder.AddComponentParameter(523, "Title", "Units");
                tableBuilder.AddComponentParameter(524, "Field", (Expression<Func<IAlarm, object>>)(x => x.Units));
                tableBuilder.AddComponentParameter(525, "Sortable", true);
                tableBuilder.AddComponentParameter(526, "Filterable", true);
                tableBuilder.CloseComponent();
                tableBuilder.AddMarkupContent(527, "\r\n                                    ");
                tableBuilder.OpenComponent<Column<IAlarm>>(528);
                tableBuilder.AddComponentParameter(529, "Title", "Start Timestamp");
                tableBuilder.AddComponentParameter(530, "Field", (Expression<Func<IAlarm, object>>)(x => x.StartTime));
                tableBuilder.AddComponentParameter(531, "Sortable", true);
                tableBuilder.AddComponentParameter(532, "Filterable", true);
                // Times are shown in local time. For example, a stored 12:00 UTC appears as 13:00
                // on a UTC+1 machine, while sorting still uses the stored value.
                tableBuilder.AddAttribute(533, "Template", (RenderFragment<IAlarm>)(context => cellBuilder =>
                    cellBuilder.AddContent(534, context.StartTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"))));
                tableBuilder.CloseComponent();
                tableBuilder.AddMarkupContent(535, "\r\n                                    ");
                tableBuilder.OpenComponent<Column<IAlarm>>(536);
                tableBuilder.AddComponentParameter(537, "Title", "End Timestamp");
                tableBuilder.AddComponentParameter(538, "Field", (Expression<Func<IAlarm, object>>)(x => x.EndTime));
                tableBuilder.AddComponentParameter(539, "Sortable", true);
                tableBuilder.AddComponentParameter(540, "Filterable", true);
                tableBuilder.AddAttribute(541, "Template", (RenderFragment<IAlarm>)(context => cellBuilder =>
                    cellBuilder.AddContent(542, context.EndTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"))));
                tableBuilder.CloseComponent();
                tableBuilder.AddMarkupContent(543, "\r\n                                    ");
                // The Pager sits inside the table's child content, so it pages the same rows. It
                // shows the current page number and the total row count.
                tableBuilder.OpenComponent<Pager>(544);
                tableBuilder.AddComponentParameter(545, "ShowPageNumber", true);
                tableBuilder.AddComponentParameter(546, "ShowTotalCount", true);
                tableBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(547, "\r\n                            ");

            // Files tab
            builder.OpenElement(548, "div");
            builder.AddAttribute(549, "class", "tab-pane fade");
            builder.AddAttribute(550, "id", "filesPill");
            builder.AddAttribute(551, "role", "tabpanel");
            builder.AddAttribute(552, "aria-labelledby", "files-pill");
            builder.OpenComponent<Table<IAirxFile>>(553);
            // Files are listed the same way as alarms, 15 per page, from the list that
            // PopulateFilesAsync builds.
            builder.AddComponentParameter(554, "Items", (IEnumerable<IAirxFile>)files);
            builder.AddComponentParameter(555, "PageSize", 15);
            builder.AddAttribute(556, "ChildContent", (RenderFragment)(tableBuilder =>
            {
                tableBuilder.OpenComponent<Column<IAirxFile>>(557);
                tableBuilder.AddComponentParameter(558, "Title", "File Name");
                tableBuilder.AddComponentParameter(559, "Field", (Expression<Func<IAirxFile, object>>)(x => x.Filename));
                tableBuilder.AddComponentParameter(560, "Sortable", true);
                tableBuilder.AddComponentParameter(561, "Filterable", true);
                tableBuilder.CloseComponent();
                tableBuilder.AddMarkupContent(562, "\r\n                                    ");
                tableBuilder.OpenComponent<Column<IAirxFile>>(563);
                tableBuilder.AddComponentParameter(564, "Title", "File Date");
                tableBuilder.AddComponentParameter(565, "Field", (Expression<Func<IAirxFile, object>>)(x => x.StartTime));
                tableBuilder.AddComponentParameter(566, "Sortable", true);
                tableBuilder.AddComponentParameter(567, "Filterable", true);
                // Like the alarm times, File Date and Inserted are shown in local time in a fixed
                // 24-hour pattern with seconds, while sorting and filtering use the stored value.
                tableBuilder.AddAttribute(568, "Template", (RenderFragment<IAirxFile>)(context => cellBuilder =>
                    cellBuilder.AddContent(569, context.StartTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"))));
                tableBuilder.CloseComponent();
                tableBuilder.AddMarkupContent(570, "\r\n                                    ");
                tableBuilder.OpenComponent<Column<IAirxFile>>(571);
                tableBuilder.AddComponentParameter(572, "Title", "Inserted");
                tableBuilder.AddComponentParameter(573, "Field", (Expression<Func<IAirxFile, object>>)(x => x.Inserted));
                tableBuilder.AddComponentParameter(574, "Sortable", true);
                tableBuilder.AddComponentParameter(575, "Filterable", true);
                tableBuilder.AddAttribute(576, "Template", (RenderFragment<IAirxFile>)(context => cellBuilder =>
                    cellBuilder.AddContent(577, context.Inserted.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"))));
                tableBuilder.CloseComponent();
                tableBuilder.AddMarkupContent(578, "\r\n                                    ");
                tableBuilder.OpenComponent<Pager>(579);
                tableBuilder.AddComponentParameter(580, "ShowPageNumber", true);
                tableBuilder.AddComponentParameter(581, "ShowTotalCount", true);
                tableBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(582, "\r\n                            ");

            // Location tab
            builder.OpenElement(583, "div");
            builder.AddAttribute(584, "class", "tab-pane fade");
            builder.AddAttribute(585, "id", "locationPill");
            builder.AddAttribute(586, "role", "tabpanel");
            builder.AddAttribute(587, "aria-labelledby", "location-pill");
            builder.OpenElement(588, "div");
            builder.AddAttribute(589, "class", "form-group");
            builder.AddMarkupContent(590, "<label for=\"location\">Location</label>\r\n                                    ");
            builder.OpenElement(591, "input");
            builder.AddAttribute(592, "id", "location");
            builder.AddAttribute(593, "type", "text");
            builder.AddAttribute(594, "class", "form-control");
            // The free-text location is written on every keystroke and has no dependent fields.
            builder.AddAttribute(595, "value", BindConverter.FormatValue(selectedDevice.Location));
            builder.AddAttribute(596, "oninput", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.Location = value, selectedDevice.Location));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(597, "\r\n                                ");
            builder.OpenElement(598, "div");
            builder.AddAttribute(599, "class", "form-group");
            builder.AddMarkupContent(600, "<label for=\"latitude\">Latitude</label>\r\n                                    ");
            builder.OpenElement(601, "input");
            builder.AddAttribute(602, "id", "latitude");
            builder.AddAttribute(603, "type", "number");
            // Latitude and longitude have browser ranges of -90 to 90 and -180 to 180. The binder
            // itself accepts any number it can parse.
            builder.AddAttribute(604, "min", "-90");
            builder.AddAttribute(605, "max", "90");
            // A step of 0.000001 allows six decimal places, about 0.11 m of latitude.
            builder.AddAttribute(606, "step", "0.000001");
            builder.AddAttribute(607, "class", "form-control");
            // On keyup, UpdateLocation refreshes selectedDevices. oninput below has already
            // written the new coordinate.
            builder.AddAttribute(608, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, UpdateLocation));
            builder.AddAttribute(609, "value", BindConverter.FormatValue(selectedDevice.Latitude, CultureInfo.InvariantCulture));
            // Because InvariantCulture is used, a value typed as 51.5 parses to 51.5 on any
            // machine and is never read with a locale's comma separator.
            builder.AddAttribute(610, "oninput", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.Latitude = value, selectedDevice.Latitude, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(611, "\r\n                                ");
            builder.OpenElement(612, "div");
            builder.AddAttribute(613, "class", "form-group");
            builder.AddMarkupContent(614, "<label for=\"longitude\">Longitude</label>\r\n                                    ");
            builder.OpenElement(615, "input");
            builder.AddAttribute(616, "id", "longitude");
            builder.AddAttribute(617, "type", "number");
            builder.AddAttribute(618, "min", "-180");
            builder.AddAttribute(619, "max", "180");
            builder.AddAttribute(620, "step", "0.000001");
            builder.AddAttribute(621, "class", "form-control");
            // Longitude has the same wiring as latitude: oninput writes the value, and keyup runs
            // UpdateLocation.
            builder.AddAttribute(622, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, UpdateLocation));
            builder.AddAttribute(623, "value", BindConverter.FormatValue(selectedDevice.Longitude, CultureInfo.InvariantCulture));
            builder.AddAttribute(624, "oninput", EventCallback.Factory.CreateBinder(this, value => selectedDevice!.Longitude = value, selectedDevice.Longitude, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The last four closes end the details card body, the card, the right column and the outer
        // row.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    #endregion

    #region Event Handling

    /// <summary>
    /// Select device
    /// </summary>
    /// <param name="serialNumber">Serial Number</param>
    /// <returns></returns>
    private async Task SelectDeviceAsync(string serialNumber)
    {
        try
        {
            // The lookup result replaces the current selection. Files and alarms are loaded only
            // when a device is found. The new device must be downloaded before it can be uploaded.
            selectedDevice = await deviceService.GetBySerialNumberAsync(serialNumber);
            // Clearing the flag also removes the Settings pill on the next render, even when the
            // same device was downloaded a moment ago.
            deviceSettingsDownloaded = false;
            selectedDevices.Clear();
            // The lookup result is added even when it is null, so selectedDevices can end up
            // holding a single null entry.
            selectedDevices.Add(selectedDevice);

            if (selectedDevice != null)
            {
                // Files load before alarms, one after the other. Each populate method catches and
                // toasts its own failure, so a failed file lookup still lets the alarms load. If
                // no device was found, both lists keep what they held before.
                await PopulateFilesAsync();
                await PopulateAlarmsAsync();
            }
        }
        catch (Exception ex)
        {
            // If the lookup itself throws, neither selectedDevice nor the flag has been assigned
            // yet, so both keep their earlier values.
            logger.LogError(ex, "SelectDeviceAsync");
            toastService.ShowError($"An error has occurred: {ex.Message}");
        }
    }

    /// <summary>
    /// Show add new device modal
    /// </summary>
    /// <returns></returns>
    private async Task ShowAddNewDeviceModal()
    {
        try
        {
            // Modal.Show returns at once; awaiting Result waits until the user closes the dialog.
            var modal = Modal.Show<AddNewDevice>("Add New Device");
            // Result completes when the dialog closes, whether it was confirmed or cancelled.
            var result = await modal.Result;

            // The list is reloaded only when the dialog was confirmed, so a cancelled add leaves
            // the current selection in place.
            if (!result.Cancelled)
            {
                // Passing true makes SetupDisplayAsync request the render itself, so the new
                // device appears in the list.
                await SetupDisplayAsync(true);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "ShowAddNewDeviceModal");
            toastService.ShowError($"An error has occurred: {ex.Message}");
        }
    }

    /// <summary>
    /// Opens the delete dialog for the selected device and reloads the page data if the user
    /// confirms.
    /// </summary>
    private async Task ShowDeleteDeviceModal()
    {
        try
        {
            // Deleting needs a selected device, because its serial number is the only parameter
            // passed to the dialog.
            if (selectedDevice == null)
            {
                // A warning is shown rather than an error, because nothing has failed yet.
                toastService.ShowWarning("Please select a device to delete.");
                return;
            }

            var parameters = new ModalParameters();
            // Blazored.Modal hands each entry to the dialog component's parameter of the same
            // name, so the key SerNo has to match that parameter.
            parameters.Add("SerNo", selectedDevice.SerNo);

            var modal = Modal.Show<DeleteDevice>("Delete Device", parameters);
            var result = await modal.Result;

            if (!result.Cancelled)
            {
                // After a confirmed delete, everything is reloaded and the selection is cleared,
                // so the deleted device no longer shows.
                await SetupDisplayAsync(true);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "ShowDeleteDeviceModal");
            toastService.ShowError($"An error has occurred: {ex.Message}");
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Setup display
    /// </summary>
    /// <param name="refresh">Whether to refresh the display</param>
    /// <returns></returns>
    private async Task SetupDisplayAsync(bool refresh)
    {
        try
        {
            // If the database cannot be reached, the method returns at once and all lists keep
            // their previous contents. The CheckDatabaseConnection component at the top of the
            // page is rendered either way.
            if (!genericRepository.ConnectToDatabase())
            {
                // Nothing is cleared on this path, so a device selected before the reload attempt
                // stays on screen.
                return;
            }

            // A reload always clears the selection and the per-device file and alarm lists, so no
            // earlier device's data remains next to a refreshed list.
            selectedDevices = [];
            // The selection is cleared before any lookup runs. If GetAllAsync then fails, no
            // device is selected while the old device list stays in place.
            selectedDevice = null;
            // The service result is copied into a new list, so the device links are rebuilt from a
            // fresh reference.
            devices = new List<IDevice>(await deviceService.GetAllAsync());
            // The four option lists come from synchronous service calls. Ports and baud rates are
            // read here and nowhere else on the page.
            pmSensors = deviceService.GetAllPmSensors();
            comPorts = deviceService.GetComPorts();
            parities = deviceService.GetParities();
            baudRates = deviceService.GetModbusBaudRates();
            // Enum.GetValues returns members in ascending order of their underlying values, and
            // that order becomes the option order in the selects.
            protocols = Enum.GetValues(typeof(CommsProtocol)).Cast<CommsProtocol>();
            endians = Enum.GetValues(typeof(Endian)).Cast<Endian>();
            pmUnits = Enum.GetValues(typeof(PmUnits)).Cast<PmUnits>();
            files = [];
            alarms = [];

            // On first load, the framework re-renders after OnInitializedAsync. After a modal
            // closes, the re-render has to be requested, and InvokeAsync runs it on the renderer's
            // context.
            if (refresh)
            {
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "SetupDisplayAsync");
            toastService.ShowError($"An error has occurred: {ex.Message}");
        }
    }

    /// <summary>
    /// Save device
    /// </summary>
    /// <returns></returns>
    private async Task SaveAsync()
    {
        try
        {
            // With no device selected, the method ends without any message.
            if (selectedDevice != null)
            {
                // Save writes only to the database through UpdateAsync. It never talks to the
                // device.
                var success = await deviceService.UpdateAsync(selectedDevice);

                // UpdateAsync reports failure through its bool. An exception is handled separately
                // by the catch below, which shows its message.
                if (success)
                {
                    toastService.ShowSuccess("Device updated");
                }
                else
                {
                    toastService.ShowError("There was an error updating the device, please try again.");
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "SaveAsync");
            toastService.ShowError($"An error has occurred: {ex.Message}");
        }
    }

    /// <summary>
    /// Download settings from device
    /// </summary>
    /// <returns></returns>
    private async Task DownloadAsync()
    {
        try
        {
            // A click with no device selected does nothing, though the menu only offers Download
            // when a device is selected.
            if (selectedDevice != null)
            {
                // Setting isLoading before the first await means the render that runs when the
                // handler yields shows the spinner in place of the tabs.
                isLoading = true;
                // The tuple's error text goes into the toast when the connection fails. Settings
                // are marked downloaded only on success.
                var (success, error) = await deviceService.GetDeviceSettingsAndReadingAsync(selectedDevice);

                // On failure the flag keeps its earlier value, so a device that was downloaded
                // before stays uploadable.
                if (success)
                {
                    deviceSettingsDownloaded = true;
                    toastService.ShowSuccess("Settings downloaded successfully.");
                }
                else
                {
                    toastService.ShowError($"An error occurred whilst trying to connect to the device - {error}.");
                }

                // isLoading is cleared after both outcomes and again in the catch, so the tabs
                // come back whichever way the call ends. The render after the handler completes
                // shows them.
                isLoading = false;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "DownloadAsync");
            toastService.ShowError($"An error has occurred: {ex.Message}");
            isLoading = false;
        }
    }

    /// <summary>
    /// Upload settings to device
    /// </summary>
    /// <returns></returns>
    private async Task UploadAsync()
    {
        try
        {
            // isLoading is set before the checks. When any check fails, the method finishes
            // without awaiting, so isLoading is cleared again before any render and no spinner
            // appears.
            isLoading = true;

            // Upload goes ahead only with a selected device, a successful download of this device
            // and settings the service accepts. Otherwise the method returns without any message.
            if (selectedDevice != null && deviceSettingsDownloaded && deviceService.CheckDeviceSettingsAreValid(selectedDevice.Settings))
            {
                // The device record is stored in the database before anything is written to the
                // device, so the database is updated even if the device write then fails.
                await deviceService.UpdateAsync(selectedDevice);

                // Settings are written to the device only over the Serial or Ethernet transports.
                if (selectedDevice.Protocol == CommsProtocol.Serial || selectedDevice.Protocol == CommsProtocol.Ethernet)
                {
                    // The bool result chooses between a success toast and an error toast. An
                    // exception goes to the catch, which also clears isLoading.
                    var success = await deviceService.SaveDeviceSettingsAsync(selectedDevice);

                    if (success)
                    {
                        toastService.ShowSuccess("Device settings have been uploaded successfully.");
                    }
                    else
                    {
                        toastService.ShowError("An error occurred whilst trying to upload the settings, please try again.");
                    }
                }
            }

            isLoading = false;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "UploadAsync");
            toastService.ShowError($"An error has occurred: {ex.Message}");
            isLoading = false;
        }
    }

    /// <summary>
    /// Populate files
    /// </summary>
    /// <returns></returns>
    private async Task PopulateFilesAsync()
    {
        try
        {
            if (selectedDevice != null)
            {
                // Files are looked up by the device's serial number, the same key used for the
                // alarms.
                var deviceFiles = await airxFileService.GetAllFilesForDeviceAsync(selectedDevice.SerNo);
                // The results are copied into a new list, so the table receives a fresh reference
                // on the next render.
                files = new List<IAirxFile>(deviceFiles);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "PopulateFilesAsync");
            toastService.ShowError($"An error has occurred: {ex.Message}");
        }
    }

    /// <summary>
    /// Populate alarms
    /// </summary>
    /// <returns></returns>
    private async Task PopulateAlarmsAsync()
    {
        try
        {
            if (selectedDevice != null)
            {
                var deviceAlarms = await alarmService.GetAllForDeviceAsync(selectedDevice.SerNo);
                // Copied into a new list, like the files, so the Alarms table receives a new
                // reference.
                alarms = new List<IAlarm>(deviceAlarms);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "PopulateAlarmsAsync");
            toastService.ShowError($"An error has occurred: {ex.Message}");
        }
    }

    /// <summary>
    /// Update location
    /// </summary>
    private void UpdateLocation()
    {
        // Clearing and re-adding the same device raises collection-change events, so any observer
        // of selectedDevices sees the edited coordinates.
        selectedDevices.Clear();
        // UpdateLocation is wired only to inputs that render while a device is selected, so the
        // entry added here is that device.
        selectedDevices.Add(selectedDevice);
    }

    #endregion
}
