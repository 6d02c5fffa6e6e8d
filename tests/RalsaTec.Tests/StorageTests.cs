/*
 * Exercises the storage side against real files in a temporary directory per test: the SQLite
 * measurement repository (listing order, search, deletion, full round trip, print log, backup and
 * restore), CSV export and the settings file. The Record helper builds one complete
 * MeasurementRecord from the same example readings used in the calculation tests. Each test opens
 * its own repository over a fresh database path, so the tests share no data.
 */
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using RalsaTec.Core;
using RalsaTec.Infrastructure;

namespace RalsaTec.Tests;

public sealed class StorageTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory, and Dispose
    /// removes it afterwards.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("ralsatec-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    internal static MeasurementRecord Record(string sample, DateTimeOffset at, string notes = "")
    {
        var input = new MeasurementInput(100m, 500m, 506.25m, "g", 1m, true) { WaterTemperatureC = 25m, WaterTemperatureSource = "manual" };
        return new MeasurementRecord { SampleCode = sample, Notes = notes, MeasuredAt = at, Input = input, Result = DensityCalculator.Calculate(input), Company = new CompanyProfile { Name = "Tiệm Vàng", Address = "Quận 1" }, EvidenceA = new ReadingEvidence("Simulator", "g", at, "ST,GS,100 g", true, "c1") };
    }

    [Fact]
    public void SavedMeasurementsListNewestFirstSearchAndDelete()
    {
        var repository = new SqliteMeasurementRepository(Path.Combine(_dir, "measurements.db"));
        var older = Record("MAU-Old", DateTimeOffset.Now.AddHours(-1));
        var newer = Record("MAU-New", DateTimeOffset.Now);
        repository.Save(older); repository.Save(newer);
        // List returns the newest MeasuredAt first.
        Assert.Equal(new[] { newer.Id, older.Id }, repository.List().Select(r => r.Id));
        // The search ignores case, since "mau-old" finds MAU-Old, and it also matches the first 10
        // characters of an Id.
        Assert.Equal(older.Id, Assert.Single(repository.List("mau-old")).Id);
        Assert.Equal(newer.Id, Assert.Single(repository.List(newer.Id[..10])).Id);
        repository.Delete(older.Id);
        Assert.Equal(newer.Id, Assert.Single(repository.List()).Id);
    }

    [Fact]
    public void SavedRecordReadsBackWhole()
    {
        var repository = new SqliteMeasurementRepository(Path.Combine(_dir, "measurements.db"));
        var record = Record("MAU-1", DateTimeOffset.Now);
        repository.Save(record);
        var back = Assert.Single(repository.List());
        Assert.Equal(record.Input, back.Input);
        Assert.Equal(record.Result, back.Result);
        Assert.NotNull(back.Result.EquivalentWeight);
        Assert.Equal(record.Company, back.Company);
        Assert.Equal(record.EvidenceA, back.EvidenceA);
        Assert.Equal((record.ReceiptNumber, record.MeasuredAt, record.BaselinePairId), (back.ReceiptNumber, back.MeasuredAt, back.BaselinePairId));
        // Saving the same record again must fail, so an Id cannot be stored twice.
        Assert.Throws<SqliteException>(() => repository.Save(record));
    }

    [Fact]
    public void PrintAttemptsAreLoggedOnePerAttempt()
    {
        var repository = new SqliteMeasurementRepository(Path.Combine(_dir, "measurements.db"));
        // Two attempts for the same record, one cancelled and one submitted, must both be kept as
        // rows.
        repository.LogPrint(new PrintAttempt("p1", "r1", DateTimeOffset.Now, "Printer", "A4", 1, "vi", "Cancelled"));
        repository.LogPrint(new PrintAttempt("p2", "r1", DateTimeOffset.Now, "Printer", "A4", 2, "vi", "Submitted"));
        // Pooling=False lets the file be released on dispose, so the directory can be deleted
        // afterwards.
        using var connection = new SqliteConnection($"Data Source={repository.DatabasePath};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT count(*) FROM print_attempts WHERE record_id='r1'";
        Assert.Equal(2L, command.ExecuteScalar());
    }

    [Fact]
    public void BackupRestoresDeletedHistoryAndKeepsARecoveryCopy()
    {
        var repository = new SqliteMeasurementRepository(Path.Combine(_dir, "measurements.db"));
        var record = Record("MAU-1", DateTimeOffset.Now);
        repository.Save(record);
        var backup = Path.Combine(_dir, "backup.db");
        repository.Backup(backup);
        repository.Delete(record.Id);
        // Restoring after a delete brings the record back and leaves exactly one
        // "measurements.db.before-restore-*" copy of the data it replaced.
        repository.Restore(backup);
        Assert.Equal(record.Id, Assert.Single(repository.List()).Id);
        Assert.Single(Directory.GetFiles(_dir, "measurements.db.before-restore-*"));
        // Backing up onto, or restoring from, the live database's own path is refused with
        // IOException.
        Assert.Throws<IOException>(() => repository.Backup(repository.DatabasePath));
        Assert.Throws<IOException>(() => repository.Restore(repository.DatabasePath));
    }

    [Fact]
    public void RefusedRestoreLeavesDataAsItWas()
    {
        var repository = new SqliteMeasurementRepository(Path.Combine(_dir, "measurements.db"));
        repository.Save(Record("MAU-1", DateTimeOffset.Now));
        var foreign = Path.Combine(_dir, "foreign.db");
        // The foreign file has a measurements table but a different shape and user_version 7.
        using (var connection = new SqliteConnection($"Data Source={foreign};Pooling=False")) { connection.Open(); using var command = connection.CreateCommand(); command.CommandText = "CREATE TABLE measurements(json TEXT); PRAGMA user_version=7;"; command.ExecuteNonQuery(); }
        Assert.Throws<InvalidDataException>(() => repository.Restore(foreign));
        // A refused restore keeps the current rows and writes no recovery copy; opening the
        // foreign file directly is refused as well.
        Assert.Single(repository.List());
        Assert.Empty(Directory.GetFiles(_dir, "*.before-restore-*"));
        Assert.Throws<InvalidDataException>(() => new SqliteMeasurementRepository(foreign));
    }

    [Fact]
    public void CsvExportEscapesCellsWithInvariantNumbersAndBom()
    {
        var previous = CultureInfo.CurrentCulture;
        // vi-VN writes decimals with a comma, so "506.25" in the output proves the export ignores
        // the current culture. The finally block restores the culture for other tests.
        CultureInfo.CurrentCulture = new CultureInfo("vi-VN");
        try
        {
            var path = Path.Combine(_dir, "export.csv");
            var record = Record("=HYPERLINK(\"x\")", DateTimeOffset.Now, "say \"hi\"");
            CsvExportService.Export(path, [record]);
            var bytes = File.ReadAllBytes(path);
            // The file must begin with the UTF-8 byte order mark EF BB BF.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
            var lines = Encoding.UTF8.GetString(bytes[3..]).Split(Environment.NewLine);
            Assert.StartsWith("Receipt,Sample,WeighedAt,A,B,C,Unit,", lines[0]);
            // Every cell is quoted, so splitting on "," leaves the row's opening quote on the
            // first cell and its closing quote on the last (cells[17]).
            var cells = lines[1].Split("\",\"");
            // A cell starting with "=" gets a leading apostrophe, and inner quotes are doubled.
            Assert.Equal("'=HYPERLINK(\"\"x\"\")", cells[1]);
            // A, B, C and the unit are followed by the difference 6.25 and the density 16.
            Assert.Equal(new[] { "100", "500", "506.25", "g", "6.25", "16" }, cells[3..9]);
            Assert.Equal("say \"\"hi\"\"", cells[15]);
            Assert.Equal("true\"", cells[17]);
            // A leading minus is also prefixed with an apostrophe.
            Assert.Equal("\"'-5\"", CsvExportService.Escape("-5"));
        }
        finally { CultureInfo.CurrentCulture = previous; }
    }

    [Fact]
    public void SettingsSaveThenLoad()
    {
        var store = new SettingsStore(_dir);
        // With no file yet, Load returns defaults, Paper "A4" among them.
        Assert.Equal("A4", store.Load().Paper);
        var settings = new AppSettings { Language = "en", Paper = "CUSTOM", Company = new CompanyProfile { Name = "Tiệm Vàng", Address = "Quận 1, TP. Hồ Chí Minh" }, Scale = new ScaleProfile { PortName = "/dev/ttyUSB0", BaudRate = 4800 } };
        store.Save(settings);
        var loaded = new SettingsStore(_dir).Load();
        // Record equality makes this compare every setting, including the nested company and scale
        // profiles.
        Assert.Equal(settings, loaded);
        Assert.Null(store.LoadWarning);
    }

    [Fact]
    public void UnreadableSettingsAreKeptAsideAndDefaultsLoaded()
    {
        var store = new SettingsStore(_dir);
        // A file that is not valid JSON is moved aside rather than read.
        File.WriteAllText(store.FilePath, "{ not json");
        var loaded = store.Load();
        Assert.Equal("vi", loaded.Language);
        Assert.NotNull(store.LoadWarning);
        // LoadWarning holds the path of the moved file, which keeps the original text, and
        // defaults are loaded in its place.
        Assert.Equal("{ not json", File.ReadAllText(store.LoadWarning));
        Assert.False(File.Exists(store.FilePath));
    }
}
