/*
 * Storage contract for measurement records: save, search-filtered listing, deletion by id, and
 * print-attempt logging.
 */
namespace RalsaTec.Core;

public interface IMeasurementRepository
{
    void Save(MeasurementRecord record);
    IReadOnlyList<MeasurementRecord> List(string? search = null);
    void Delete(string id);
    void LogPrint(PrintAttempt attempt);
}
