/*
 * Turns raw serial text into weight readings. LineFrameDecoder keeps a partial frame between Feed
 * calls and cuts the stream at the profile's terminator. ScaleProtocol matches each frame against
 * the profile's regex and returns a ScaleReading, reporting failures through an error code rather
 * than an exception. CanCapture then decides whether a reading is fit to record. An overlong frame
 * becomes the "!FRAME_TOO_LONG" marker, which Parse maps to ScaleError.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace RalsaTec.Core;

public sealed record ScaleReading(decimal? Value, string Unit, bool? Stable, string Raw, DateTimeOffset ReceivedAt, string ConnectionId, string? Error = null)
{
    /// <summary>
    /// A missing status (Stable null) is accepted and only an explicit unstable flag blocks
    /// capture; a reading stamped in the future fails the age test, and with staleMs 3000 one
    /// received 3001 ms ago is rejected.
    /// </summary>
    public bool CanCapture(string commonUnit, int staleMs, DateTimeOffset now) =>
        Value is not null && Error is null && Stable != false && UnitsMatch(Unit, commonUnit)
        && (now - ReceivedAt).TotalMilliseconds >= 0 && (now - ReceivedAt).TotalMilliseconds <= staleMs;

    /// <summary>
    /// Comparison is ordinal after trimming, so "g" and "G" do not match, and a blank unit never
    /// matches.
    /// </summary>
    public static bool UnitsMatch(string? a, string? b) => !string.IsNullOrWhiteSpace(a) && string.Equals(a.Trim(), b!.Trim(), StringComparison.Ordinal);
}

public sealed class LineFrameDecoder(string terminator, int maximumFrame = 4096)
{
    private readonly StringBuilder _buffer = new();
    private bool _discarding;

    public IReadOnlyList<string> Feed(string chunk)
    {
        if (string.IsNullOrEmpty(terminator)) throw new ArgumentException("terminator");
        var frames = new List<string>();
        foreach (var candidate in chunk)
        {
            _buffer.Append(candidate);
            // The buffer tail is checked after every character, so multi-character terminators
            // such as CR LF are found even when split across chunks.
            if (_buffer.Length >= terminator.Length && _buffer.ToString(_buffer.Length - terminator.Length, terminator.Length) == terminator)
            {
                // A terminator with nothing before it yields no frame, and the remainder of an
                // overflowed frame is dropped here.
                if (!_discarding && _buffer.Length > terminator.Length) frames.Add(_buffer.ToString(0, _buffer.Length - terminator.Length));
                _buffer.Clear();
                _discarding = false;
            }
            else if (_buffer.Length > maximumFrame + terminator.Length)
            {
                _discarding = true;
                _buffer.Remove(0, _buffer.Length - terminator.Length);
                frames.Add("!FRAME_TOO_LONG");
            }
        }
        return frames;
    }
}

public sealed class ScaleProtocol
{
    private readonly ScaleProfile _profile;
    private readonly Regex _pattern;

    public ScaleProtocol(ScaleProfile profile)
    {
        profile.Validate();
        _profile = profile;
        // The 100 ms timeout bounds profile-supplied patterns; a timeout is caught below and
        // reported as ParseError.
        _pattern = new Regex(profile.Pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    }

    public ScaleReading Parse(string raw, string connectionId, DateTimeOffset? at = null)
    {
        ScaleReading Error(string code) => new(null, "", null, raw, at ?? DateTimeOffset.Now, connectionId, code);
        if (raw.Length > 4096) return Error("FrameTooLong");
        var compact = raw.Trim();
        // Overload and error tokens are compared case-sensitively after trimming.
        if (compact is "OL" or "OVER" or "UNDER" or "ERR" or "!FRAME_TOO_LONG") return Error("ScaleError");
        try
        {
            var match = _pattern.Match(raw);
            if (!match.Success) return Error("ParseError");
            var number = match.Groups["value"].Value;
            // Rejects the separator the profile does not use: with ".", the number "12,5" fails,
            // and with ",", "12.5" fails.
            if (number.Contains(_profile.DecimalSeparator == "." ? ',' : '.')) return Error("ParseError");
            if (!NumberInput.TryParse(number, out var value)) return Error("ParseError");
            var unit = match.Groups["unit"].Value.Trim();
            // Frames without a unit group fall back to the profile's default unit.
            if (unit.Length == 0) unit = _profile.DefaultUnit.Trim();
            if (unit.Length == 0) return Error("UnitRequired");
            var status = match.Groups["status"].Value;
            bool? stable = status.Length == 0 ? null : status.Equals(_profile.StableToken, StringComparison.OrdinalIgnoreCase) ? true : status.Equals(_profile.UnstableToken, StringComparison.OrdinalIgnoreCase) ? false : null;
            // A status that matches neither token is an error, not an unknown-stability reading.
            if (status.Length > 0 && stable is null) return Error("UnknownStatus");
            return new ScaleReading(value, unit, stable, raw, at ?? DateTimeOffset.Now, connectionId);
        }
        catch (RegexMatchTimeoutException)
        {
            return Error("ParseError");
        }
    }
}
