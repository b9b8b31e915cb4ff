using Breathe.Core.Models;
using Breathe.Core.Repositories;
using Breathe.Core.Services;
using Breathe.Infrastructure.Repositories;
using Breathe.Infrastructure.Services;
using Easy.MessageHub;
using Microsoft.Extensions.DependencyInjection;

namespace Breathe.Infrastructure;

/// <summary>
/// Registers the repository and the services, each as a singleton: several subscribe to the
/// message hub in their constructors, and LiveDataService keeps logging between pages.
/// </summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddBreatheServices(this IServiceCollection services)
    {
        services.AddSingleton<MongoDbRepository>();
        services.AddSingleton<IGenericRepository>(x => x.GetRequiredService<MongoDbRepository>());
        services.AddSingleton<IReadingRepository>(x => x.GetRequiredService<MongoDbRepository>());
        services.AddSingleton<IMessageHub, MessageHub>();
        services.AddSingleton<IAppSettingsService, AppSettingsService>();
        services.AddSingleton<IAirxFileService, AirxFileService>();
        services.AddSingleton<IAlarmService, AlarmService>();
        services.AddSingleton<IAppNotificationService, AppNotificationService>();
        services.AddSingleton<IDatabaseInstallerService, DatabaseInstallerService>();
        services.AddSingleton<IDeviceService, DeviceService>();
        services.AddSingleton<IEmailService, EmailService>();
        services.AddSingleton<ILiveDataService, LiveDataService>();
        services.AddSingleton<IModbusService, ModbusService>();
        services.AddSingleton<IReadingHistoryService, ReadingHistoryService>();
        services.AddSingleton<IReadingService, ReadingService>();
        // CsvService starts from an empty file and device, which each import replaces.
        services.AddSingleton(_ => new AirxFile());
        services.AddSingleton(_ => new Device());
        services.AddSingleton<ICsvService, CsvService>();
        return services;
    }

    /// <summary>
    /// Creates the services that subscribe to the message hub in their constructors, so that a
    /// renamed device reaches its alarms, files and reading history whichever page is opened first.
    /// </summary>
    public static IServiceProvider StartMessageHubSubscribers(this IServiceProvider services)
    {
        services.GetRequiredService<IAlarmService>();
        services.GetRequiredService<IAirxFileService>();
        services.GetRequiredService<IReadingHistoryService>();
        return services;
    }
}
