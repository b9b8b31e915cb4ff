using Breathe.Core.Models;
using Breathe.Core.Repositories;
using Breathe.Infrastructure;
using Breathe.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MongoDB.Driver;

namespace Breathe.Tests;

/// <summary>
/// The services wired as the program wires them, on the MongoDB stand-in that scripts/test starts
/// (BREATHE_TEST_CONNECTION_STRING, mongodb://127.0.0.1:27018 by default).
/// </summary>
public sealed class DatabaseFixture : IDisposable
{
    public static readonly string ConnectionString =
        Environment.GetEnvironmentVariable("BREATHE_TEST_CONNECTION_STRING") ?? "mongodb://127.0.0.1:27018";

    public DatabaseFixture()
    {
        new AppSettingsService(NullLogger<AppSettingsService>.Instance)
            .Save(new AppSettings { ConnectionString = ConnectionString, LoggingInterval = 10 });
        Services = new ServiceCollection().AddLogging().AddBreatheServices().BuildServiceProvider();
    }

    public ServiceProvider Services { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Empties the database; the sample device's readings too, which ClearDatabaseAsync leaves
    /// once the device itself is deleted.
    /// </summary>
    public async Task ClearAsync()
    {
        await Get<IGenericRepository>().ClearDatabaseAsync();
        await new MongoClient(ConnectionString).GetDatabase("Breathe").DropCollectionAsync("RdgAX1234");
    }

    public void Dispose() => Services.Dispose();
}

[CollectionDefinition("Database")]
public class DatabaseCollection : ICollectionFixture<DatabaseFixture>
{
}
