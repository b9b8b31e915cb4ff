/*
 * Renders the Blazor pages with bUnit in contexts built by PageContext, against the shared
 * database fixture, and drives them as a user would: uploading a file, choosing options, clicking
 * menu items and answering modals. Assertions wait on page, toast and modal markup. Some effects
 * land only in the database, and those are polled through WaitForAsync. Device download and upload
 * run against an AirxdDevice on a local port and a listener that never answers. Other tests swap
 * in settings that point at a closed port, to check the redirect to settings and that renames sent
 * over the message hub do not throw.
 */
using AirxdStandIn;
using Blazored.Modal;
using Blazored.Toast;
using Breathe.Blazor.Pages;
using Breathe.Core.Enums;
using Breathe.Core.Models;
using Breathe.Core.Repositories;
using Breathe.Core.Services;
using Breathe.Infrastructure.Repositories;
using Breathe.Infrastructure.Services;
using Bunit;
using Easy.MessageHub;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Breathe.Tests;

[Collection("Database")]
public class PageTests(DatabaseFixture fixture)
{
    /// <summary>The sample file dated today, so that its alarms are recent.</summary>
    private static string TodaysTrx() => TrxData.Text().Replace("Date,26/12/01", $"Date,{DateTime.UtcNow:yy/MM/dd}");

    /// <summary>
    /// Gives the page tests device AX1234 with its readings and the two alarms, dated today.
    /// </summary>
    private async Task ImportAsync() =>
        await fixture.Get<ICsvService>().ProcessCsvFileAsync(TodaysTrx(), TrxData.FileTitle);

    [Fact]
    public async Task Dashboard_ShowsTotalsAndRecentAlarms_AndRefreshesAfterAnImport()
    {
        await fixture.ClearAsync();
        using var context = PageContext.Create();
        var toasts = context.Render<BlazoredToasts>();
        var page = context.Render<Blazor.Pages.Index>();
        // Waiting for 0 lets the page finish its first load before the upload; afterwards, the
        // first two .h5 figures should match the one device and two alarms that the import
        // produces.
        page.WaitForAssertion(() => Assert.Equal("0", page.FindAll(".h5")[0].TextContent));

        // The upload goes through the page's own InputFile, so the dashboard itself runs the
        // import and raises the toast.
        page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText(TodaysTrx(), TrxData.FileTitle));

