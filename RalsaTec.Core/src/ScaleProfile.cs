/*
 * Holds one scale's serial-port settings and frame-parsing rules. Validate checks numeric ranges,
 * the decoded terminator length and the separator, then compiles the pattern and requires a named
 * "value" group. ScaleProtocol calls Validate in its constructor, so an invalid profile never
 * reaches parsing.
 */
using System.Text.RegularExpressions;

namespace RalsaTec.Core;

public sealed record ScaleProfile
{
    public string Name { get; set; } = "Generic ASCII";
    public string PortName { get; set; } = "COM1";
    public int BaudRate { get; set; } = 9600;
    public int DataBits { get; set; } = 8;
    public string Parity { get; set; } = "None";
    public string StopBits { get; set; } = "One";
    public string Handshake { get; set; } = "None";
    public bool DtrEnable { get; set; }
    public bool RtsEnable { get; set; }
    /// <summary>
    /// Stored with escape sequences as text; FrameTerminator turns them into control characters.
    /// </summary>
    public string Terminator { get; set; } = "\\r\\n";
    public string DecimalSeparator { get; set; } = ".";
    public string DefaultUnit { get; set; } = "";
    /// <summary>
    /// For "ST,GS, 12.50 g" this captures status ST, value 12.50 and unit g; a bare "12.50" also
    /// matches.
    /// </summary>
    public string Pattern { get; set; } = @"^\s*(?:(?<status>ST|US)\s*,\s*(?:GS|NT)\s*,\s*)?(?<value>[+-]?\d+(?:[.,]\d+)?)\s*(?<unit>[^\s,]+)?\s*$";
    public string StableToken { get; set; } = "ST";
    public string UnstableToken { get; set; } = "US";
    public int StaleAfterMs { get; set; } = 3000;

    /// <summary>
    /// The default "\\r\\n" becomes CR LF, length 2, within the 1–8 range Validate allows.
    /// </summary>
    public string FrameTerminator => Terminator.Replace("\\r", "\r").Replace("\\n", "\n").Replace("\\t", "\t");

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Name) || BaudRate is < 50 or > 4_000_000 || DataBits is < 5 or > 8
            || FrameTerminator.Length is < 1 or > 8 || StaleAfterMs is < 250 or > 600_000
            || DecimalSeparator is not ("." or ",") || Pattern.Length > 2000)
        {
            throw new MeasurementException("InvalidProfile");
        }

        try
        {
            var regex = new Regex(Pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
            // A pattern that does not compile also raises ArgumentException, so both cases end as
            // InvalidProfile.
            if (!regex.GetGroupNames().Contains("value")) throw new ArgumentException();
        }
        catch (ArgumentException)
        {
            throw new MeasurementException("InvalidProfile");
        }
    }
}
