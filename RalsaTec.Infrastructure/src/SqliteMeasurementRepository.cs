/*
 * Stores measurement records and print attempts in a SQLite file, each row holding the whole
 * object as JSON beside a few columns used for filtering and ordering. The constructor checks the
 * schema version and creates the tables before other calls, and each method opens and disposes its
 * own connection. Restore validates a backup before overwriting the live file, and
 * CsvExportService writes records out as CSV.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RalsaTec.Core;
namespace RalsaTec.Infrastructure;
public sealed class SqliteMeasurementRepository : IMeasurementRepository
{ public string DatabasePath{get;}
 public SqliteMeasurementRepository(string databasePath){DatabasePath=databasePath;Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
 // A fresh file reports user_version 0 and a prepared one 1; any other value throws before
 // anything is written, then missing tables are created and version 1 is stamped.
 using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="PRAGMA user_version";int version=Convert.ToInt32(cmd.ExecuteScalar());if(version<0||version>1)throw new InvalidDataException("Unsupported database version; original file was preserved.");cmd.CommandText="CREATE TABLE IF NOT EXISTS measurements(id TEXT PRIMARY KEY, measured_at TEXT NOT NULL, sample_code TEXT NOT NULL, json TEXT NOT NULL);\nCREATE TABLE IF NOT EXISTS print_attempts(id TEXT PRIMARY KEY, record_id TEXT NOT NULL, attempted_at TEXT NOT NULL, json TEXT NOT NULL);\nPRAGMA user_version=1;";cmd.ExecuteNonQuery();}
 /// <summary>
 /// With pooling off, disposing a connection closes the file, so nothing stays open between calls
 /// or during Backup and Restore.
 /// </summary>
 SqliteConnection Open(){var c=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=DatabasePath,Pooling=false}.ToString());c.Open();return c;}
 /// <summary>
 /// measured_at is round-trip UTC text, so List's string sort matches time order; saving an Id
 /// twice fails the primary key.
 /// </summary>
 public void Save(MeasurementRecord record){using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="INSERT INTO measurements(id,measured_at,sample_code,json) VALUES($id,$at,$code,$json)";cmd.Parameters.AddWithValue("$id",record.Id);cmd.Parameters.AddWithValue("$at",record.MeasuredAt.UtcDateTime.ToString("O"));cmd.Parameters.AddWithValue("$code",record.SampleCode);cmd.Parameters.AddWithValue("$json",JsonSerializer.Serialize(record,SettingsStore.Json));cmd.ExecuteNonQuery();}
 /// <summary>
 /// A null or blank search trims to '' and returns every row. Otherwise sample_code matches as a
 /// lowercased substring and id as a case-sensitive one, so " ab " finds sample "XAB-1". Newest
 /// rows come first.
 /// </summary>
 public IReadOnlyList<MeasurementRecord> List(string? search=null){using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="SELECT json FROM measurements WHERE $q='' OR instr(lower(sample_code),lower($q))>0 OR instr(id,$q)>0 ORDER BY measured_at DESC";cmd.Parameters.AddWithValue("$q",search?.Trim()??"");var list=new List<MeasurementRecord>();using var r=cmd.ExecuteReader();while(r.Read())list.Add(JsonSerializer.Deserialize<MeasurementRecord>(r.GetString(0),SettingsStore.Json)??throw new InvalidDataException("Invalid measurement"));return list;}
 public void Delete(string id){using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="DELETE FROM measurements WHERE id=$id";cmd.Parameters.AddWithValue("$id",id);cmd.ExecuteNonQuery();}
 /// <summary>
 /// Values go in by column position, so they must follow the table order id, record_id,
 /// attempted_at, json.
 /// </summary>
 public void LogPrint(PrintAttempt attempt){using var c=Open();using var cmd=c.CreateCommand();cmd.CommandText="INSERT INTO print_attempts VALUES($id,$record,$at,$json)";cmd.Parameters.AddWithValue("$id",attempt.Id);cmd.Parameters.AddWithValue("$record",attempt.RecordId);cmd.Parameters.AddWithValue("$at",attempt.AttemptedAt.ToString("O"));cmd.Parameters.AddWithValue("$json",JsonSerializer.Serialize(attempt,SettingsStore.Json));cmd.ExecuteNonQuery();}
 /// <summary>
 /// Paths are compared case-insensitively after resolving to full paths; SQLite's online backup
 /// then replaces the destination's contents.
 /// </summary>
 public void Backup(string destination){if(Path.GetFullPath(destination).Equals(Path.GetFullPath(DatabasePath),StringComparison.OrdinalIgnoreCase))throw new IOException("Choose a different backup path.");using var source=Open();using var target=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=destination,Pooling=false}.ToString());target.Open();source.BackupDatabase(target);}
 /// <summary>
 /// The source is opened read-only and must pass integrity_check, have user_version 1 and have
 /// every measurement JSON deserialize before anything changes. Only then is the live database
 /// copied to a timestamped ".before-restore-" sibling and overwritten.
 /// </summary>
 public void Restore(string source){if(Path.GetFullPath(source).Equals(Path.GetFullPath(DatabasePath),StringComparison.OrdinalIgnoreCase))throw new IOException("Cannot restore from the active database.");using var from=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=source,Mode=SqliteOpenMode.ReadOnly,Pooling=false}.ToString());from.Open();using(var validate=from.CreateCommand()){validate.CommandText="PRAGMA integrity_check";if((string?)validate.ExecuteScalar()!="ok")throw new InvalidDataException("Invalid backup");validate.CommandText="PRAGMA user_version";if(Convert.ToInt32(validate.ExecuteScalar())!=1)throw new InvalidDataException("Unsupported backup version");validate.CommandText="SELECT json FROM measurements";using var rows=validate.ExecuteReader();while(rows.Read())if(JsonSerializer.Deserialize<MeasurementRecord>(rows.GetString(0),SettingsStore.Json)==null)throw new InvalidDataException("Invalid backup records");}Backup(DatabasePath+".before-restore-"+DateTime.Now.ToString("yyyyMMddHHmmssfff"));using var to=Open();from.BackupDatabase(to);}}
public static class CsvExportService
{
    /// <summary>
    /// Text whose first non-blank character is =, +, - or @ gets a leading apostrophe so
    /// spreadsheets show it as text. Every value is then quoted with inner quotes doubled, so =A1
    /// becomes "'=A1".
    /// </summary>
    public static string Escape(string text){if(text.TrimStart().StartsWith('=')||text.TrimStart().StartsWith('+')||text.TrimStart().StartsWith('-')||text.TrimStart().StartsWith('@'))text="'"+text;return "\""+text.Replace("\"","\"\"")+"\"";}
    /// <summary>
    /// Overwrites the file as UTF-8 with a byte-order mark. Numbers use invariant culture and nulls
    /// become empty, so GoldFraction 0.75 prints 75.00. ConversionEnabled is true only when both
    /// flags are set, and each field passes through Escape.
    /// </summary>
    public static void Export(string path,IEnumerable<MeasurementRecord> records){string N(decimal? value)=>value?.ToString(System.Globalization.CultureInfo.InvariantCulture)??"";using var w=new StreamWriter(path,false,new System.Text.UTF8Encoding(true));w.WriteLine("Receipt,Sample,WeighedAt,A,B,C,Unit,Difference,RelativeDensity,Density_g_cm3,AuPercentEstimated,EquivalentWeightEstimated,Company,Address,Formula,Notes,ConversionPercent,ConversionEnabled");foreach(var r in records)w.WriteLine(string.Join(',',new[]{r.ReceiptNumber,r.SampleCode,r.MeasuredAt.ToString("O"),N(r.Input.DryWeight),N(r.Input.SuspendedWeight),N(r.Input.LoadedWeight),r.Input.Unit,N(r.Result.Difference),N(r.Result.RelativeDensity),N(r.Result.Density),N(r.Result.GoldFraction*100),N(r.Result.EquivalentWeight),r.Company.Name,r.Company.Address,r.CalculationVersion,r.Notes,N(r.Input.ConversionPercent),r.Input.EstimateAuAg&&r.Input.ConvertWeight?"true":"false"}.Select(Escape)));}
}
