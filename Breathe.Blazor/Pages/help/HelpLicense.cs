/*
 * Renders the static licence help page at /help/helplicense in MainLayout. It shows the shared
 * Help heading and HelpMenu, then one card that points readers to the Settings help page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Breathe.Blazor.Shared;

namespace Breathe.Blazor.Pages.help;

[Layout(typeof(MainLayout))]
[Route("/help/helplicense")]
public class HelpLicense : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // AddMarkupContent inserts its string as raw HTML without encoding, so the escaped quotes
        // must still form valid markup.
        __builder.AddMarkupContent(0, "<div class=\"d-sm-flex align-items-center justify-content-between mb-4\"><h1 class=\"h3 mb-0 text-gray-800\">Help</h1></div>\r\n\r\n");
        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "class", "row");
        __builder.OpenComponent<HelpMenu>(3);
        __builder.CloseComponent();
        __builder.AddMarkupContent(4, "\r\n\r\n    ");
        // The License help as one unescaped block.
        __builder.AddMarkupContent(5, "<div class=\"col-xl-10 col-lg-10\"><div class=\"card shadow mb-4\"><div class=\"card-header py-3 d-flex flex-row align-items-center justify-content-between\"><h6 class=\"m-0 font-weight-bold text-primary\">End User Licence Agreement</h6></div>\r\n            <div class=\"card-body\"><p>The End User Licence Agreement that Breathe is used under is shown at the bottom of the <a href=\"/help/helpsettings\">Settings</a> page.</p></div></div></div>");
        // Ends the row div, which holds both HelpMenu and the card.
        __builder.CloseElement();
    }
}
