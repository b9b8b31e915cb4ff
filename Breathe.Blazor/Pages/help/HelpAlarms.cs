/*
 * Renders the static Alarms help page at /help/helpalarms inside MainLayout. It shows a Help
 * heading, then a Bootstrap row with the HelpMenu component beside one card of fixed markup.
 * Nothing here reads state or parameters, so every render builds the same tree.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Breathe.Blazor.Shared;

namespace Breathe.Blazor.Pages.help;

[Layout(typeof(MainLayout))]
[Route("/help/helpalarms")]
public class HelpAlarms : ComponentBase
{
    /// <summary>
    /// Sequence numbers 0 to 5 are fixed constants that Blazor's diffing uses to match each frame
    /// between renders. A new frame needs its own unused number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<div class=\"d-sm-flex align-items-center justify-content-between mb-4\"><h1 class=\"h3 mb-0 text-gray-800\">Help</h1></div>\r\n\r\n");
        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "class", "row");
        __builder.OpenComponent<HelpMenu>(3);
        __builder.CloseComponent();
        __builder.AddMarkupContent(4, "\r\n\r\n    ");
        // The Alarms help as one unescaped block.
        __builder.AddMarkupContent(5, "<div class=\"col-xl-10 col-lg-10\"><div class=\"card shadow mb-4\"><div class=\"card-header py-3 d-flex flex-row align-items-center justify-content-between\"><h6 class=\"m-0 font-weight-bold text-primary\">Viewing Alarms</h6></div>\r\n            <div class=\"card-body\"><p>1. Click on the Alarms main menu option.</p>\r\n                <p>2. Choose one or more <b>Devices</b>; the <b>Sensors</b> list then shows the sensors of the chosen devices.</p>\r\n                <p>3. Choose one or more <b>Sensors</b>, and the <b>Start Date</b> and <b>End Date</b>.</p>\r\n                <p>4. Click <b>View</b>. The table lists each alarm that started and ended between the dates, with its device, sensor, reading, units, start time and end time. Click a column heading to sort it, type in a filter box to narrow the rows, and use the pager to move between pages.</p></div></div></div>");
        // Closes the row div opened with sequence 1, which holds both HelpMenu and the card.
        __builder.CloseElement();
    }
}
