/*
 * Holds the inputs for three scale readings a, b and c, plus the unit, water temperature and
 * conversion percent, and turns them into a MeasurementInput for DensityCalculator. It exposes the
 * formatted results, save state and hints to bindings through PropertyChanged. Editing any input
 * goes through Invalidate, which clears the result, the parsed input and the saved record, so an
 * outdated result is never saved. Live readings from ScaleConnection events are passed to the
 * dispatcher, filtered by connection id and kept in a raw log, and a 500 ms timer re-raises the
 * live and weather text so age-based states update. Regional weather fetched for the company
 * address can pre-fill the water temperature until the user picks one, and Calculate must run
 * before Save.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Threading;
using RalsaTec.Core;
using RalsaTec.Infrastructure;

namespace RalsaTec.App;

public sealed class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Created and started in the constructor and stopped in Dispose; each tick only re-raises
    /// notifications through RefreshLive.
    /// </summary>
    private readonly DispatcherTimer _timer;
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify([CallerMemberName] string property = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));

    public SettingsStore Store { get; }
    public AppSettings Settings { get; }
    public SqliteMeasurementRepository Repository { get; }
    private readonly IRegionalWeatherService _regionalWeather;
    /// <summary>
    /// Cancelled only in Dispose; every weather request is linked to it, so disposal aborts an
    /// in-flight fetch and the guard in RefreshRegionalWeatherAsync refuses new ones.
    /// </summary>
    private readonly CancellationTokenSource _weatherCancellation = new();
    /// <summary>
    /// Identifies the request whose outcome may still be applied; SaveSettings cancels and clears
    /// it when the address changes, so a late completion sees a mismatch and is dropped.
    /// </summary>
    private CancellationTokenSource? _weatherRequest;
    private string _companyWeatherAddress = "";
    private RegionalWeather? _weather;
    private bool _weatherLoading, _weatherFailed, _weatherLocationNotFound;
    /// <summary>
    /// Whole minutes since the epoch at the last weather text refresh, so the timer re-raises the
    /// weather text about once a minute instead of every tick.
    /// </summary>
    private long _weatherDisplayMinute;
    private bool _connecting;
    private string? _connectionError;
    private DateTimeOffset _calculatedAt;
    /// <summary>
    /// Set when the user chooses or types a temperature, or when Example or Reuse sets one; while
    /// it is true, ApplyWeatherTemperature leaves the temperature alone.
    /// </summary>
    private bool _temperatureEdited;
    public bool CanRefreshWeather => !_weatherLoading;
    public string RegionalTemperature
    {
        get
        {
            // The checks run in priority order: missing address, then loading, then unresolved
            // location, then no data (failed or not yet loaded). Only after these does the cached
            // reading show.
            if (string.IsNullOrWhiteSpace(_companyWeatherAddress)) return T("Nhập và lưu địa chỉ công ty trong Cài đặt để xem nhiệt độ khu vực.", "Enter and save the company address in Settings to see regional temperature.");
            if (_weatherLoading) return T("Đang lấy nhiệt độ theo địa chỉ công ty…", "Loading weather for the company address…");
            if (_weatherLocationNotFound) return T("Chưa xác định được khu vực từ địa chỉ công ty. Kiểm tra phường/xã, quận/huyện và tỉnh/thành trong Cài đặt.", "Company area could not be identified. Check the ward, district/city and province in Settings.");
            if (_weather is null) return _weatherFailed ? T("Không lấy được nhiệt độ khu vực. Kiểm tra Internet rồi thử lại.", "Regional temperature unavailable. Check Internet and retry.") : T("Chưa có nhiệt độ khu vực.", "Regional temperature not loaded.");
            // Uses the same 3-hour limit as ApplyWeatherTemperature, so a reading labelled as
            // older data is never used as the default temperature.
            var stale = DateTimeOffset.UtcNow - _weather.RetrievedAt >= TimeSpan.FromHours(3);
            return (stale ? T("Dữ liệu cũ · ", "Older data · ") : "") + Format(_weather.TemperatureC, 1) + " °C · " + _weather.Location;
        }
    }
    public string RegionalWeatherDetails => _weather is null ? "" : T("Dự báo cho: ", "Forecast for: ") + _weather.ForecastAt.ToLocalTime().ToString("dd/MM HH:mm zzz", Culture) + T(" · Lấy lúc: ", " · Retrieved: ") + _weather.RetrievedAt.ToLocalTime().ToString("dd/MM HH:mm zzz", Culture);
    private void RefreshWeatherText() { Notify(nameof(RegionalTemperature)); Notify(nameof(RegionalWeatherDetails)); Notify(nameof(CanRefreshWeather)); }
    public async Task RefreshRegionalWeatherAsync()
    {
        // Skips overlapping fetches, fetches after Dispose, and fetches with no saved address.
        if (_weatherLoading || _weatherCancellation.IsCancellationRequested || string.IsNullOrWhiteSpace(_companyWeatherAddress)) return;
        // The request is linked to the disposal source, so either Dispose or the Cancel in
        // SaveSettings stops it; the using disposes it when the method exits.
        using var request = CancellationTokenSource.CreateLinkedTokenSource(_weatherCancellation.Token);
        _weatherRequest = request;
        // The flags are cleared and the text raised before awaiting, so the UI shows the loading
        // message and disables refresh through CanRefreshWeather.
        _weatherLoading = true; _weatherFailed = false; _weatherLocationNotFound = false; RefreshWeatherText();
        // The finally block resets loading only while this request is still current, because
        // SaveSettings has already reset that state for a newer address.
        try
        {
            var weather = await _regionalWeather.GetAsync(_companyWeatherAddress, request.Token);
            // If the address changed during the await, this result belongs to the old address and
            // is discarded without touching state.
            if (!ReferenceEquals(_weatherRequest, request)) return;
            _weather = weather;
            ApplyWeatherTemperature();
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
        catch (MeasurementException exception) when (exception.Code == "CompanyLocationNotFound")
        {
            if (!ReferenceEquals(_weatherRequest, request)) return;
            _weather = null; _weatherLocationNotFound = true;
        }
        catch (Exception exception) when (exception is System.Net.Http.HttpRequestException or OperationCanceledException or JsonException or IOException or InvalidOperationException or KeyNotFoundException or FormatException or OverflowException)
        {
            if (!ReferenceEquals(_weatherRequest, request)) return;
            _weather = null; _weatherFailed = true;
        }
        finally { if (ReferenceEquals(_weatherRequest, request)) { _weatherRequest = null; _weatherLoading = false; RefreshWeatherText(); } }
    }
    public bool English => Settings.Language == "en";
    /// <summary>
    /// Always the invariant culture, so numbers format and parse with a '.' decimal point whatever
    /// the language setting.
    /// </summary>
    public System.Globalization.CultureInfo Culture => System.Globalization.CultureInfo.InvariantCulture;
    public string T(string vi, string en) => English ? en : vi;
    /// <summary>
    /// Pads to a fixed number of decimals, for example Format(19.3m) gives "19.300" and Format(1m,
    /// 4) gives "1.0000"; null gives "—".
    /// </summary>
    public string Format(decimal? value, int digits = 3) => value?.ToString("0." + new string('0', digits), Culture) ?? "—";
    /// <summary>
    /// Produces "MAU-" followed by the 32 uppercase hex digits of a new Guid.
    /// </summary>
    private static string CreateSampleCode() => "MAU-" + Guid.NewGuid().ToString("N").ToUpperInvariant();
    public ScaleConnection Scale { get; } = new();
    public MeasurementResult? Result { get; private set; }
    public MeasurementInput? Input { get; private set; }
    public MeasurementRecord? SavedRecord { get; private set; }
    public ScaleReading? Live { get; private set; }
    public string LiveSource { get; private set; } = "";
    private ScaleProfile _activeProfile = new();
    /// <summary>
    /// Trimmed to the newest 250 entries in the reading handler.
    /// </summary>
    public List<string> RawFrames { get; } = [];
    public string SimulatorValue { get; set; } = "100.000";
    public string SimulatorUnit { get; set; } = "g";
    public string TcpHost { get; set; } = "127.0.0.1";
    public string TcpPort { get; set; } = "4001";
    private string _a = "", _b = "", _c = "", _unit = "chỉ", _sample = CreateSampleCode(), _notes = "", _conversionPercent = "95";
    private bool _convertWeight = true;
    /// <summary>
    /// Baseline pair id, saved as BaselinePairId and replaced whenever b changes, so records
    /// measured against the same b share an id.
    /// </summary>
    private string _status = "", _pair = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Editing a reading discards its captured evidence, so the source label falls back to manual
    /// entry.
    /// </summary>
    public string A { get => _a; set { if (_a != value) { _a = value; _evidenceA = null; Invalidate(); Notify(); Notify(nameof(SourceA)); } } }
    /// <summary>
    /// A new baseline b clears c, because c is only meaningful against the b it was measured with,
    /// and it starts a new pair id.
    /// </summary>
    public string B { get => _b; set { if (_b != value) { _b = value; _evidenceB = null; _pair = Guid.NewGuid().ToString("N"); C = ""; Invalidate(); Notify(); Notify(nameof(SourceB)); } } }
    public string C { get => _c; set { if (_c != value) { _c = value; _evidenceC = null; Invalidate(); Notify(); Notify(nameof(SourceC)); } } }
    /// <summary>
    /// Changing the unit clears all three readings, since a, b and c must share one unit.
    /// </summary>
    public string Unit { get => _unit; set { if (_unit != value) { _unit = value; A = ""; B = ""; C = ""; Invalidate(); Notify(); } } }
    /// <summary>
    /// Does nothing once the user has chosen a temperature, or while a result exists, so a weather
    /// update cannot invalidate a calculated result.
    /// </summary>
    private void ApplyWeatherTemperature()
    {
        if (_temperatureEdited || Result is not null) return;
        // Example: 31.4 °C fetched one hour ago gives "31.4" with source weather-default, while 18
        // °C or a reading four hours old clears the value with source none.
        var useWeather = _weather is { TemperatureC: >= 20m and <= 40m } && DateTimeOffset.UtcNow - _weather.RetrievedAt < TimeSpan.FromHours(3);
        SetTemperature(useWeather ? _weather!.TemperatureC.ToString("0.############################", Culture) : "", useWeather ? "weather-default" : "none");
    }
    /// <summary>
    /// Range(20, 21) yields the 21 whole degrees from 20 to 40, after the "not entered" choice.
    /// </summary>
    public IReadOnlyList<string> WaterTemperatureOptions => [T("Không nhập", "Not entered"), .. Enumerable.Range(20, 21).Select(t => t.ToString(System.Globalization.CultureInfo.InvariantCulture))];
    public string TemperatureOption
    {
        get => string.IsNullOrWhiteSpace(WaterTemperature) ? T("Không nhập", "Not entered") : WaterTemperature;
        set
        {
            var option = value.Trim();
            // Both language spellings are accepted, so a choice made before a language switch is
            // still recognised.
            if (option.Equals("Không nhập", StringComparison.OrdinalIgnoreCase) || option.Equals("Not entered", StringComparison.OrdinalIgnoreCase)) { _temperatureEdited = true; SetTemperature("", "none"); }
            else WaterTemperature = value;
        }
    }
    private string _waterTemperature = "";
    private string _temperatureSource = "none";
    /// <summary>
    /// Any non-blank text is tagged "manual", even if it cannot be parsed; the hint, density
    /// display and Calculate report invalid values.
    /// </summary>
    public string WaterTemperature { get => _waterTemperature; set { if (_waterTemperature != value) { _temperatureEdited = true; SetTemperature(value, string.IsNullOrWhiteSpace(value) ? "none" : "manual"); } } }
    private void SetTemperature(string value, string source)
    {
        // Returning early on an unchanged value and source avoids an Invalidate that would throw
        // away the current result.
        if (_waterTemperature == value && _temperatureSource == source) return;
        _waterTemperature = value;
        _temperatureSource = source;
        Invalidate();
        Notify(nameof(WaterTemperature)); Notify(nameof(TemperatureOption)); Notify(nameof(WaterDensity)); Notify(nameof(TemperatureHint));
    }
    /// <summary>
    /// Blank means the 1 g/cm³ approximation; unparsable text or a value outside 20–40 °C shows
    /// "—".
    /// </summary>
    public string WaterDensity => string.IsNullOrWhiteSpace(WaterTemperature) ? "1.0000" : NumberInput.TryParse(WaterTemperature, out var temp) && temp is >= 20m and <= 40m ? Format(WaterDensityModel.AtTemperature(temp), 4) : "—";
    public string TemperatureHint => string.IsNullOrWhiteSpace(WaterTemperature) ? T("Không nhập nhiệt độ: dùng mật độ nước 1 g/cm³ (gần đúng).", "Temperature not entered: using water density 1 g/cm³ (approximate).") : !NumberInput.TryParse(WaterTemperature, out var temp) || temp is < 20m or > 40m ? T("Chọn hoặc nhập nhiệt độ từ 20 đến 40 °C, hoặc chọn Không nhập.", "Select or enter 20–40 °C, or choose Not entered.") : (_temperatureSource == "weather-default" ? T("Mặc định từ thời tiết; có thể chỉnh theo nhiệt độ nước thực tế. ", "Default from weather; adjust to the actual water temperature. ") : T("Nhiệt độ do người dùng chọn. ", "User selected temperature. ")) + T("Mật độ nước tự tính: ", "Calculated water density: ") + WaterDensity + " g/cm³";
    /// <summary>
    /// Always true, so every input asks for the Au–Ag estimate.
    /// </summary>
    public bool EstimateAuAg => true;
    public bool ConvertWeight { get => _convertWeight; set { if (_convertWeight != value) { _convertWeight = value; Invalidate(); Notify(); Notify(nameof(ConversionOption)); } } }
    public string ConversionPercent { get => _conversionPercent; set { if (_conversionPercent != value) { _conversionPercent = value; Invalidate(); Notify(); Notify(nameof(ConversionOption)); } } }
    public string ConversionOption
    {
        // Shows the parsed percent without trailing zeros, for example "95.0" gives "95%".
        // Unparsable text is shown trimmed with "%" appended.
        get => ConvertWeight ? (NumberInput.TryParse(ConversionPercent, out var p) ? p.ToString("0.############################", Culture) : ConversionPercent.Trim()) + "%" : T("Không quy đổi", "No conversion");
        // For example, "92.5 %" loses the trailing '%', is trimmed to "92.5" and turns conversion
        // on; either language's "no conversion" text turns it off.
        set { var option = value.Trim(); if (option.Equals("Không quy đổi", StringComparison.OrdinalIgnoreCase) || option.Equals("No conversion", StringComparison.OrdinalIgnoreCase)) ConvertWeight = false; else { ConversionPercent = (option.EndsWith('%') ? option[..^1] : option).Trim(); ConvertWeight = true; } }
    }
    public string ConversionLabel => T("Giá trị quy đổi (", "Equivalent weight (") + ConversionOption + ")";
    /// <summary>
    /// Changing the sample code or notes clears SavedRecord but keeps Result, so the next Save
    /// writes a new record from the same calculation.
    /// </summary>
    public string SampleCode { get => _sample; private set { _sample = value; SavedRecord = null; Notify(); Notify(nameof(SaveState)); } }
    public string Notes { get => _notes; set { _notes = value; SavedRecord = null; Notify(); Notify(nameof(SaveState)); } }
    public string Status { get => _status; set { _status = value; Notify(); } }
    private ReadingEvidence? _evidenceA, _evidenceB, _evidenceC;
    private string Source(ReadingEvidence? item) => item is null ? T("Nhập tay", "Manual") : $"{item.Source} · {item.CapturedAt:HH:mm:ss}";
    public string SourceA => Source(_evidenceA);
    public string SourceB => Source(_evidenceB);
    public string SourceC => Source(_evidenceC);
    public string Density => Format(Result?.Density, 3);
    public string RelativeDensity => Format(Result?.RelativeDensity, 3);
    public string Difference => Result is null ? "—" : Format(Result.Difference, 3) + " " + Unit;
    /// <summary>
    /// The fraction is multiplied by 100 and shown as a percentage with four decimals.
    /// </summary>
    public string Gold => Result?.GoldFraction is null ? "—" : Format(Result.GoldFraction * 100, 4) + "%";
    public string Karat => Result?.Karat is null ? "—" : Format(Result.Karat, 2) + " K";
    public string EquivalentWeight => Result?.EquivalentWeight is null ? "—" : Format(Result.EquivalentWeight, 3) + " " + Unit;
    public bool HasResult => Result is not null;
    public string SaveState => SavedRecord is null ? T("Chưa lưu", "Not saved") : T("Đã lưu", "Saved") + " · " + SavedRecord.ReceiptNumber;
    public string ResultHint => Result is null ? T("Nhập đủ ba số rồi bấm Tính hàm lượng vàng. Kết quả được tự động lưu.", "Enter all three readings, then Calculate gold content. Results are saved automatically.") : (Result.Warning is null ? T("S = a / (c − b) · Tỷ trọng so với nước đo", "S = a / (c − b) · Relative density to measurement water") : ErrorText(Result.Warning));
    public string MeasurementAdvice
    {
        get
        {
            // An unrecognised unit gives null, which suppresses the small-sample line.
            var gramsPerUnit = Unit.Trim().ToLowerInvariant() switch { "g" => (decimal?)1m, "mg" => 0.001m, "kg" => 1000m, "chỉ" => 3.75m, _ => null };
            // The 7.5 g limit is converted into the current unit. In chỉ it is 7.5 / 3.75 = 2, so
            // a dry weight of 1.9 chỉ triggers the warning; in mg the limit is 7500.
            return (Result is not null && Input is not null && gramsPerUnit is not null && Input.DryWeight < 7.5m / gramsPerUnit.Value ? T("- Mẫu nhỏ dưới 2 chỉ (7.5 g): sai số tỷ trọng có thể lớn.\n", "- Small sample below 7.5 g: density error may be large.\n") : "") + T("- Khuyến nghị cân có bước chia 0.001 g hoặc nhỏ hơn, nhất là mẫu nhỏ; bước chia không phải độ chính xác.\n- Khử bọt khí trên lưới và mẫu trước khi chốt b/c.", "- Use a balance with 0.001 g readability or finer, especially for small samples; readability is not accuracy.\n- Remove bubbles from the mesh and sample before capturing b/c.");
        }
    }
    public string LiveValue => Live?.Value is { } value ? value.ToString("0.###", Culture) + " " + Live.Unit : "—";
    /// <summary>
    /// Connecting takes precedence over an error, and an error over the scale's own connected
    /// state.
    /// </summary>
    public string ConnectionStatus => _connecting ? T("Đang kết nối…", "Connecting…") : _connectionError is not null ? T("Kết nối bị lỗi", "Connection error") : Scale.IsConnected ? T("Đã kết nối", "Connected") : T("Chưa kết nối", "Disconnected");
    public string ConnectionDetails => _connectionError ?? (Scale.IsConnected ? LiveSource + Environment.NewLine + LiveValue + Environment.NewLine + LiveStatus : T("Chọn và kết nối cân trong mục Thiết bị cân.", "Choose and connect a scale under Scale devices."));
    /// <summary>
    /// A reading older than the active profile's StaleAfterMs is reported as stale; the timer
    /// re-raises this text, so it can become stale without any new frame arriving.
    /// </summary>
    public string LiveStatus => !Scale.IsConnected ? T("Nhập tay luôn sẵn sàng", "Manual input is always available") : Live is null ? T("Đang chờ dữ liệu", "Waiting for a reading") : Live.Error is not null ? ErrorText(Live.Error) : (DateTimeOffset.Now - Live.ReceivedAt).TotalMilliseconds > _activeProfile.StaleAfterMs ? T("Dữ liệu đã cũ — chưa thể chốt", "Stale reading — capture disabled") : Live.Stable == true ? T("Ổn định", "Stable") : Live.Stable == false ? T("Chưa ổn định", "Unstable") : T("Chưa biết độ ổn định", "Stability unknown");
    public string RawLog => string.Join(Environment.NewLine, RawFrames);

    /// <summary>
    /// Without an injected service the default weather service is used; settings load before the
    /// repository and scale handlers are wired up.
    /// </summary>
    public MainViewModel(string dataDirectory, Dispatcher dispatcher, IRegionalWeatherService? regionalWeather = null)
    {
        _regionalWeather = regionalWeather ?? RegionalWeatherService.CreateDefault();
        Store = new SettingsStore(dataDirectory);
        Settings = Store.Load();
        _companyWeatherAddress = Settings.Company.Address.Trim();
        Repository = new SqliteMeasurementRepository(Path.Combine(dataDirectory, "measurements.db"));
        // The scale event is marshalled to the dispatcher before touching bound state; frames from
        // an earlier connection id, or arriving after disconnect, are ignored.
        Scale.ReadingReceived += reading => dispatcher.BeginInvoke(() =>
        {
            if (!Scale.IsConnected || reading.ConnectionId != Scale.ConnectionId) return;
            Live = reading; RawFrames.Add($"{reading.ReceivedAt:HH:mm:ss.fff}  {reading.Raw}");
            // Removes the oldest frames so that only the last 250 remain.
            if (RawFrames.Count > 250) RawFrames.RemoveRange(0, RawFrames.Count - 250);
            RefreshLive(); Notify(nameof(RawLog));
        });
        Scale.Disconnected += error => dispatcher.BeginInvoke(() => { _connectionError = error; Status = T("Mất kết nối cân: ", "Scale disconnected: ") + error; RefreshLive(); });
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background, (_, _) => RefreshLive(), dispatcher);
        _timer.Start();
    }
    private void RefreshLive()
    {
        Notify(nameof(LiveValue));
        Notify(nameof(LiveStatus));
        Notify(nameof(ConnectionStatus));
        Notify(nameof(ConnectionDetails));
        // Integer division floors the tick count to a whole minute, so the comparison changes once
        // per minute.
        var minute = DateTimeOffset.UtcNow.Ticks / TimeSpan.TicksPerMinute;
        if (_weatherDisplayMinute != minute) { _weatherDisplayMinute = minute; RefreshWeatherText(); }
    }
    /// <summary>
    /// Clears the calculation and its saved record, then re-raises every result-dependent property.
    /// </summary>
    private void Invalidate() { Result = null; Input = null; SavedRecord = null; Status = ""; RefreshResults(); }
    public void RefreshResults()
    {
        foreach (var name in new[] { nameof(Density), nameof(RelativeDensity), nameof(Difference), nameof(Gold), nameof(Karat), nameof(EquivalentWeight), nameof(ConversionLabel), nameof(HasResult), nameof(ResultHint), nameof(MeasurementAdvice), nameof(SaveState) }) Notify(name);
        RefreshLive();
        RefreshWeatherText();
        Notify(nameof(TemperatureHint));
        Notify(nameof(TemperatureOption));
    }
    /// <summary>
    /// The separator is '.' under the invariant culture, so "12,5" becomes "12.5". Text that does
    /// not parse, or that ends in a separator while being typed, is left alone. The backing fields
    /// are written directly, which skips the setters, so neither Invalidate nor the evidence reset
    /// runs.
    /// </summary>
    public void NormalizeNumericInputs()
    {
        var separator = Culture.NumberFormat.NumberDecimalSeparator;
        bool Replace(ref string text, string property)
        {
            if (!NumberInput.TryParse(text, out var number) || text.TrimEnd().EndsWith('.') || text.TrimEnd().EndsWith(',')) return false;
            var converted = text.Replace(".", separator).Replace(",", separator);
            if (converted == text) return false;
            text = converted;
            Notify(property);
            return true;
        }
        Replace(ref _a, nameof(A));
        Replace(ref _b, nameof(B));
        Replace(ref _c, nameof(C));
        // Dependents are re-raised only when the text actually changed.
        if (Replace(ref _waterTemperature, nameof(WaterTemperature))) Notify(nameof(TemperatureOption));
        if (Replace(ref _conversionPercent, nameof(ConversionPercent))) { Notify(nameof(ConversionOption)); Notify(nameof(ConversionLabel)); }
    }
    /// <summary>
    /// Parse failures use code strings that are keys of ErrorText.
    /// </summary>
    public void Calculate()
    {
        NormalizeNumericInputs();
        decimal? temperature = string.IsNullOrWhiteSpace(WaterTemperature) ? null : NumberInput.Parse(WaterTemperature, "WaterTemperatureInvalid");
        // With no temperature, water density defaults to 1 g/cm³.
        var density = temperature is not null ? WaterDensityModel.AtTemperature(temperature.Value) : 1m;
        // The percent is parsed only when conversion is on; otherwise 95 is stored. The density
        // source records whether the temperature model was used.
        var input = new MeasurementInput(NumberInput.Parse(A, "InvalidA"), NumberInput.Parse(B, "InvalidB"), NumberInput.Parse(C, "InvalidC"), Unit.Trim(), density, EstimateAuAg, ConvertWeight ? NumberInput.Parse(ConversionPercent, "ConversionPercentInvalid") : 95m, ConvertWeight) { WaterTemperatureC = temperature, WaterDensitySource = temperature is not null ? WaterDensityModel.Version : "manual-or-approximate", WaterTemperatureSource = _temperatureSource };
        var result = DensityCalculator.Calculate(input);
        // The calculation time is kept as MeasuredAt for Save; clearing SavedRecord forces the
        // next Save to write again.
        Input = input; Result = result; _calculatedAt = DateTimeOffset.Now; SavedRecord = null; Status = result.Warning is null ? T("Đã tính kết quả. Kiểm tra và lưu phiên đo.", "Calculated. Review and save the measurement.") : ErrorText(result.Warning);
        RefreshResults();
    }
    /// <summary>
    /// Returns the existing record while one is saved. Readings without captured evidence get
    /// Manual evidence stamped with the save time.
    /// </summary>
    public MeasurementRecord Save()
    {
        if (SavedRecord is not null) return SavedRecord;
        if (Result is null || Input is null) throw new MeasurementException("CalculateFirst");
        var capturedAt = DateTimeOffset.Now;
        var record = new MeasurementRecord
        {
            SampleCode = SampleCode.Trim(),
            Notes = Notes.Trim(),
            MeasuredAt = _calculatedAt,
            Input = Input,
            Result = Result,
            Company = Settings.Company.Snapshot(),
            BaselinePairId = _pair,
            EvidenceA = _evidenceA ?? new("Manual", Unit, capturedAt),
            EvidenceB = _evidenceB ?? new("Manual", Unit, capturedAt),
            EvidenceC = _evidenceC ?? new("Manual", Unit, capturedAt)
        };
        // The repository write comes before SavedRecord is set, so if it throws, the state stays
        // unsaved.
        Repository.Save(record);
        SavedRecord = record;
        Status = T("Đã lưu phiên đo ", "Saved measurement ") + record.ReceiptNumber;
        Notify(nameof(SaveState));
        return record;
    }
    /// <summary>
    /// When a record is already saved, recalculation is skipped and Save returns that record. The
    /// warning is read before Save, because Save overwrites Status.
    /// </summary>
    public void CalculateAndSave()
    {
        if (SavedRecord is null) Calculate();
        var warning = Result?.Warning;
        var record = Save();
        Status = T("Đã tính và tự động lưu kết quả ", "Calculated and saved automatically ") + record.ReceiptNumber + (warning is null ? "" : Environment.NewLine + ErrorText(warning));
    }
    public void Capture(string target)
    {
        var reading = Live;
        // Capture requires a live reading from the current connection that passes CanCapture for
        // the current unit and the active profile's staleness limit.
        if (!Scale.IsConnected || reading is null || reading.ConnectionId != Scale.ConnectionId || !reading.CanCapture(Unit, _activeProfile.StaleAfterMs, DateTimeOffset.Now)) throw new MeasurementException("CannotCapture");
        if (target == "c" && string.IsNullOrWhiteSpace(B)) throw new MeasurementException("BaselineFirst");
        // Formatted with the invariant culture, so the reading text always uses '.'.
        var value = reading.Value!.Value.ToString(Culture);
        var evidence = new ReadingEvidence(LiveSource, reading.Unit, DateTimeOffset.Now, reading.Raw, reading.Stable, reading.ConnectionId, JsonSerializer.Serialize(_activeProfile), null);
        // The evidence is stored after the value, because the A/B/C setters clear evidence;
        // reversing the order would lose it. A target other than "a", "b" or "c" changes nothing.
        switch (target) { case "a": A = value; _evidenceA = evidence; Notify(nameof(SourceA)); break; case "b": B = value; C = ""; _evidenceB = evidence; _pair = Guid.NewGuid().ToString("N"); Notify(nameof(SourceB)); break; case "c": C = value; _evidenceC = evidence; Notify(nameof(SourceC)); break; }
        NormalizeNumericInputs();
    }
    /// <summary>
    /// The temperature is kept, then the weather default is reapplied unless the user has chosen
    /// one.
    /// </summary>
    public void NewMeasurement()
    {
        A = ""; B = ""; C = "";
        SampleCode = CreateSampleCode();
        Notes = "";
        _evidenceA = _evidenceB = _evidenceC = null;
        Invalidate();
        Notify(nameof(SourceA)); Notify(nameof(SourceB)); Notify(nameof(SourceC));
        ApplyWeatherTemperature();
    }
    /// <summary>
    /// Worked data: c − b = 506.25 − 500 = 6.25, so S = a / (c − b) = 100 / 6.25 = 16. The
    /// temperature is cleared so that water density 1 is used.
    /// </summary>
    public void Example()
    {
        NewMeasurement();
        _temperatureEdited = true;
        SetTemperature("", "none");
        A = "100.000"; B = "500.000"; C = "506.250"; Notes = T("Dữ liệu minh họa, không phải phép cân thật.", "Example data, not a real measurement."); Calculate();
    }
    public void Reuse(MeasurementRecord record)
    {
        NewMeasurement();
        // The unit is set before the readings, because the Unit setter clears A, B and C.
        Unit = record.Input.Unit;
        A = record.Input.DryWeight.ToString(System.Globalization.CultureInfo.InvariantCulture);
        B = record.Input.SuspendedWeight.ToString(System.Globalization.CultureInfo.InvariantCulture);
        C = record.Input.LoadedWeight.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _temperatureEdited = true;
        // The record's own temperature source is restored instead of "manual".
        SetTemperature(record.Input.WaterTemperatureC?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "", record.Input.WaterTemperatureSource);
        ConversionPercent = record.Input.ConversionPercent.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Conversion is on only if the record had both the Au–Ag estimate and conversion enabled.
        ConvertWeight = record.Input.EstimateAuAg && record.Input.ConvertWeight;
        Notes = record.Notes;
        NormalizeNumericInputs();
    }
    public void PrepareConnection()
    {
        // A new connection starts with an empty b/c pair, so a baseline and loaded reading are not
        // mixed across connections.
        if (!string.IsNullOrWhiteSpace(B) || !string.IsNullOrWhiteSpace(C))
        {
            B = ""; C = "";
            _evidenceB = _evidenceC = null;
            Notify(nameof(SourceB)); Notify(nameof(SourceC));
        }
        Live = null;
        Settings.Scale.Validate();
        // `with { }` copies the scale profile, so later settings edits do not change the profile
        // used for staleness and evidence.
        _activeProfile = Settings.Scale with { };
        Store.Save(Settings);
    }
    /// <summary>
    /// Runs the same prepare, connect and fail sequence as ConnectAsync, but synchronously; on
    /// failure it disconnects, keeps the message for display and rethrows.
    /// </summary>
    public void StartSimulator()
    {
        _connecting = true;
        _connectionError = null;
        RefreshLive();
        try
        {
            PrepareConnection();
            LiveSource = "Simulator";
            Scale.StartSimulator(Settings.Scale, () => SimulatorValue, () => SimulatorUnit);
        }
        catch (Exception ex)
        {
            Scale.Disconnect();
            _connectionError = ex is MeasurementException measurement ? ErrorText(measurement.Code) : ex.Message;
            throw;
        }
        finally { _connecting = false; RefreshLive(); }
    }
    /// <summary>
    /// Shared by the serial and TCP paths. The connecting flag is shown before work starts and
    /// cleared in finally whether the connection succeeds or fails.
    /// </summary>
    private async Task ConnectAsync(string source, Func<Task> connect)
    {
        _connecting = true;
        _connectionError = null;
        RefreshLive();
        try
        {
            PrepareConnection();
            LiveSource = source;
            await connect();
        }
        catch (Exception ex)
        {
            Scale.Disconnect();
            _connectionError = ex is MeasurementException measurement ? ErrorText(measurement.Code) : ex.Message;
            throw;
        }
        finally { _connecting = false; RefreshLive(); }
    }
    public Task ConnectSerialAsync()
    {
        return ConnectAsync(Settings.Scale.PortName + " · " + Settings.Scale.Name, () =>
        {
            // The profile is copied before Task.Run, so the background connect uses a snapshot.
            var profile = Settings.Scale with { };
            return Task.Run(() => Scale.ConnectSerial(profile));
        });
    }
    public Task ConnectTcpAsync()
    {
        return ConnectAsync("TCP " + TcpHost + ":" + TcpPort, () =>
        {
            // Valid port numbers are 1 to 65535; anything else is reported as an invalid profile.
            if (!int.TryParse(TcpPort, out var tcpPort) || tcpPort < 1 || tcpPort > 65535)
            {
                throw new MeasurementException("InvalidProfile");
            }
            return Scale.ConnectTcpAsync(TcpHost, tcpPort, Settings.Scale with { });
        });
    }
    /// <summary>
    /// Clearing Live and the error returns the status to "disconnected" with manual entry
    /// available.
    /// </summary>
    public void Disconnect() { Scale.Disconnect(); Live = null; _connectionError = null; _connecting = false; RefreshLive(); }
    public void SaveSettings()
    {
        // Both checks run before Store.Save, so if either throws, nothing is written.
        Settings.Scale.Validate();
        ReceiptPaper.GetSize(Settings.Paper, Settings.CustomPaperWidthMm, Settings.CustomPaperHeightMm);
        Store.Save(Settings);
        Status = T("Đã lưu cài đặt.", "Settings saved.");
        var address = Settings.Company.Address.Trim();
        // A changed address cancels any in-flight fetch, drops the cached weather, re-evaluates
        // the default temperature and starts a fresh fetch without awaiting it.
        if (_companyWeatherAddress != address)
        {
            _weatherRequest?.Cancel(); _weatherRequest = null; _weatherLoading = false;
            _companyWeatherAddress = address; _weather = null; _weatherFailed = false; _weatherLocationNotFound = false;
            ApplyWeatherTemperature(); RefreshWeatherText();
            _ = RefreshRegionalWeatherAsync();
        }
    }
    /// <summary>
    /// Unknown codes fall through to a generic message with the code appended.
    /// </summary>
    public string ErrorText(string code) => code switch
    {
        "InvalidA" => T("Nhập số cân khô a hợp lệ.", "Enter a valid dry reading a."),
        "InvalidB" => T("Nhập số cân nền b hợp lệ.", "Enter a valid baseline b."),
        "InvalidC" => T("Nhập số cân có vàng c hợp lệ.", "Enter a valid loaded reading c."),
        "DryPositive" => T("Khối lượng khô a phải lớn hơn 0.", "Dry weight a must be positive."),
        "LoadedGreater" => T("Số cân c phải lớn hơn số nền b.", "Loaded reading c must exceed baseline b."),
        "UnitRequired" => T("Chọn một đơn vị chung cho a, b, c.", "Select one common unit for a, b, c."),
        "WaterDensityInvalid" => T("Mật độ nước phải lớn hơn 0 và không quá 2 g/cm³.", "Water density must be greater than 0 and at most 2 g/cm³."),
        "WaterTemperatureInvalid" => T("Chọn hoặc nhập nhiệt độ từ 20 đến 40 °C, hoặc chọn Không nhập để dùng mật độ nước 1 g/cm³.", "Select or enter a temperature from 20 to 40 °C, or choose Not entered to use water density 1 g/cm³."),
        "ConversionPercentInvalid" => T("Phần trăm quy đổi phải lớn hơn 0 và không quá 100%.", "Conversion percentage must be greater than 0 and at most 100%."),
        "CheckSupport" => T("Kiểm tra giá ngoài cân, tiếp xúc cốc và bố trí lưới.", "Check the external support, beaker contact and mesh setup."),
        "AlloyOutOfRange" => T("Mật độ ngoài miền Au–Ag. Không tính %Au và khối lượng quy đổi.", "Density is outside the Au–Ag model. Gold content and equivalent weight are unavailable."),
        "CannotCapture" => T("Chưa thể chốt: kiểm tra kết nối, đơn vị, độ ổn định và độ mới của số cân.", "Cannot capture: check connection, matching unit, stability and reading age."),
        "BaselineFirst" => T("Cần nhập/chốt nền b trước khi chốt c.", "Enter or capture baseline b before c."),
        "CalculateFirst" => T("Hãy tính lại kết quả trước khi lưu hoặc in.", "Calculate before saving or printing."),
        "InvalidProfile" => T("Cấu hình giao thức cân không hợp lệ.", "The scale protocol profile is invalid."),
        "PaperSizeInvalid" => T("Khổ giấy CUSTOM cần chiều rộng và chiều cao từ 50 đến 1000 mm.", "CUSTOM paper width and height must be between 50 and 1000 mm."),
        "NumberOutOfRange" => T("Số vượt miền tính toán; kiểm tra số và dấu thập phân.", "Value exceeds the numeric range. Check numbers and decimal separators."),
        "ScaleError" => T("Cân báo quá tải hoặc lỗi.", "Scale reports overload or an error."), "ParseError" => T("Dữ liệu không khớp profile.", "Reading does not match the profile."), "FrameTooLong" => T("Khung dữ liệu quá dài.", "Frame exceeds the size limit."), _ => T("Không thực hiện được thao tác. Chi tiết: ", "Unable to complete the action. Details: ") + code
    };
    /// <summary>
    /// Cancelling first makes pending weather fetches stop and blocks new ones before the timer and
    /// scale are shut down.
    /// </summary>
    public void Dispose() { _weatherCancellation.Cancel(); _timer.Stop(); Scale.Dispose(); }
}
