using Blazored.Modal.Services;
using Blazored.Toast;
using Breathe.Blazor.Interfaces;
using Breathe.Blazor.Services;
using Breathe.Infrastructure;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace Breathe.Tests;

/// <summary>A bUnit context with the services registered as Program registers them.</summary>
internal static class PageContext
{
    public static BunitContext Create(Action<IServiceCollection>? configure = null)
    {
        // The first page of a run waits on a cold database connection, so waits get longer than the default second.
        BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddLogging();
        context.Services.AddBreatheServices();
        context.Services.AddSingleton<IChartService, ChartService>();
        context.Services.AddBlazoredToast();
        context.Services.AddScoped<IModalService, ModalService>();
        configure?.Invoke(context.Services);
        context.Services.StartMessageHubSubscribers();
        return context;
    }
}
