/*
 * Renders the Live Data help page at /help/helplivedata within MainLayout. It shows the Help
 * heading, the HelpMenu and a column of four fixed cards: devices, logging, the five tabs and
 * email alerts. The cards describe the Live Data page in prose only, so they must be edited by
 * hand if that page changes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Breathe.Blazor.Shared;

namespace Breathe.Blazor.Pages.help;

[Layout(typeof(MainLayout))]
[Route("/help/helplivedata")]
public class HelpLiveData : ComponentBase
{
    /// <summary>
    /// Builds the whole page from six frames. No state or parameters are read, so each render gives
    /// identical output.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<div class=\"d-sm-flex align-items-center justify-content-between mb-4\"><h1 class=\"h3 mb-0 text-gray-800\">Help</h1></div>\r\n\r\n");
        // The row div stays open across the next frames so that HelpMenu and the card column
        // become its children.
        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "class", "row");
        // HelpMenu is opened and closed at once, so it receives no parameters from this page.
        __builder.OpenComponent<HelpMenu>(3);
        __builder.CloseComponent();
        // The card block that follows links to the Devices and Settings help routes by relative
        // href, so renaming those routes breaks the links.
        __builder.AddMarkupContent(4, "\r\n\r\n    ");
        // The Live Data help as one unescaped block.
        __builder.AddMarkupContent(5, "<div class=\"col-xl-10 col-lg-10\"><div class=\"card shadow mb-4\"><div class=\"card-header py-3 d-flex flex-row align-items-center justify-content-between\"><h6 class=\"m-0 font-weight-bold text-primary\">Devices</h6></div>\r\n            <div class=\"card-body\"><p>Choose a device in <b>Select Device...</b> and click <i class=\"fas fa-plus-circle\"></i> to add it to the logging list. Click a device's remove button in the table to take it off the list. A device needs its protocol set on the <a href=\"/help/helpdevices\">Devices</a> page before it can be logged.</p></div></div>\r\n\r\n        <div class=\"card shadow mb-4\"><div class=\"card-header py-3 d-flex flex-row align-items-center justify-content-between\"><h6 class=\"m-0 font-weight-bold text-primary\">Logging</h6></div>\r\n            <div class=\"card-body\"><p>Click <b>Actions</b> then <b>Start Logging</b> to read every device in the list at the logging interval set on the <a href=\"/help/helpsettings\">Settings</a> page; each reading is stored in the database. Click <b>Stop Logging</b> to stop. <b>View Instantaneous</b>, <b>View Average A</b> and <b>View Average B</b> choose which readings are shown.</p></div></div>\r\n\r\n        <div class=\"card shadow mb-4\"><div class=\"card-header py-3 d-flex flex-row align-items-center justify-content-between\"><h6 class=\"m-0 font-weight-bold text-primary\">Tabs</h6></div>\r\n            <div class=\"card-body\"><p>1. <b>Table</b> - The latest PM readings of each device.</p>\r\n                <p>2. <b>Location</b> - Each device with its latest readings.</p>\r\n                <p>3. <b>Graph</b> - The latest ten readings of the chosen PM channels.</p>\r\n                <p>4. <b>Alarms</b> - The alarms raised while logging; a device turns red while it has a new alarm.</p>\r\n                <p>5. <b>Log</b> - The latest logging messages.</p></div></div>\r\n\r\n        <div class=\"card shadow mb-4\"><div class=\"card-header py-3 d-flex flex-row align-items-center justify-content-between\"><h6 class=\"m-0 font-weight-bold text-primary\">Email Alerts</h6></div>\r\n            <div class=\"card-body\"><p>When a device's <b>Send Email Alerts</b> is ticked on the Devices page, a new alarm sends an email to the device's email address, through the email settings on the Settings page.</p></div></div></div>");
        // Closes the row div; the outer Help heading was raw markup and needs no closing frame.
        __builder.CloseElement();
    }
}
