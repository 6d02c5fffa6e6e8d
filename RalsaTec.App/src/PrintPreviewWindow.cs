/*
 * Shows a measurement receipt as a paged FlowDocument preview and sends it to a printer through
 * WPF printing. The constructor builds a toolbar for paper, print language, custom size and
 * printing. When the record's company details are incomplete but the settings' company is
 * complete, it also adds a button that saves a reissued copy. Refresh rebuilds the preview
 * whenever a toolbar input changes and sets _paperValid, which, together with company
 * completeness, gates both the print button and the reader's Print command. Print runs the system
 * print dialog, recomposes the document at the size and margins the chosen printer reports, asks
 * for a final confirmation, and logs cancellation, submission or failure through the repository.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RalsaTec.Core;
using RalsaTec.Infrastructure;

namespace RalsaTec.App;

public sealed class PrintPreviewWindow : Window
{
    /// <summary>
    /// Not readonly because the reissue action replaces it; later Refresh, Print and Log calls all
    /// read the current value.
    /// </summary>
    private MeasurementRecord _record;
    private readonly AppSettings _settings;
    private readonly SqliteMeasurementRepository _repository;
    private readonly FlowDocumentReader _reader;
    private readonly ComboBox _paper;
    private readonly ComboBox _language;
    private readonly StackPanel _customSize;
    private readonly TextBox _customWidth;
    private readonly TextBox _customHeight;
    private readonly Button _print;
    private readonly TextBlock _message = new();
    /// <summary>
    /// False only while ReceiptPaper rejects the current size with MeasurementException; set on
    /// every Refresh.
    /// </summary>
    private bool _paperValid;
    /// <summary>
    /// Passed to every ReceiptComposer.Build call; reset in Print just before composing, so later
    /// previews show the time of the last attempt that got past the print dialog.
    /// </summary>
    private DateTimeOffset _printTime = DateTimeOffset.Now;
    /// <summary>
    /// Picks English only when the UI Language setting is exactly "en"; any other value yields
    /// Vietnamese. This is separate from _language, which selects the receipt's print language.
    /// </summary>
    private string T(string vi, string en) => _settings.Language == "en" ? en : vi;

    public PrintPreviewWindow(MeasurementRecord record, AppSettings settings, SqliteMeasurementRepository repository)
    {
        _record = record; _settings = settings; _repository = repository;
        SetResourceReference(StyleProperty, typeof(Window)); Title = T("Xem trước phiếu — ", "Receipt preview — ") + record.ReceiptNumber; Width = 960; Height = 850; MinWidth = 700; MinHeight = 550;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DockPanel root = new() { Margin = new Thickness(12) };
        WrapPanel actions = new() { Margin = new Thickness(0, 0, 0, 8) };
        // Falls back to "A4" when the stored paper is not one of ReceiptPaper.Options.
        _paper = new ComboBox { ItemsSource = ReceiptPaper.Options, SelectedItem = ReceiptPaper.Options.Contains(settings.Paper) ? settings.Paper : "A4", Width = 100, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(_paper, "PreviewPaper");
        // If PrintLanguage is neither "vi" nor "en", nothing is selected, and Refresh and Log then
        // fall back to "vi".
        _language = new ComboBox { ItemsSource = new[] { "vi", "en" }, SelectedItem = settings.PrintLanguage, Width = 80, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        _customSize = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _customWidth = Size(T("Rộng (mm)", "Width (mm)"), settings.CustomPaperWidthMm, "PreviewCustomWidth");
        _customHeight = Size(T("Cao (mm)", "Height (mm)"), settings.CustomPaperHeightMm, "PreviewCustomHeight");
        // Only the initial state; Refresh re-evaluates it against _paperValid as well.
        _print = new Button { Content = T("Chọn máy in và in…", "Choose printer & print…"), Padding = new Thickness(18, 9, 18, 9), IsEnabled = record.Company.IsComplete, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(_print, "PrintReceipt"); _print.Click += (_, _) => Print();
        actions.Children.Add(_paper); actions.Children.Add(_language); actions.Children.Add(_customSize); actions.Children.Add(_print);
        // Reissue is offered only for a draft when Settings now holds complete company details to
        // copy in.
        if (!record.Company.IsComplete && settings.Company.IsComplete)
        {
            Button issue = new() { Content = T("Tạo phiếu với công ty hiện tại", "Create receipt with current company") };
            issue.Click += (_, _) =>
            {
                try
                {
                    // The copy gets a new Id and a receipt number of "AQ-", a local timestamp and
                    // four uppercase hex characters from a fresh GUID. Its company is a snapshot
                    // of the current settings, and the original record is left as it was.
                    MeasurementRecord reissued = _record with { Id = Guid.NewGuid().ToString("N"), ReceiptNumber = "AQ-" + DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..4].ToUpperInvariant(), Company = settings.Company.Snapshot() };
                    // The record is replaced, printing enabled and reissue disabled only after Save
                    // returns, so a failed save leaves the draft unprintable.
                    _repository.Save(reissued); _record = reissued; _print.IsEnabled = true; issue.IsEnabled = false; Refresh(); Title = T("Xem trước phiếu — ", "Receipt preview — ") + _record.ReceiptNumber;
                }
                catch (Exception ex) { _message.Text = ex.Message; }
            };
            actions.Children.Add(issue);
        }
        DockPanel.SetDock(actions, Dock.Top); root.Children.Add(actions);
        _message.Text = record.Company.IsComplete ? T("Kiểm tra nội dung trước khi in. Giờ cân được giữ nguyên khi in lại.", "Review before printing. Reprints preserve the original weighing time.") : T("Bản nháp: nhập tên công ty và địa chỉ trong Cài đặt để phát hành phiếu.", "Draft: enter company name and address in Settings to issue a receipt.");
        _message.Margin = new Thickness(0, 0, 0, 8); DockPanel.SetDock(_message, Dock.Top); root.Children.Add(_message);
        _reader = new FlowDocumentReader { ViewingMode = FlowDocumentReaderViewingMode.Page, IsFindEnabled = false, IsScrollViewEnabled = false, IsTwoPageViewEnabled = false, Background = Brushes.White, Foreground = Brushes.Black };
        // Routes the reader's own Print command to the same Print method, enabled under the same
        // conditions as the button.
        _reader.CommandBindings.Add(new CommandBinding(ApplicationCommands.Print, (_, _) => Print(), (_, e) => e.CanExecute = _record.Company.IsComplete && _paperValid));
        root.Children.Add(_reader); Content = root;
        // Handlers are attached only after _reader exists and initial values are set, so no
        // Refresh runs against a null reader; the final Refresh builds the first preview.
        _paper.SelectionChanged += (_, _) => Refresh(); _language.SelectionChanged += (_, _) => Refresh();
        _customWidth.TextChanged += (_, _) => Refresh(); _customHeight.TextChanged += (_, _) => Refresh(); Refresh();
    }
    /// <summary>
    /// Adds a labelled box to _customSize, so it must run after that panel is created. Rewriting
    /// the text on lost focus fires TextChanged, which triggers another Refresh.
    /// </summary>
    private TextBox Size(string label, string value, string id)
    {
        TextBox box = new() { Text = value, Width = 90, Height = 36, Padding = new Thickness(8, 7, 8, 7) };
        AutomationProperties.SetAutomationId(box, id); StackPanel panel = new() { Margin = new Thickness(0, 0, 8, 0) }; panel.Children.Add(new TextBlock { Text = label, FontSize = 11, Margin = new Thickness(0, 0, 0, 3) });
        panel.Children.Add(box); _customSize.Children.Add(panel);
        box.LostFocus += (_, _) => box.Text = ReceiptPaper.LocalizeDimension(box.Text, CultureInfo.InvariantCulture);
        return box;
    }
    /// <summary>
    /// A missing selection counts as "A4"; invalid custom text makes GetSize throw, which Refresh
    /// catches.
    /// </summary>
    private Size PaperSize() => ReceiptPaper.GetSize(_paper.SelectedItem as string ?? "A4", _customWidth.Text, _customHeight.Text);
    private void Refresh()
    {
        // The width and height inputs appear only for the "CUSTOM" paper choice.
        _customSize.Visibility = _paper.SelectedItem as string == "CUSTOM" ? Visibility.Visible : Visibility.Collapsed;
        try
        {
            Size size = PaperSize();
            // The preview uses ReceiptPaper's padding for the size, whereas Print uses margins
            // derived from the printer's imageable area.
            _reader.Document = ReceiptComposer.Build(_record, _language.SelectedItem as string ?? "vi", size, ReceiptPaper.GetPadding(size), _printTime);
            _paperValid = true; _message.Text = _record.Company.IsComplete ? T("Kiểm tra nội dung trước khi in. Giờ cân được giữ nguyên khi in lại.", "Review before printing. Reprints preserve the original weighing time.") : T("Bản nháp: nhập tên công ty và địa chỉ trong Cài đặt để phát hành phiếu.", "Draft: enter company name and address in Settings to issue a receipt.");
        }
        catch (MeasurementException) { _paperValid = false; _message.Text = T("Nhập chiều rộng và chiều cao CUSTOM từ 50 đến 1000 mm.", "Enter CUSTOM width and height between 50 and 1000 mm."); }
        // InvalidateRequerySuggested makes WPF re-ask the reader's Print CanExecute, so the
        // command follows _paperValid too.
        _print.IsEnabled = _record.Company.IsComplete && _paperValid; CommandManager.InvalidateRequerySuggested();
    }
    /// <summary>
    /// Each attempt gets its own id, is linked to the current record's Id, and stores the selected
    /// print language.
    /// </summary>
    private void Log(string status, string printer, string paper, int copies, string? error = null)
        => _repository.LogPrint(new PrintAttempt(Guid.NewGuid().ToString("N"), _record.Id, DateTimeOffset.Now, printer, paper, copies, _language.SelectedItem as string ?? "vi", status, error));
    private void Print()
    {
        // Repeats the enable conditions because the command binding can also reach this method.
        if (!_record.Company.IsComplete || !_paperValid) return;
        // These defaults are what gets logged if cancellation or failure happens before the dialog
        // fills them in.
        string printerName = string.Empty, paper = _paper.SelectedItem as string ?? "A4"; int copies = 1;
        // Any exception in here, including a missing preferred printer, is logged as
        // FailedOrUnknown. A failure while logging is swallowed so the error message still
        // appears.
        try
        {
            PrintDialog dialog = new();
            // A preferred printer that matches no local or connected queue throws, so the dialog
            // is never shown.
            if (!string.IsNullOrWhiteSpace(_settings.PreferredPrinter))
            {
                using LocalPrintServer server = new();
                dialog.PrintQueue = server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                    .FirstOrDefault(MatchesPreferredPrinter)
                    ?? throw new InvalidOperationException(T("Không tìm thấy máy in ưu tiên. Sửa tên trong Cài đặt.", "Preferred printer was not found. Update its name in Settings."));
            }
            // The ticket is seeded with the selected size and an orientation inferred from it, so
            // the dialog opens on them. CopyCount is reset to 1 before the user chooses.
            dialog.PrintTicket ??= new PrintTicket();
            Size selectedSize = PaperSize();
            dialog.PrintTicket.PageMediaSize = ReceiptPaper.GetMediaSize(paper, selectedSize);
            dialog.PrintTicket.PageOrientation = selectedSize.Width > selectedSize.Height ? PageOrientation.Landscape : PageOrientation.Portrait;
            dialog.PrintTicket.CopyCount = 1;
            if (dialog.ShowDialog() != true) { Log("Cancelled", printerName, paper, copies); return; }

            // The user may have changed printer, copies, media or orientation, so these are read
            // back from the ticket.
            printerName = dialog.PrintQueue.FullName; copies = dialog.PrintTicket.CopyCount ?? 1;
            Size size = new(dialog.PrintTicket.PageMediaSize?.Width ?? PaperSize().Width, dialog.PrintTicket.PageMediaSize?.Height ?? PaperSize().Height);
            // Forces the longer side to be the width for landscape, whichever way the media size
            // was reported.
            if (dialog.PrintTicket.PageOrientation is PageOrientation.Landscape or PageOrientation.ReverseLandscape)
                size = new Size(Math.Max(size.Width, size.Height), Math.Min(size.Width, size.Height));
            // Records the ticket's media name when it has one; otherwise the toolbar paper name is
            // kept.
            paper = dialog.PrintTicket.PageMediaSize?.PageMediaSizeName?.ToString() ?? paper;
            PrintCapabilities capabilities = dialog.PrintQueue.GetPrintCapabilities(dialog.PrintTicket);
            // The floor is the smaller of 32 and the left padding for this size, so tight preview
            // padding is not raised above itself.
            double minimum = Math.Min(32, ReceiptPaper.GetPadding(size).Left);
            // Each side is the printer's unprintable border, taken from the imageable origin for
            // left and top and from what remains after the extent for right and bottom, but never
            // below minimum. For example, with left padding 48, minimum is 32, so a left origin of
            // 12 becomes a 32 margin.
            Thickness margins = capabilities.PageImageableArea is null ? ReceiptPaper.GetPadding(size) : new Thickness(Math.Max(minimum, capabilities.PageImageableArea.OriginWidth), Math.Max(minimum, capabilities.PageImageableArea.OriginHeight), Math.Max(minimum, size.Width - capabilities.PageImageableArea.OriginWidth - capabilities.PageImageableArea.ExtentWidth), Math.Max(minimum, size.Height - capabilities.PageImageableArea.OriginHeight - capabilities.PageImageableArea.ExtentHeight));
            _printTime = DateTimeOffset.Now;
            FlowDocument document = ReceiptComposer.Build(_record, _language.SelectedItem as string ?? "vi", size, margins, _printTime);
            // The confirmation shows exactly the document that will be sent. Closing it without
            // pressing send counts as a cancellation.
            Window confirmation = new() { Title = T("Kiểm tra trang in cuối", "Review final print layout"), Owner = this, Width = 860, Height = 800, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            DockPanel content = new();
            Button send = new() { Content = T("Gửi tới máy in đã chọn", "Send to selected printer"), Padding = new Thickness(12), Margin = new Thickness(10) };
            send.Click += (_, _) => { confirmation.DialogResult = true; };
            DockPanel.SetDock(send, Dock.Top); content.Children.Add(send);
            FlowDocumentReader reader = new() { Document = document, ViewingMode = FlowDocumentReaderViewingMode.Page, IsScrollViewEnabled = false, IsTwoPageViewEnabled = false, IsFindEnabled = false, Background = Brushes.White };
            // Disables the reader's own Print here, so printing goes only through the send button
            // and the chosen ticket.
            reader.CommandBindings.Add(new CommandBinding(ApplicationCommands.Print, static (_, _) => { }, static (_, e) => e.CanExecute = false));
            content.Children.Add(reader); confirmation.Content = content;
            if (confirmation.ShowDialog() != true) { Log("Cancelled", printerName, paper, copies); return; }
            // Prints with the dialog's queue and ticket, using the document's paginator and a job
            // name ending in the receipt number.
            dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, "SELRIREN AquaGold " + _record.ReceiptNumber);
            // "Submitted" means handed to the print queue, not confirmed as printed.
            Log("Submitted", printerName, paper, copies);
            _message.Text = T("Đã gửi tới hàng đợi máy in. Kiểm tra máy in trước khi gửi lại.", "Submitted to the print queue. Check the printer before submitting again.");
        }
        catch (Exception ex) { try { Log("FailedOrUnknown", printerName, paper, copies, ex.Message); } catch (Exception) { } _message.Text = T("Lỗi in hoặc trạng thái chưa rõ. Kiểm tra hàng đợi trước khi in lại. ", "Print failed or status is unknown. Check the queue before retrying. ") + ex.Message; }
    }
    /// <summary>
    /// A queue matches by either its full name or its short name, ignoring case.
    /// </summary>
    private bool MatchesPreferredPrinter(PrintQueue q) => string.Equals(q.FullName, _settings.PreferredPrinter, StringComparison.OrdinalIgnoreCase) || string.Equals(q.Name, _settings.PreferredPrinter, StringComparison.OrdinalIgnoreCase);
}
