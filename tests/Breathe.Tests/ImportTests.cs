/*
 * Drives the import path against the shared database fixture, and each test clears the database
 * first. The sample .trx text goes through the CSV service, and the results are read back through
 * the device, reading, alarm, file and history services. Further tests call alarm processing and
 * the dashboard history directly, and exercise the generic repository's count, update and delete
 * calls on alarms.
 */
using Breathe.Core.Enums;
using Breathe.Core.Models;
using Breathe.Core.Repositories;
using Breathe.Core.Services;

namespace Breathe.Tests;

[Collection("Database")]
public class ImportTests(DatabaseFixture fixture)
{
    /// <summary>
    /// Midnight UTC on the day in the sample's Date line; expected timestamps are offsets from it.
    /// </summary>
    private static readonly DateTime FileDate = new(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public async Task ImportingATrxFile_StoresFileDeviceReadingsAlarmsAndHistory_AndTheSameFileAgainIsADuplicate()
    {
        await fixture.ClearAsync();
        var csvService = fixture.Get<ICsvService>();

        var status = await csvService.ProcessCsvFileAsync(TrxData.Text(), TrxData.FileTitle);

        Assert.Equal(Status.Success, status.Status);
        var device = await fixture.Get<IDeviceService>().GetBySerialNumberAsync("AX1234");
        Assert.NotNull(device);
        // Index 4 of the sensor names is PM 1, the same index RulesTests checks on the header.
        Assert.Equal("PM 1", device.Settings.Sensors[4]);
        // The latest reading is the last data row, ten hours and five minutes into the file's day.
        Assert.Equal(FileDate.AddHours(10).AddMinutes(5), device.LatestReading.Ts);
        var readings = await fixture.Get<IReadingService>().GetReadingsForDeviceBetweenDatesAsync("AX1234", FileDate, FileDate.AddDays(1));
        Assert.Equal(new double[] { 10, 60, 70, 20, 55, 58 }, readings.Select(r => r.Rdgs["PM 1"]));
        // With the header's PM 1 threshold of 50, the readings 60 and 70 form one run, 20 ends it,
        // and 55 and 58 form a second, which matches the two alarms expected.
        Assert.Equal(2, (await fixture.Get<IAlarmService>().GetAllForDeviceAsync("AX1234")).Count());
        var file = Assert.Single(await fixture.Get<IAirxFileService>().GetAllFilesForDeviceAsync("AX1234"));
        Assert.Equal(53.38, file.Latitude);
        var history = Assert.Single(await fixture.Get<IGenericRepository>().GetAllAsync<ReadingHistory>());
        // 70 equals the highest of the PM 1 values listed above.
        Assert.Equal(70, history.Rdg);

        // A second import of identical text and title is reported as Duplicate.
        var again = await csvService.ProcessCsvFileAsync(TrxData.Text(), TrxData.FileTitle);
        Assert.Equal(Status.Duplicate, again.Status);
    }

    [Fact]
    public async Task ImportingANewerFileForAKnownDevice_UpdatesItsLatestReading_AndAnUnreadableFileThrows()
    {
        await fixture.ClearAsync();
        var csvService = fixture.Get<ICsvService>();
        await csvService.ProcessCsvFileAsync(TrxData.Text(), TrxData.FileTitle);

        // Moving the Date line one day later gives different content under a new title, so it
        // imports as a new file.
        var newer = TrxData.Text().Replace("Date,26/12/01", "Date,26/12/02");
        Assert.Equal(Status.Success, (await csvService.ProcessCsvFileAsync(newer, "newer.trx")).Status);

        var device = await fixture.Get<IDeviceService>().GetBySerialNumberAsync("AX1234");
        // The same serial number updates the existing device: its latest reading moves on by one
        // day, and the device count stays at one.
        Assert.Equal(FileDate.AddDays(1).AddHours(10).AddMinutes(5), device!.LatestReading.Ts);
        Assert.Equal(1, await fixture.Get<IDeviceService>().CountAllAsync());
        // Text without the expected header lines makes the import throw rather than return a
        // status.
        await Assert.ThrowsAnyAsync<Exception>(() => csvService.ProcessCsvFileAsync("not a trx file\r", "bad.trx"));
    }

    [Fact]
    public async Task ProcessCsvAlarmsAsync_StartsAtOrOverTheThreshold_EndsBelowIt_AndClosesAnOpenAlarmWithTheFile()
    {
        await fixture.ClearAsync();
        var device = new Device("AX9");
        // Minute index n gives a reading at FileDate plus n minutes, with the listed PM 1 value
        // and no bins.
        var readings = new[] { 40, 50, 51, 49, 60, 70 }.Select((value, minute) =>
            new Reading(FileDate.AddMinutes(minute), [], new Dictionary<string, double> { { "PM 1", value } })).ToList();

        // With a threshold of 50, minute 1 (50) starts an alarm because equal counts, and minute 3
        // (49) ends it. Minute 4 (60) starts a second alarm, which is still open at minute 5, the
        // last reading, and is closed there.
        var count = await fixture.Get<IAlarmService>().ProcessCsvAlarmsAsync(readings, device, new Dictionary<string, double> { { "PM 1", 50 } });

        Assert.Equal(2, count);
        var alarms = (await fixture.Get<IAlarmService>().GetAllForDeviceAsync("AX9")).OrderBy(a => a.StartTime).ToList();
        // Rdg is 50, the value at the start, not the run's higher 51.
        Assert.Equal((FileDate.AddMinutes(1), FileDate.AddMinutes(3), 50.0), (alarms[0].StartTime, alarms[0].EndTime, alarms[0].Rdg));
        Assert.Equal((FileDate.AddMinutes(4), FileDate.AddMinutes(5)), (alarms[1].StartTime, alarms[1].EndTime));
    }

    [Fact]
    public async Task GetReadingHistoryForDashboardAsync_GivesEachDayItsHighestReadingAndZeroForADayWithout()
    {
        await fixture.ClearAsync();
        var service = fixture.Get<IReadingHistoryService>();
        // Day one holds 5 and 9, day two holds nothing, and day three holds 4.
        await service.SaveAsync(new ReadingHistory("AX1", "one", FileDate.AddHours(3), 5));
        await service.SaveAsync(new ReadingHistory("AX2", "two", FileDate.AddHours(20), 9));
        await service.SaveAsync(new ReadingHistory("AX1", "one", FileDate.AddDays(2).AddHours(1), 4));

        // The range spans three days, and one entry comes back per day.
        var days = await service.GetReadingHistoryForDashboardAsync(FileDate, FileDate.AddDays(2));

        Assert.Equal(new double[] { 9, 0, 4 }, days.Select(d => d.Rdg));
        // The day's entry carries the serial number of its highest reading, and the empty day gets
        // a zero entry stamped at its midnight.
        Assert.Equal("AX2", days[0].SerNo);
        Assert.Equal(FileDate.AddDays(1), days[1].Timestamp);
    }

    [Fact]
    public async Task Repository_CountsUpdatesAndDeletesOnTheStandIn()
    {
        await fixture.ClearAsync();
        var repository = fixture.Get<IGenericRepository>();
        // Two alarms for A and one for B; of A's alarms, only the second starts at or after one
        // minute past FileDate.
        var alarms = new List<Alarm>
        {
            new("A", "a", "PM 1", FileDate, FileDate.AddMinutes(1), 60),
            new("A", "a", "PM 2:5", FileDate.AddMinutes(2), FileDate.AddMinutes(3), 70),
            new("B", "b", "PM 1", FileDate, FileDate.AddMinutes(1), 80),
        };
        await repository.SaveMultipleAsync(alarms);

        Assert.Equal(3, await repository.CountAllAsync<Alarm>());
        Assert.Equal(1, await repository.CountAsync<Alarm>(x => x.SerNo == "A" && x.StartTime >= FileDate.AddMinutes(1)));
        alarms[0].Rdg = 65;
        Assert.True(await repository.UpdateAsync(alarms[0], x => x.Id == alarms[0].Id));
        // Repeating the identical update returns false, because the stored document already
        // matches.
        Assert.False(await repository.UpdateAsync(alarms[0], x => x.Id == alarms[0].Id));
        alarms.ForEach(a => a.Name = "renamed");
        // All three alarms are renamed, and all three count as updated.
        Assert.Equal(3, await repository.UpdateMultipleAsync(alarms));
        // The 65 survives the multiple update, since alarms[0] still carried it.
        Assert.Equal(65, (await repository.GetSingleItemAsync<Alarm>(x => x.Id == alarms[0].Id))!.Rdg);
        // Deleting by serial number A removes two alarms and returns that count, leaving only B's
        // alarm.
        Assert.Equal(2, await repository.DeleteAsync<Alarm>(x => x.SerNo == "A"));
        Assert.Equal("renamed", Assert.Single(await repository.GetAllAsync<Alarm>()).Name);
    }
}