        // The ten-second wait covers the import and refresh that follow the upload.
        page.WaitForAssertion(() =>
        {
            Assert.Equal("1", page.FindAll(".h5")[0].TextContent);
            Assert.Equal("2", page.FindAll(".h5")[1].TextContent);
            Assert.Contains("AirXD AX1234 PM 1", page.Markup);
            Assert.Contains("sample.trx imported", toasts.Markup);
        }, TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Devices_AddsADevice_SavesARenameThatItsAlarmsFilesAndHistoryTake_AndDeletesADevice()
    {
        await fixture.ClearAsync();
        await ImportAsync();
        using var context = PageContext.Create();
        var toasts = context.Render<BlazoredToasts>();
        var modals = context.Render<BlazoredModal>();
        var page = context.Render<Devices>();

        // An empty serial number, then the too-short AX12, each raise a toast and leave the modal
        // open for another try; AX56789 is then accepted.
        page.WaitForElement("a.dropdown-item:contains('Add New Device')").Click();
        modals.WaitForElement("button:contains('Add')").Click();
        Assert.Contains("Please enter a valid serial number.", toasts.Markup);
        modals.Find("input").Change("AX12");
        modals.Find("button:contains('Add')").Click();
        Assert.Contains("Invalid Serial Number", toasts.Markup);
        modals.Find("input").Change("AX56789");
        modals.Find("button:contains('Add')").Click();
        page.WaitForAssertion(() => Assert.Contains("AirXD AX56789", page.Markup));

        // The click is retried inside WaitForAssertion until the device list holds the imported
        // device.
        page.WaitForAssertion(() => page.Find("a.dropdown-item:contains('AirXD AX1234')").Click());
        page.WaitForAssertion(() => Assert.Contains(TrxData.FileTitle, page.Find("#filesPill").TextContent));
        page.Find("#deviceName").Input("Quarry North");
        page.Find("a.dropdown-item:contains('Save')").Click();
        // The rename reaches the alarms, files and history through the services subscribed to the
        // message hub, so the database is polled after the toast appears.
        toasts.WaitForAssertion(() => Assert.Contains("Device updated", toasts.Markup));
        var repository = fixture.Get<IGenericRepository>();
        await WaitForAsync(async () =>
            (await repository.GetAllAsync<Alarm>()).All(a => a.Name == "Quarry North") &&
            (await repository.GetAllAsync<AirxFile>()).All(f => f.Name == "Quarry North") &&
            (await repository.GetAllAsync<ReadingHistory>()).All(h => h.Name == "Quarry North"));

        // Deleting needs the Yes answer in the confirmation modal; the device then disappears from
        // the database and from the device list column.
        page.Find("a.dropdown-item:contains('Delete Device')").Click();
        modals.WaitForElement("button:contains('Yes')").Click();
        await WaitForAsync(async () => await fixture.Get<IDeviceService>().GetBySerialNumberAsync("AX1234") is null);
        page.WaitForAssertion(() => Assert.DoesNotContain("AX1234", page.Find(".col-xl-3").TextContent));
    }

    [Fact]
    public async Task Devices_ADownloadOrUploadThatThrowsShowsTheDetailsAgain_AndAnotherDeviceMustBeDownloadedBeforeUpload()
    {
        await fixture.ClearAsync();
        // Started on port 0, the device takes a free port, which both saved devices then use.
        var airxd = AirxdDevice.Load(Path.Combine(AppContext.BaseDirectory, "Data", "airxd.sample.json"));
        airxd.Start(0);
        // A device that takes the connection and never answers, so each read or write times out.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var deviceService = fixture.Get<IDeviceService>();
        await deviceService.SaveAsync(new Device("AXD0001") { Protocol = CommsProtocol.Ethernet, IpAddress = "127.0.0.1", PortNumber = airxd.Port });
        await deviceService.SaveAsync(new Device("AXD0002") { Protocol = CommsProtocol.Ethernet, IpAddress = "127.0.0.1", PortNumber = airxd.Port });
        using var context = PageContext.Create();
        var toasts = context.Render<BlazoredToasts>();
        var page = context.Render<Devices>();

        page.WaitForElement("a.dropdown-item:contains('AirXD AXD0001')").Click();
        // A download from the answering device opens the activities pill.
        page.WaitForElement("a.dropdown-item:contains('Download Settings')").Click();
        page.WaitForElement("#activities-pill");
        // Pointing the port at the silent listener makes the upload time out.
        page.Find("#port").Change(((IPEndPoint)silent.LocalEndpoint).Port.ToString());
        page.Find("a.dropdown-item:contains('Upload Settings')").Click();
        toasts.WaitForAssertion(() => Assert.Contains("An error has occurred", toasts.Markup));
        // After the error, the page falls back to the device details, where #deviceName shows
        // again.
        page.WaitForElement("#deviceName");

        // The download now also goes to the silent port, which gives a second error toast.
        page.Find("a.dropdown-item:contains('Download Settings')").Click();
        toasts.WaitForAssertion(() => Assert.Equal(2, toasts.FindAll(".blazored-toast-error").Count));
        page.WaitForElement("#deviceName");

        // Choosing the other device loads its details without the activities pill, so it has to be
        // downloaded before it can be uploaded.
        page.Find("a.dropdown-item:contains('AirXD AXD0002')").Click();
        page.WaitForAssertion(() => Assert.Contains("AXD0002", page.Find("#serNo").GetAttribute("value")));
        Assert.Empty(page.FindAll("#activities-pill"));
        silent.Stop();
        airxd.Stop();
    }

    [Fact]
    public async Task Alarms_ListsADevicesAlarmsForASensorBetweenDates()
    {
        await fixture.ClearAsync();
        await ImportAsync();
        using var context = PageContext.Create();
        var page = context.Render<Alarms>();

        // A two-day window around today covers both alarms from today's import, and both are for
        // PM 1.
        ChooseTheSampleDevicePm1AndToday(page);
        page.Find("button:contains('View')").Click();

        page.WaitForAssertion(() =>
        {
            var rows = page.FindAll("tbody tr");
            Assert.Equal(2, rows.Count);
            Assert.All(rows, row => Assert.Contains("PM 1", row.TextContent));
            Assert.Contains("Total: 2", page.Markup);
        });
    }

    [Fact]
    public async Task DataAnalysis_DrawsAReadingVsTimeTrace_AndExportsACsv()
    {
        await fixture.ClearAsync();
        await ImportAsync();
        using var context = PageContext.Create();
        var toasts = context.Render<BlazoredToasts>();
        var page = context.Render<DataAnalysis>();

        ChooseTheSampleDevicePm1AndToday(page);
        page.Find("a.dropdown-item:contains('View Chart')").Click();

        page.WaitForAssertion(() =>
        {
            // The chart is drawn through JS interop. The second argument of the single addTrace
            // call is the trace, and its y values are the imported PM 1 readings.
            var trace = (IDictionary<string, object>)Assert.Single(context.JSInterop.Invocations, i => i.Identifier == "addTrace").Arguments[1]!;
            Assert.Equal(new double[] { 10, 60, 70, 20, 55, 58 }, ((IEnumerable<object>)trace["y"]).Select(Convert.ToDouble));
        });

        // The CSV files are counted before the export, so the one new file can be recognised in
        // the shared data folder.
        var exportsBefore = Directory.GetFiles(MultiPlatform.DataFilePath, "*.csv").Length;
        page.Find("a.dropdown-item:contains('Export Data')").Click();
        page.WaitForAssertion(() => Assert.Contains("Data successfully exported for AirXD AX1234.", toasts.Markup));
        // The newest CSV by write time is taken as the export.
        var export = Directory.GetFiles(MultiPlatform.DataFilePath, "*.csv").OrderBy(File.GetLastWriteTimeUtc).Last();
        Assert.Equal(exportsBefore + 1, Directory.GetFiles(MultiPlatform.DataFilePath, "*.csv").Length);
        // The export is separated by semicolons, with a header of Timestamp and the sensor; its
        // last row holds the final reading, 58.
        Assert.Equal("Timestamp;PM 1", File.ReadLines(export).First());
        Assert.Equal("58", File.ReadLines(export).Last().Split(';')[1]);
    }

    [Fact]
    public async Task Settings_SavesTheLoggingIntervalAndConnectionString_AndDeletesTheDatabaseAfterYes()
    {
        await fixture.ClearAsync();
        await ImportAsync();
        using var context = PageContext.Create();
        var toasts = context.Render<BlazoredToasts>();
        var modals = context.Render<BlazoredModal>();
        var page = context.Render<Settings>();
        // This connection string differs from the fixture's only by its query, so the save shows
        // on read back.
        var connectionString = DatabaseFixture.ConnectionString + "/?connectTimeoutMS=5000";

        // Waiting for the loaded value ensures the page has read the settings before any field is
        // changed.
        page.WaitForAssertion(() => Assert.StartsWith(DatabaseFixture.ConnectionString, page.Find("#ConnectionString").GetAttribute("value")));
        page.Find("#appSettingsPill select").Change("60");
        page.Find("#ConnectionString").Change(connectionString);
        page.Find("a:contains('Save Settings')").Click();
        page.WaitForAssertion(() =>
        {
            var saved = fixture.Get<IAppSettingsService>().Get();
            Assert.Equal((60, connectionString), (saved.LoggingInterval, saved.ConnectionString));
        });
        // Saving the read settings unchanged, and then with an interval of 30, keeps the
        // connection string the page saved.
        var settingsService = fixture.Get<IAppSettingsService>();
        var settings = settingsService.Get();
        settingsService.Save(settings);
        settings.LoggingInterval = 30;
        settingsService.Save(settings);
        Assert.Equal((30, connectionString), (settingsService.Get().LoggingInterval, settingsService.Get().ConnectionString));

        page.Find("a:contains('Delete Database')").Click();
        modals.WaitForElement("button:contains('Yes')").Click();
        page.WaitForAssertion(() => Assert.Contains("The database has been successfully deleted", toasts.Markup));
        // After Yes in the modal, the fixture finds no devices.
        Assert.Equal(0, await fixture.Get<IDeviceService>().CountAllAsync());
    }

    [Fact]
    public void APage_RedirectsToSettings_WhenTheDatabaseCantBeReached()
    {
        // The replacement settings point at a closed local port, so database calls fail after
        // their server selection timeout.
        using var context = PageContext.Create(services => services.AddSingleton<IAppSettingsService>(new UnreachableDatabaseSettings()));
        var navigation = context.Services.GetRequiredService<NavigationManager>();

        context.Render<Alarms>();

        // Rendering alone is enough: the page navigates to /settings when it can't reach the
        // database.
        Assert.EndsWith("/settings", navigation.Uri);
    }

    [Fact]
    public async Task RenamesThatCantReachTheDatabase_AreLoggedAndNotThrownIntoTheHubsCaller()
    {
        var hub = new MessageHub();
        var repository = new MongoDbRepository(new UnreachableDatabaseSettings(), NullLogger<MongoDbRepository>.Instance);
        // The services are built only for the hub subscriptions their constructors make, and their
        // references are discarded.
        _ = new AlarmService(repository, null!, NullLogger<AlarmService>.Instance, hub);
        _ = new AirxFileService(repository, hub, NullLogger<AirxFileService>.Instance);
        _ = new ReadingHistoryService(repository, hub, NullLogger<ReadingHistoryService>.Instance);
        // An exception left in an async void handler is posted to the caller's context; here this
        // one records it, where the program's thread pool would end the process.
        var context = new RecordingContext();
        // The context is current only around Publish, so the handlers' asynchronous work posts
        // back to the recording context.
        SynchronizationContext.SetSynchronizationContext(context);
        hub.Publish<Core.Interfaces.IDevice>(new Device("AX1234"));
        SynchronizationContext.SetSynchronizationContext(null);

        // Two seconds covers the 500 ms server selection timeout of each handler's failing call.
        await Task.Delay(2000);
        Assert.Empty(context.Exceptions);
    }

    /// <summary>
    /// Runs each posted callback on the thread pool and queues any exception it throws, instead of
    /// letting the exception escape.
    /// </summary>
    private sealed class RecordingContext : SynchronizationContext
    {
        public ConcurrentQueue<Exception> Exceptions { get; } = new();

        public override void Post(SendOrPostCallback callback, object? state) => ThreadPool.QueueUserWorkItem(_ =>
        {
            try { callback(state); }
            catch (Exception ex) { Exceptions.Enqueue(ex); }
        });
    }

    /// <summary>
    /// Its connection string names port 1 on loopback with a 500 ms server selection timeout, and
    /// Save reports success without storing anything.
    /// </summary>
    private sealed class UnreachableDatabaseSettings : IAppSettingsService
    {
        public Core.Interfaces.IAppSettings Get() => new AppSettings { ConnectionString = "mongodb://127.0.0.1:1/?serverSelectionTimeoutMS=500" };
        public bool Save(Core.Interfaces.IAppSettings appSettings) => true;
    }

    /// <summary>Picks AX1234, its PM 1 sensor, and from yesterday to tomorrow, as Alarms and Data Analysis offer them.</summary>
    private static void ChooseTheSampleDevicePm1AndToday(IRenderedComponent<IComponent> page)
    {
        // Each multiple select is filled only after its options load; the sensor options appear
        // only once a device is chosen.
        page.WaitForElement("option[value='AX1234']");
        page.FindAll("select[multiple]")[0].Change(new[] { "AX1234" });
        page.WaitForElement("option[value='PM 1']");
        page.FindAll("select[multiple]")[1].Change(new[] { "PM 1" });
        // The dates use the yyyy-MM-ddTHH:mm form and run from midnight yesterday to midnight
        // tomorrow, UTC.
        page.Find("#startDate").Change(DateTime.UtcNow.Date.AddDays(-1).ToString("yyyy-MM-ddTHH:mm"));
        page.Find("#endDate").Change(DateTime.UtcNow.Date.AddDays(1).ToString("yyyy-MM-ddTHH:mm"));
    }

    private static async Task WaitForAsync(Func<Task<bool>> condition)
    {
        // Polls up to 50 times at 100 ms, about five seconds, then asserts once more so that a
        // condition still false fails the test.
        for (var i = 0; i < 50 && !await condition(); i++) await Task.Delay(100);
        Assert.True(await condition());
    }
}
