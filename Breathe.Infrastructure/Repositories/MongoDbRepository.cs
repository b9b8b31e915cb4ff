/*
 * Stores and reads application data in a MongoDB database named "Breathe". Each model type has a
 * collection named after its CLR type, and each device's readings go to a collection named "Rdg"
 * plus its serial number. The constructor opens the connection and sets the shared client and
 * database fields that every data method then uses; indexes are created only after a successful
 * ping. Data methods log failures under their own method name and rethrow them, while
 * ConnectToDatabase and IsDatabaseInstalled log and return false instead.
 */
using Breathe.Core.Interfaces;
using Breathe.Core.Models;
using Breathe.Core.Repositories;
using Breathe.Core.Services;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using MongoDB.Driver;
using System.Linq.Expressions;

namespace Breathe.Infrastructure.Repositories;

public class MongoDbRepository : IGenericRepository, IReadingRepository
{
    /// <summary>
    /// Folder that IsDatabaseInstalled probes; only the folder's existence is tested, not its
    /// contents.
    /// </summary>
    private const string WindowsInstallLocation = @"C:\Program Files\MongoDB\";

    /// <summary>
    /// Both are assigned in ConnectToDatabase, and a later call replaces them; every data method
    /// reaches MongoDB only through database.
    /// </summary>
    IMongoClient client;
    IMongoDatabase database;

    private readonly ILogger<MongoDbRepository> _logger;
    private readonly IAppSettingsService _appSettingsService;

    public MongoDbRepository(IAppSettingsService appSettingsService, ILogger<MongoDbRepository> logger)
    {
        _appSettingsService = appSettingsService;
        _logger = logger;
        // Index creation is skipped when the ping fails or times out, so indexes are built only
        // against a server that answered.
        if (ConnectToDatabase())
        {
            CreateIndexes();
        }
    }

