/*
 * Renders the help menu with bUnit and checks that each of its nine links maps to a routable
 * component in the menu's own assembly. Each linked page is rendered in turn. It must repeat the
 * same menu links in its side column, have at least one card body in its main column, and link
 * only to help pages that also have a route.
 */
using System.Reflection;
using Breathe.Blazor.Shared;
using Bunit;
using Microsoft.AspNetCore.Components;

namespace Breathe.Tests;

public class HelpTests
{
    [Fact]
    public void EveryHelpLink_OpensAPageThatShowsTheHelpMenu()
    {
        using var context = new BunitContext();
        // The route map is built from the RouteAttribute on every type in that assembly;
        // ToDictionary throws on a repeated template, so two pages sharing a route make this test
        // fail.
        var routes = typeof(HelpMenu).Assembly.GetTypes()
            .SelectMany(type => type.GetCustomAttributes<RouteAttribute>().Select(route => (route.Template, Type: type)))
            .ToDictionary(route => route.Template, route => route.Type);
        var links = context.Render<HelpMenu>().FindAll("a").Select(a => a.GetAttribute("href")!).ToList();

        Assert.Equal(9, links.Count);
        foreach (var link in links)
        {
            Assert.True(routes.TryGetValue(link, out var page), $"No page for {link}");
            var rendered = context.Render(builder => { builder.OpenComponent(0, page); builder.CloseComponent(); });
            Assert.Equal(links, rendered.FindAll(".col-xl-2 a").Select(a => a.GetAttribute("href")));
            Assert.NotEmpty(rendered.FindAll(".col-xl-10 .card-body"));
            // Links within the help (some relative to the base href "/") lead to a page too.
            foreach (var href in rendered.FindAll(".col-xl-10 a").Select(a => a.GetAttribute("href")!).Where(h => h.Contains("help/")))
                Assert.True(routes.ContainsKey("/" + href.TrimStart('/')), $"{link} links to {href}, which has no page");
        }
    }
}
