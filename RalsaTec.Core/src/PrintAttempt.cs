/*
 * One print try of a record: settings used, status and optional error.
 */
namespace RalsaTec.Core;

public sealed record PrintAttempt(
    string Id,
    string RecordId,
    DateTimeOffset AttemptedAt,
    string Printer,
    string Paper,
    int Copies,
    string Language,
    string Status,
    string? Error = null);
