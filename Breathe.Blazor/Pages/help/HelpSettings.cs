/*
 * Renders the Settings help page at /help/helpsettings in MainLayout. It shows the Help heading,
 * the HelpMenu and four fixed cards on app settings, email settings, the Save and Delete actions,
 * and what happens when the database can't be reached. The default connection string and the 10
 * second to 1 hour interval are written into the text, so they match the settings page only while
 * kept in step by hand.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Breathe.Blazor.Shared;

namespace Breathe.Blazor.Pages.help;

[Layout(typeof(MainLayout))]
[Route("/help/helpsettings")]
public class HelpSettings : ComponentBase
{
    /// <summary>
    /// Emits the same heading, row and HelpMenu frames as the other help pages; only the card
    /// markup differs.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Each AddMarkupContent string is inserted unencoded, so the HTML tags in it render as
        // elements.
        __builder.AddMarkupContent(0, "<div class=\"d-sm-flex align-items-center justify-content-between mb-4\"><h1 class=\"h3 mb-0 text-gray-800\">Help</h1></div>\r\n\r\n");
        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "class", "row");
        // HelpMenu is opened with no attributes and closed at once, so it receives no parameters
        // from this page.
        __builder.OpenComponent<HelpMenu>(3);
        __builder.CloseComponent();
        __builder.AddMarkupContent(4, "\r\n\r\n    ");
        // The Settings help as one unescaped block.
        __builder.AddMarkupContent(5, "<div class=\"col-xl-10 col-lg-10\"><div class=\"card shadow mb-4\"><div class=\"card-header py-3 d-flex flex-row align-items-center justify-content-between\"><h6 class=\"m-0 font-weight-bold text-primary\">App Settings</h6></div>\r\n            <div class=\"card-body\"><p>The <b>App Settings</b> tab holds the <b>Connection String</b> of the MongoDB database that Breathe stores its data in (mongodb://127.0.0.1:27017 by default) and the <b>Logging Interval</b>, how often live data is read from each device, from 10 seconds to 1 hour.</p></div></div>\r\n\r\n        <div class=\"card shadow mb-4\"><div class=\"card-header py-3 d-flex flex-row align-items-center justify-content-between\"><h6 class=\"m-0 font-weight-bold text-primary\">Email Settings</h6></div>\r\n            <div class=\"card-body\"><p>The <b>Email Settings</b> tab holds the account that alarm emails are sent from: the <b>Email Address</b>, the <b>SMTP Server</b> and its <b>Port</b>, and the <b>Username</b> and <b>Password</b> used to log in to it.</p></div></div>\r\n\r\n        <div class=\"card shadow mb-4\"><div class=\"card-header py-3 d-flex flex-row align-items-center justify-content-between\"><h6 class=\"m-0 font-weight-bold text-primary\">Actions</h6></div>\r\n            <div class=\"card-body\"><p>1. <b>Save Settings</b> - Saves the app settings and, when the database can be reached, the email settings.</p>\r\n                <p>2. <b>Delete Database</b> - Deletes every device, file, reading, alarm and reading history. A confirmation is shown first; the data can't be recovered once deleted.</p></div></div>\r\n\r\n        <div class=\"card shadow mb-4\"><div class=\"card-header py-3 d-flex flex-row align-items-center justify-content-between\"><h6 class=\"m-0 font-weight-bold text-primary\">Database Connection</h6></div>\r\n            <div class=\"card-body\"><p>When the database can't be reached, the Dashboard, Devices, Live Data, Data Analysis and Alarms pages go to Settings. If the database is installed, check the connection string. If it isn't, Breathe offers to download and install it.</p></div></div></div>");
        // Closes the row div opened with sequence 1, leaving the frames balanced.
        __builder.CloseElement();
    }
}
