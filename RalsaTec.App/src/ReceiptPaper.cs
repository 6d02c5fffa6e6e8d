/*
 * Turns a paper choice into a page size and padding in WPF device-independent units, maps it to a
 * print media size, and reformats typed dimensions for a culture. Unknown names and out-of-range
 * custom sizes throw MeasurementException with the PaperSizeInvalid key.
 */
using System.Globalization;
using System.Printing;
using System.Windows;
using RalsaTec.Core;

namespace RalsaTec.App;

public static class ReceiptPaper
{
    public static IReadOnlyList<string> Options { get; } = Array.AsReadOnly(new[] { "A4", "A5", "A6", "CUSTOM" });

    public static Size GetSize(string paper, string customWidthMm = "210", string customHeightMm = "297")
    {
        var (width, height) = paper switch
        {
            "A4" => (210m, 297m),
            "A5" => (148m, 210m),
            "A6" => (105m, 148m),
            "CUSTOM" => (NumberInput.Parse(customWidthMm, "PaperSizeInvalid"), NumberInput.Parse(customHeightMm, "PaperSizeInvalid")),
            _ => throw new MeasurementException("PaperSizeInvalid")
        };
        // The 50 to 1000 mm limit matters only for custom sizes, since the fixed sizes lie inside
        // it.
        if (width < 50m || width > 1000m || height < 50m || height > 1000m)
            throw new MeasurementException("PaperSizeInvalid");
        // Millimetres become units of 1/96 inch, so 210 mm gives 210 × 96 / 25.4 ≈ 793.7.
        return new Size((double)width * 96d / 25.4d, (double)height * 96d / 25.4d);
    }

    public static Thickness GetPadding(Size paper) =>
        new(Math.Min(paper.Width, paper.Height) < 500 ? 24 : 40);

    /// <summary>
    /// Custom sizes pass the shorter side as the width, so the media is portrait.
    /// </summary>
    public static PageMediaSize GetMediaSize(string paper, Size size) => paper switch
    {
        "A4" => new PageMediaSize(PageMediaSizeName.ISOA4),
        "A5" => new PageMediaSize(PageMediaSizeName.ISOA5),
        "A6" => new PageMediaSize(PageMediaSizeName.ISOA6),
        "CUSTOM" => new PageMediaSize(Math.Min(size.Width, size.Height), Math.Max(size.Width, size.Height)),
        _ => throw new MeasurementException("PaperSizeInvalid")
    };

    public static string LocalizeDimension(string text, CultureInfo culture)
    {
        // Unparseable text, or text ending in a separator, is returned unchanged so that a value
        // still being typed is left alone. Otherwise dots and commas become the culture's decimal
        // separator, so 12.5 becomes 12,5 in a comma culture.
        if (!NumberInput.TryParse(text, out _) || text.TrimEnd().EndsWith('.') || text.TrimEnd().EndsWith(','))
            return text;
        return text.Replace(".", culture.NumberFormat.NumberDecimalSeparator)
            .Replace(",", culture.NumberFormat.NumberDecimalSeparator);
    }
}
