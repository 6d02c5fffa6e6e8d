/*
 * Keeps AppSettings as indented JSON in settings.json under a folder the constructor creates. Load
 * falls back to defaults instead of failing, and Save replaces the file through a temporary
 * sibling. The shared Json options are also used by the measurement repository for its records.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace RalsaTec.Infrastructure;
/// <summary>
/// Deserialization starts from these initializers, so a property missing from an older file keeps
/// its default; custom paper sizes are millimetre strings, 210 by 297.
/// </summary>
public sealed record AppSettings { public int SchemaVersion{get;set;}=1; public string Language{get;set;}="vi"; public string Theme{get;set;}="System"; public string PrintLanguage{get;set;}="vi"; public string Paper{get;set;}="A4"; public string CustomPaperWidthMm{get;set;}="210"; public string CustomPaperHeightMm{get;set;}="297"; public string PreferredPrinter{get;set;}=""; public Core.CompanyProfile Company{get;set;}=new(); public Core.ScaleProfile Scale{get;set;}=new();}
public sealed class SettingsStore
{ public static readonly JsonSerializerOptions Json=new(){WriteIndented=true};
 public string DirectoryPath{get;} public string FilePath=>Path.Combine(DirectoryPath,"settings.json"); public string? LoadWarning{get;private set;}
 public SettingsStore(string directory){DirectoryPath=directory;Directory.CreateDirectory(directory);}
 /// <summary>
 /// No settings.json gives defaults. A file that does not read as settings is moved aside to a
 /// timestamped sibling named in LoadWarning, and defaults are returned.
 /// </summary>
 public AppSettings Load(){if(!File.Exists(FilePath))return new();try{return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath),Json)??throw new JsonException("Empty settings");}catch(JsonException){LoadWarning=FilePath+".invalid-"+DateTime.Now.ToString("yyyyMMddHHmmssfff");File.Move(FilePath,LoadWarning);return new();}}
 /// <summary>
 /// Writing settings.json.tmp first, as UTF-8 without a byte-order mark, then moving it over the
 /// target means a failed write leaves the previous file intact.
 /// </summary>
 public void Save(AppSettings settings){string tmp=FilePath+".tmp";File.WriteAllText(tmp,JsonSerializer.Serialize(settings,Json),new System.Text.UTF8Encoding(false));File.Move(tmp,FilePath,true);}
}
