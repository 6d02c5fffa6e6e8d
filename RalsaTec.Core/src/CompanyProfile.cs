/*
 * Mutable company details with a completeness check.
 */
namespace RalsaTec.Core;

public sealed record CompanyProfile
{
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public string Phone { get; set; } = "";
    public string TaxId { get; set; } = "";
    public string? LogoBase64 { get; set; }
    /// <summary>
    /// Only name and address count; phone, tax id and logo may stay blank.
    /// </summary>
    public bool IsComplete => !string.IsNullOrWhiteSpace(Name) && !string.IsNullOrWhiteSpace(Address);
    public CompanyProfile Snapshot() => this with { };
}