    //---CONNECT TO THE DATABASE----------
    public bool ConnectToDatabase()
    {
        try
        {
            // The connection string is read from the settings service on each call, so
            // reconnecting picks up changed settings.
            client = new MongoClient(_appSettingsService.Get().ConnectionString);
            database = client.GetDatabase("Breathe");

            // Wait(1000) is true only if the ping task finishes within 1000 ms; a ping that faults
            // in that time makes Wait throw, and the catch below turns that into false.
            return database.RunCommandAsync((Command<BsonDocument>)"{ping:1}").Wait(1000);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(ConnectToDatabase));
            return false;
        }
    }
    //-------------------GENERIC METHODS----------------------
    public async Task<long> CountAsync<T>(Expression<Func<T, bool>> predicate)
    {
        try
        {
            // The collection name is the type's short name, e.g. Alarm maps to "Alarm", matching
            // the names ClearDatabaseAsync drops.
            var collection = database.GetCollection<T>(typeof(T).Name);
            var filter = Builders<T>.Filter.Where(predicate);
            return await collection.CountDocumentsAsync(filter);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(CountAsync));
            throw;
        }
    }

    public async Task<long> CountAllAsync<T>()
    {
        try
        {
            var collection = database.GetCollection<T>(typeof(T).Name);
            var filter = Builders<T>.Filter.Empty;
            return await collection.CountDocumentsAsync(filter);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(CountAllAsync));
            throw;
        }
    }

    public async Task<long> DeleteAsync<T>(Expression<Func<T, bool>> predicate)
    {
        try
        {
            var collection = database.GetCollection<T>(typeof(T).Name);
            // Every matching document is removed, and the returned count is zero when nothing
            // matched.
            return (await collection.DeleteManyAsync(predicate)).DeletedCount;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(DeleteAsync));
            throw;
        }
    }

    public async Task<List<T>> GetAllAsync<T>()
    {
        try
        {
            var collection = database.GetCollection<T>(typeof(T).Name);
            var filter = Builders<T>.Filter.Empty;

            // The empty filter matches every document, so the whole collection is loaded into one
            // list.
            return await collection.Find(filter).ToListAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(GetAllAsync));
            throw;
        }
    }

    public async Task<List<T>> GetMultipleItemsAsync<T>(Expression<Func<T, bool>> predicate)
    {
        try
        {
            var collection = database.GetCollection<T>(typeof(T).Name);
            return await collection.Find(predicate).ToListAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(GetMultipleItemsAsync));
            throw;
        }
    }

    public async Task<T> GetSingleItemAsync<T>(Expression<Func<T, bool>> predicate)
    {
        try
        {
            var collection = database.GetCollection<T>(typeof(T).Name);
            // SingleOrDefaultAsync gives default(T) when nothing matches and throws when more than
            // one document matches, which is then logged and rethrown.
            return await collection.Find(predicate).SingleOrDefaultAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(GetSingleItemAsync));
            throw;
        }
    }

    public async Task<bool> SaveAsync<T>(T item)
    {
        try
        {
            await database.GetCollection<T>(typeof(T).Name).InsertOneAsync(item);
            // The true result is reached only when the insert did not throw; failures propagate
            // instead of returning false.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(SaveAsync));
            throw;
        }
    }

    public async Task<bool> SaveMultipleAsync<T>(List<T> items)
    {
        try
        {
            await database.GetCollection<T>(typeof(T).Name).InsertManyAsync(items);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(SaveMultipleAsync));
            throw;
        }
    }

    public async Task<bool> UpdateAsync<T>(T item, Expression<Func<T, bool>>? predicate = null)
    {
        try
        {
            // A missing predicate is turned into an exception, which the catch logs and rethrows
            // like any other failure.
            if (predicate is null)
            {
                throw new NullReferenceException();
            }
            var collection = database.GetCollection<T>(typeof(T).Name);
            // ModifiedCount counts only documents whose content changed, so the result is false
            // both when nothing matches and when the replacement equals the stored document.
            return (await collection.ReplaceOneAsync(predicate, item)).ModifiedCount > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(UpdateAsync));
            throw;
        }
    }

    public async Task<long> UpdateMultipleAsync<T>(List<T> items)
    {
        try
        {
            var bulkOps = new List<WriteModel<T>>();
            var filter = Builders<T>.Filter;

            var itemCollection = database.GetCollection<T>(typeof(T).Name);

            // Each item yields at most one replace operation, keyed on its property named exactly
            // "Id"; items of a type without such a property contribute nothing.
            foreach (var item in items)
            {
                foreach (var prop in typeof(T).GetProperties())
                {
                    if (prop.Name == "Id")
                    {
                        var idFilter = filter.Eq(prop.Name, prop.GetValue(item));
                        bulkOps.Add(new ReplaceOneModel<T>(idFilter, item));
                        break;
                    }
                }
            }
            var result = await itemCollection.BulkWriteAsync(bulkOps);
            // Only changed documents are counted: replacing three items where one is identical to
            // what is stored returns 2.
            return result.ModifiedCount;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(UpdateMultipleAsync));
            throw;
        }
    }

    //------------------SPECIFIC METHODS----------------------------
    public async Task<IEnumerable<IReading>> GetReadingsForDeviceBetweenDatesAsync(string serialNumber, DateTime startDate, DateTime endDate)
    {
        try
        {
            // Both date bounds are inclusive, and results come back in ascending Ts order from the
            // device's own collection.
            return await database.GetCollection<Reading>("Rdg" + serialNumber).Find(x => x.Ts >= startDate && x.Ts <= endDate).SortBy(x => x.Ts).ToListAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(GetReadingsForDeviceBetweenDatesAsync));
            throw;
        }
    }

    public async Task<bool> SaveMultipleReadingsAsync(string serialNumber, List<Reading> items)
    {
        try
        {
            var collection = database.GetCollection<Reading>("Rdg" + serialNumber);
            await collection.InsertManyAsync(items);

            // The ascending Ts index that the date-range query filters and sorts on is requested
            // after every batch, since the per-device collection may have just been created by
            // this insert.
            await collection.Indexes.CreateOneAsync(new CreateIndexModel<Reading>(Builders<Reading>.IndexKeys.Ascending(x => x.Ts)));
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(SaveMultipleReadingsAsync));
            throw;
        }
    }

    public async Task<bool> SaveReadingAsync(string serialNumber, Reading item)
    {
        try
        {
            var collection = database.GetCollection<Reading>("Rdg" + serialNumber);
            await collection.InsertOneAsync(item);

            // Same index request as the batch save, issued after each single insert.
            await collection.Indexes.CreateOneAsync(new CreateIndexModel<Reading>(Builders<Reading>.IndexKeys.Ascending(x => x.Ts)));
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(SaveReadingAsync));
            throw;
        }
    }

    private void CreateIndexes()
    {
        try
        {
            // The returned tasks are not awaited, so the constructor does not wait for the index
            // builds and this catch sees only exceptions raised before each task is returned.
            database.GetCollection<AirxFile>(typeof(AirxFile).Name).Indexes.CreateOneAsync(
                new CreateIndexModel<AirxFile>(
                    Builders<AirxFile>.IndexKeys.Ascending(x => x.Id)
                        .Ascending(x => x.SerNo)
                        .Ascending(x => x.Date)));

            database.GetCollection<Alarm>(typeof(Alarm).Name).Indexes.CreateOneAsync(
                new CreateIndexModel<Alarm>(
                    Builders<Alarm>.IndexKeys.Ascending(x => x.SerNo)
                        .Ascending(x => x.StartTime)));

            // SerNo ascending with Timestamp descending orders each device's history newest first.
            database.GetCollection<ReadingHistory>(typeof(ReadingHistory).Name).Indexes.CreateOneAsync(
                new CreateIndexModel<ReadingHistory>(
                    Builders<ReadingHistory>.IndexKeys.Ascending(x => x.SerNo)
                        .Descending(x => x.Timestamp)));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(CreateIndexes));
            throw;
        }
    }

    //----OTHER METHODS---------
    public bool IsDatabaseInstalled()
    {
        try
        {
            // Only the Windows default install folder is checked (OperatingSystem holds "WINDOWS"),
            // so every other platform reports false.
            return MultiPlatform.OperatingSystem == "WINDOWS" ? Directory.Exists(WindowsInstallLocation) : false;
        }
        catch (Exception ex)
        {
            // Any error during the check is logged and reported as not installed.
            _logger.LogError(ex, nameof(IsDatabaseInstalled));
            return false;
        }
    }

    public async Task<bool> ClearDatabaseAsync()
    {
        try
        {
            await database.DropCollectionAsync("AirxFile");
            await database.DropCollectionAsync("Alarm");
            await database.DropCollectionAsync("ReadingHistory");

            // Devices are read before the Device collection is dropped, because their serial
            // numbers name the per-device reading collections that must be dropped too.
            var deviceList = await GetAllAsync<Device>();
            foreach (var device in deviceList)
            {
                await database.DropCollectionAsync("Rdg" + device.SerNo);
            }
            // Device is dropped last so the loop above can still list every device.
            await database.DropCollectionAsync("Device");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(ClearDatabaseAsync));
            throw;
        }
    }
}
