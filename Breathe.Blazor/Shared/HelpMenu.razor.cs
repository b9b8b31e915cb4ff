/*
 * Renders the side menu of the help section: a fixed card of links to each help page, with no
 * state, parameters or event handlers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Breathe.Blazor.Shared
{
    public class HelpMenu : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The whole menu is one raw HTML markup frame, written as-is without encoding and
            // diffed as a single unit; adding or reordering a help page means editing this string,
            // and each href must match that page's route. The links are plain anchors, so the
            // Blazor router handles in-app navigation.
            builder.AddMarkupContent(0,
                "<div class=\"col-xl-2 col-lg-2\"><div class=\"card shadow mb-4\">" +
                "<div class=\"card-header py-3 d-flex flex-row align-items-center justify-content-between\"><h6 class=\"m-0 font-weight-bold text-primary\">Menu</h6></div>\r\n" +
                "<div class=\"card-body\">" +
                "<p><i class=\"fas fa-wind\"></i> <a href=\"/help/helpindex\">Introduction</a></p>\r\n" +
                "<p><i class=\"fas fa-file-signature\"></i> <a href=\"/help/helplicense\">License</a></p>\r\n" +
                "<p><i class=\"fas fa-cog\"></i> <a href=\"/help/helpsettings\">Settings</a></p>\r\n" +
                "<p><i class=\"fas fa-tachometer-alt\"></i> <a href=\"/help/helpdashboard\">Dashboard</a></p>\r\n" +
                "<p><i class=\"fas fa-file-import\"></i> <a href=\"/help/helpimporting\">Importing Files</a></p>\r\n" +
                "<p><i class=\"fas fa-window-restore\"></i> <a href=\"/help/helpdevices\">Devices</a></p>\r\n" +
                "<p><i class=\"fas fa-chart-line\"></i> <a href=\"/help/helplivedata\">Live Data</a></p>\r\n" +
                "<p><i class=\"fas fa-chart-bar\"></i> <a href=\"/help/helpdataanalysis\">Data Analysis</a></p>\r\n" +
                "<p><i class=\"fas fa-exclamation-triangle\"></i> <a href=\"/help/helpalarms\">Alarms</a></p>" +
                "</div></div></div>");
        }
    }
}
