/*
 * Builds a printable FlowDocument receipt for one measurement, in English when language is exactly
 * "en" and in Vietnamese otherwise. Sizes shrink on small paper: the layout is compact when the
 * shorter side is under 500 device-independent units, and short when the height is under 500. The
 * local helpers Paragraph and Row append to the captured doc and table group, so blocks appear in
 * call order: draft banner, logo, company lines, title, receipt details, result table, water note,
 * disclaimers and footer.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Linq;
using RalsaTec.Core;

namespace RalsaTec.App;

public static class ReceiptComposer
{
    public static FlowDocument Build(MeasurementRecord m, string language, Size paper, Thickness padding, DateTimeOffset printedAt)
    {
        // Any language value other than exactly "en", including null, makes Text pick the
        // Vietnamese string.
        var english = language == "en";
        // Invariant culture fixes date and number formats, so decimals print with a dot whatever
        // the machine's locale is.
        var culture = CultureInfo.InvariantCulture;
        // For example, an A6 page of about 397 by 559 units is compact but not short, and an A5
        // page of about 559 by 794 is neither.
        var compact = Math.Min(paper.Width, paper.Height) < 500;
        var shortPage = paper.Height < 500;
        // A column width of at least the page width keeps the content in a single column instead
        // of letting FlowDocument split it into several.
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 14,
            Foreground = Brushes.Black,
            Background = Brushes.White,
            PageWidth = paper.Width,
            PageHeight = paper.Height,
            PagePadding = padding,
            ColumnWidth = Math.Max(100, paper.Width),
            IsHyphenationEnabled = false
        };

        // An incomplete company profile still prints, but with a draft banner as the first block.
        if (!m.Company.IsComplete)
        {
            Paragraph(Text("BẢN NHÁP — THIẾU THÔNG TIN CÔNG TY", "DRAFT — COMPANY INFORMATION MISSING"), 12, true, after: 6);
        }
        if (!string.IsNullOrWhiteSpace(m.Company.LogoBase64))
        {
            try
            {
                using var stream = new MemoryStream(Convert.FromBase64String(m.Company.LogoBase64));
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the stream can be disposed when
                // the try block ends. Freeze then makes the bitmap immutable.
                image.CacheOption = BitmapCacheOption.OnLoad;
                // Decoding at 400 pixels wide limits the size of the decoded bitmap, and the Image
                // then scales it to fit within 160 by 65.
                image.DecodePixelWidth = 400;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                doc.Blocks.Add(new BlockUIContainer(new Image
                {
                    Source = image,
                    MaxHeight = 65,
                    MaxWidth = 160,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Stretch = Stretch.Uniform
                })
                { Margin = new Thickness(0, 0, 0, 10) });
            }
            catch (Exception ex) when (ex is FormatException or NotSupportedException or IOException)
            {
                // Only bad Base64, unsupported image data and I/O errors are replaced by this
                // placeholder; other exceptions reach the caller.
                Paragraph(Text("[Logo không đọc được]", "[Logo unavailable]"), 11, after: 6);
            }
        }

        Paragraph(string.IsNullOrWhiteSpace(m.Company.Name) ? Text("[Chưa nhập tên công ty]", "[Company name not set]") : m.Company.Name,
            compact ? 18 : 22, true, after: 4);
        if (!string.IsNullOrWhiteSpace(m.Company.Address)) Paragraph(m.Company.Address, 12, after: 4);
        // Phone and tax ID are joined with a dot separator after blank parts are dropped. One
        // present value prints alone, and when both are blank no paragraph is added.
        var contact = string.Join("  ·  ", new[] { m.Company.Phone, string.IsNullOrWhiteSpace(m.Company.TaxId) ? "" : Text("MST: ", "Tax ID: ") + m.Company.TaxId }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (contact.Length > 0) Paragraph(contact, 11, after: 4);
        Paragraph(Text("PHIẾU KẾT QUẢ CÂN TỶ TRỌNG VÀNG", "GOLD DENSITY MEASUREMENT RECEIPT"), compact ? 15 : 18, true,
            before: shortPage ? 6 : compact ? 12 : 18, after: compact ? 8 : 10);
        Paragraph(Text("Mã phiếu: ", "Receipt: ") + m.ReceiptNumber, 11, after: 4);
        Paragraph(Text("Ngày giờ cân: ", "Weighed at: ") + m.MeasuredAt.ToString("dd/MM/yyyy HH:mm:ss", culture), 12, after: 0);

        // The spacing above the table, the font size and the cell padding all step down on compact
        // pages and again on short ones.
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, shortPage ? 8 : compact ? 16 : 22, 0, 0), FontSize = compact ? 13 : 14.5 };
        // Star widths of 2.4 to 1 give labels about 71% of the table width and values about 29%.
        table.Columns.Add(new TableColumn { Width = new GridLength(2.4, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var group = new TableRowGroup();
        table.RowGroups.Add(group);
        var unit = " " + m.Input.Unit;
        Row(Text("Khối lượng vàng cân khô", "Dry gold weight"), S(m.Input.DryWeight, 3) + unit);
        Row(Text("Khối lượng nền (Cốc nước và lưới)", "Baseline weight (water and mesh)"), S(m.Input.SuspendedWeight, 3) + unit);
        Row(Text("Khối lượng vàng cân ướt", "Wet gold weighing reading"), S(m.Input.LoadedWeight, 3) + unit);
        // GoldFraction is a ratio, so 0.75 prints as 75.0000%. A null result prints a
        // not-calculated text instead.
        Row(Text("Hàm lượng Au (ước tính, Au–Ag)", "Au content (estimate, Au–Ag)"), m.Result.GoldFraction is null ? Text("Chưa tính", "Not calculated") : S(m.Result.GoldFraction * 100, 4) + "%", true);
        // The format drops trailing zeros, so 99.90 prints as 99.9% and 100 prints as 100%.
        var conversion = m.Input.ConversionPercent.ToString("0.############################", culture) + "%";
        // The equivalent weight is shown only when both the Au–Ag estimate and weight conversion
        // are enabled; otherwise the row says there is no conversion.
        if (m.Input.EstimateAuAg && m.Input.ConvertWeight)
        {
            Row(Text("Khối lượng vàng quy đổi " + conversion + ":", "Equivalent gold weight at " + conversion + ":"),
                m.Result.EquivalentWeight is null ? Text("Chưa tính", "Not calculated") : S(m.Result.EquivalentWeight, 3) + unit, true);
        }
        else
        {
            Row(Text("Khối lượng vàng quy đổi:", "Equivalent gold weight:"), Text("Không quy đổi", "No conversion"), true);
        }
        doc.Blocks.Add(table);
        // Without a water temperature, the line marks the density as approximate. A
        // weather-default source adds a further note.
        Paragraph(Text("Mật độ nước: ", "Water density: ") + S(m.Input.WaterDensity, 4) + " g/cm³" +
            (m.Input.WaterTemperatureC is { } t ? " · " + S(m.Input.WaterTemperatureC, 1) + " °C" : Text(" · gần đúng", " · approximate")) +
            (m.Input.WaterTemperatureSource == "weather-default" ? Text(" · gợi ý thời tiết", " · weather default") : ""), 10, before: 8, after: 4);
        Paragraph(Text("Hàm lượng và khối lượng quy đổi là ước tính theo mô hình Au–Ag; có Cu/Zn có thể sai lệch đáng kể. Không phát hiện lõi vonfram.", "Gold content and equivalent weight are Au–Ag estimates; Cu/Zn can cause substantial error. Tungsten cores cannot be detected."), compact ? 9 : 10, after: 4);
        Paragraph(Text("Kết quả tính theo phương pháp tỷ trọng thủy tĩnh mẫu đặc đồng nhất; không áp dụng cho mẫu có bọng rỗng hoặc pha kim loại nặng khác.", "Results use hydrostatic density for solid, homogeneous samples; not applicable to hollow samples or samples containing other heavy metals."), compact ? 9 : 10, after: 0);
        Paragraph("RalsaTec", 10, before: shortPage ? 8 : 20, after: 0);
        return doc;

        string Text(string vi, string en) => english ? en : vi;
        // Formats with a fixed number of decimals, so 19.3 with 3 digits gives 19.300; null gives
        // an em dash.
        string S(decimal? value, int digits = 3) => value?.ToString("0." + new string('0', digits), culture) ?? "—";

        // Each call appends one centred paragraph, and before and after become its top and bottom
        // margins.
        void Paragraph(string text, double size = 14, bool bold = false, double before = 0, double after = 6)
        {
            doc.Blocks.Add(new Paragraph(new Run(text))
            {
                FontSize = size,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, before, 0, after)
            });
        }
        void Row(string label, string value, bool emphasis = false)
        {
            var row = new TableRow();
            // Emphasised rows get a light grey background here and bold text in both cells.
            if (emphasis) row.Background = new SolidColorBrush(Color.FromRgb(245, 245, 245));
            row.Cells.Add(Cell(label, false));
            row.Cells.Add(Cell(value, true));
            group.Rows.Add(row);

            TableCell Cell(string text, bool right)
            {
                var paragraph = new Paragraph(new Run(text)) { Margin = new Thickness(0), TextAlignment = right ? TextAlignment.Right : TextAlignment.Left };
                // The row count is read before the row is added, so both cells of the first row
                // get a top border. Every row gets a bottom border, which draws the lines between
                // rows.
                return new TableCell(paragraph)
                {
                    Padding = shortPage ? new Thickness(10, 6, 10, 6) : compact ? new Thickness(10) : new Thickness(12, 15, 12, 15),
                    BorderBrush = Brushes.LightGray,
                    BorderThickness = new Thickness(0, group.Rows.Count == 0 ? 1 : 0, 0, 1),
                    FontWeight = emphasis ? FontWeights.Bold : FontWeights.Normal
                };
            }
        }
    }
}
