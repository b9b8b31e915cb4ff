/*
 * Renders the dashboard help page as a fixed Blazor component: a heading, then a Bootstrap row
 * holding HelpMenu and a column of explanatory cards. It has no parameters, state or lifecycle
 * overrides, so every render yields the same tree and the diff finds nothing to update after the
 * first. Its links target the route declared by HelpImporting, so changing either route string
 * means updating the other.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Breathe.Blazor.Shared;

namespace Breathe.Blazor.Pages.help;

/// <summary>
/// Route makes the component navigable and Layout wraps it in MainLayout; without Route it could
/// only appear nested inside another component.
/// </summary>
[Layout(typeof(MainLayout))]
[Route("/help/helpdashboard")]
public class HelpDashboard : ComponentBase
{
    /// <summary>
    /// Emits frames with literal sequence numbers 0 to 5, which the renderer uses to match frames
    /// between renders, so they must stay constant and increase in source order; a new step needs
    /// its own fixed number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The heading is added before the row opens, so it sits outside the grid.
        __builder.AddMarkupContent(0, "<div class=\"d-sm-flex align-items-center justify-content-between mb-4\"><h1 class=\"h3 mb-0 text-gray-800\">Help</h1></div>\r\n\r\n");
        // The row stays open until the CloseElement at the end, so the menu and card column become
        // its children; dropping that close leaves the tree unbalanced.
        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "class", "row");
        // Component frames must be closed even with no attributes or child content.
        __builder.OpenComponent<HelpMenu>(3);
        __builder.CloseComponent();
        __builder.AddMarkupContent(4, "\r\n\r\n    ");
        // All cards are one raw-markup frame inside a ten-of-twelve grid column, so editing any
        // text replaces the whole block rather than one paragraph; its links and image paths are
        // root-relative and resolve the same from any route.
        __builder.AddMarkupContent(5, "<div class=\"col-xl-10 col-lg-10\"><div class=\"card shadow mb-4\"><div class=\"card-header py-3 d-flex flex-row align-items-center justify-content-between\"><h6 class=\"m-0 font-weight-bold text-primary\">Dashboard</h6></div>\r\n            <div class=\"card-body\"><p>When Breathe opens, it will always default to the Dashboard page. To start with, the dashboard will be empty but once files have been imported or any live data is captured, the dashboard will populate with data as shown below: </p>\r\n                <p><img class=\"img-responsive\" src=\"/img/dashboard.png\" width=\"600\"></p>\r\n                <p>To learn how to import data into Breathe, please click <a href=\"/help/helpimporting\">here</a></p>\r\n                <p>To know what each section does in the dashboard, please keep reading below:</p></div></div>\r\n\r\n        <div class=\"card shadow mb-4\"><div class=\"card-header py-3 d-flex flex-row align-items-center justify-content-between\"><h6 class=\"m-0 font-weight-bold text-primary\">Dashboard Stats</h6></div>\r\n            <div class=\"card-body\"><p>At the top of the dashboard page is the statistics for the app over the past month. There are four stats that are displayed and are described below:</p>\r\n                <p><img class=\"img-responsive\" src=\"/img/dashboardstats.png\" width=\"600\"></p>\r\n                <p>1. <i class=\"fas fa-window-restore\"></i> Total Devices - This is the total number of devices that have been added to the app.</p>\r\n                <p>1. <i class=\"fas fa-exclamation-triangle\"></i> Alarms - This is the total number of alarms that have been triggered within the last month.</p>\r\n                <p>1. <i class=\"fas fa-file-code\"></i> Import Files - This is used to import files from an AirXD device, click <a href=\"/help/helpimporting\">here</a> to find out more.</p>\r\n                <p>1. <i class=\"fas fa-info-circle\"></i> Version - This displays the version number of the Breathe software. Check the Jalmebex website from time to time to see if there is a newer version to download.</p></div></div>\r\n\r\n        <div class=\"card shadow mb-4\"><div class=\"card-header py-3 d-flex flex-row align-items-center justify-content-between\"><h6 class=\"m-0 font-weight-bold text-primary\">Readings Overview</h6></div>\r\n            <div class=\"card-body\"><p>The readings overview displays a bar chart for each day of the past month showing the highest recorded reading for that day.</p>\r\n                <p><img class=\"img-responsive\" src=\"/img/readingsoverview.png\" width=\"600\"></p>\r\n                <p><b>Note:</b> All readings are displayed in ug/m3.</p></div></div>\r\n\r\n        <div class=\"card shadow mb-4\"><div class=\"card-header py-3 d-flex flex-row align-items-center justify-content-between\"><h6 class=\"m-0 font-weight-bold text-primary\">Alarms Overview</h6></div>\r\n            <div class=\"card-body\"><p>The alarms overview lists all of the alarms that have been triggered over the past month.</p>\r\n                <p><img class=\"img-responsive\" src=\"/img/alarmsoverview.png\"></p>\r\n                <p>For each alarm is displays the alarm timestamp, the device name, sensor and reading.</p></div></div>\r\n\r\n        <div class=\"card shadow mb-4\"><div class=\"card-header py-3 d-flex flex-row align-items-center justify-content-between\"><h6 class=\"m-0 font-weight-bold text-primary\">Location Overview</h6></div>\r\n            <div class=\"card-body\"><p>The location overview displays each device on a map, shown by either a green or red marker. If the marker is green the device is ok however if it is red, the device is in alarm state.</p>\r\n                <p><img class=\"img-responsive\" src=\"/img/locationoverview.png\" width=\"600\"></p>\r\n                <p>If you hover over a map marker using a mouse, the latest reading for the device is then displayed as shown below:</p>\r\n                <p><img class=\"img-responsive\" src=\"/img/mapreading.png\"></p></div></div></div>");
        __builder.CloseElement();
    }
}
