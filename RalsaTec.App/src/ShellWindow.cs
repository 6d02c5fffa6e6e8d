/*
 * Builds the whole main window in code: a header with language and theme toggles, a sidebar of
 * five navigation buttons, a host area that shows one page at a time, and a status bar bound to
 * the view model. ShowPage rebuilds a page from scratch each time it is shown. Build recreates the
 * entire tree after a language or theme change and returns to the remembered page index. Controls
 * bind to MainViewModel, which is also the DataContext. Colours come from theme resource keys, so
 * Theme.Apply restyles them without a rebuild. Button handlers run through Guard or GuardAsync,
 * which turn exceptions into the view model's error text on the status line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;
using RalsaTec.Infrastructure;
using RalsaTec.Core;
using Microsoft.Win32;
using System.Windows.Documents;

namespace RalsaTec.App;
/// <summary>
/// Window whose content is created in code and rebuilt wholesale by Build; it holds no markup and
/// almost no state of its own beyond the current page index and the busy flag.
/// </summary>
public sealed class ShellWindow:Window
{
    /// <summary>
    /// The view model every page binds to and calls into; the window disposes it when it closes.
    /// </summary>
    private readonly MainViewModel _vm;
    /// <summary>
    /// _host is the ContentControl whose content ShowPage replaces; _page remembers the shown page
    /// so Build can return to it after a rebuild; _busy stops GuardAsync from starting a second
    /// operation while one is still running.
    /// </summary>
    private ContentControl _host; private int _page; private bool _busy;
    /// <summary>
    /// Every visible label goes through this with a Vietnamese and an English variant, and the view
    /// model returns the text to show. Because labels are read only while the tree is built, a
    /// language switch has to call Build again.
    /// </summary>
    private string T(string vi,string en)=> _vm.T(vi,en);
    /// <summary>
    /// Navigation buttons in page order, so ShowPage can highlight the button whose index matches
    /// the page. Build clears and refills the list because it recreates the buttons.
    /// </summary>
    private readonly List<Button> _nav=[];
    /// <summary>
    /// Kept in a field so the exact same delegate can be removed from the static SystemEvents event
    /// on close.
    /// </summary>
    private readonly Microsoft.Win32.UserPreferenceChangedEventHandler _preferenceHandler;
    public ShellWindow(MainViewModel vm)
    {
        // Setting DataContext here lets every relative Binding in the built tree resolve against
        // the view model through inheritance.
        _vm=vm; DataContext=vm; Title="SELRIREN AquaGold"; Width=1320; Height=920; MinWidth=1080; MinHeight=700;
        SetResourceReference(StyleProperty,typeof(Window)); WindowStartupLocation=WindowStartupLocation.CenterScreen;
        // The OS preference change is queued onto the window's dispatcher. The theme is reapplied
        // only when the user chose the "System" theme, so an explicit Dark or Light choice is left
        // alone.
        _preferenceHandler=(_,_)=>Dispatcher.BeginInvoke(()=>{if(vm.Settings.Theme=="System") Theme.Apply("System");});
        Microsoft.Win32.SystemEvents.UserPreferenceChanged+=_preferenceHandler;
        // SystemEvents is static and would keep this window reachable through the handler, so the
        // handler is detached on close before the view model is disposed.
        Closed+=(_,_)=> { Microsoft.Win32.SystemEvents.UserPreferenceChanged-=_preferenceHandler; vm.Dispose(); };
        // Weather is fetched once the window has loaded, so the first layout is not delayed by the
        // network call.
        Loaded+=async(_,_)=>await vm.RefreshRegionalWeatherAsync();
        Build();
    }
    /// <summary>
    /// Attaches a dynamic resource reference and returns the same element, so a style key can be
    /// applied inline where the element is created.
    /// </summary>
    private static TElement Resource<TElement>(TElement element,DependencyProperty property,string key)where TElement:FrameworkElement
    {
        element.SetResourceReference(property,key);
        return element;
    }
    /// <summary>
    /// Factory for labels. The colour argument is a resource key, not a colour, and it is applied
    /// by reference so a theme change recolours existing labels. SemiBold is used for bold, and
    /// every label gets a 5-unit bottom margin.
    /// </summary>
    private static TextBlock Text(string text, double size=14, bool bold=false, string color="TextBrush")=>new TextBlock{Text=text,FontSize=size,FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal,Margin=new Thickness(0,0,0,5)}.Also(t=>t.SetResourceReference(TextBlock.ForegroundProperty,color));
    /// <summary>
    /// Label whose text follows a property path on the inherited DataContext; the empty initial
    /// text is replaced as soon as the binding resolves.
    /// </summary>
    private TextBlock BoundText(string property,double size=14,string color="TextBrush")=>Text("",size,false,color).Also(t=>t.SetBinding(TextBlock.TextProperty,new Binding(property)));
    /// <summary>
    /// Creates a text box bound two-way to a view-model path and tags it for UI automation.
    /// Multiline boxes accept Enter and wrap. Single-line boxes stay at least 40 units tall.
    /// </summary>
    private TextBox Field(string path,string id,double size=14,bool multiline=false)
    {
        var box=new TextBox{FontSize=size,MinWidth=50,AcceptsReturn=multiline,TextWrapping=multiline?TextWrapping.Wrap:TextWrapping.NoWrap,MinHeight=multiline?76:40,Margin=new Thickness(0,0,0,12)};
        // PropertyChanged pushes every keystroke to the source. ValidatesOnExceptions turns a
        // setter or conversion failure into a WPF validation error, and HasValidationErrors looks
        // for exactly those errors before settings or a profile are saved.
        box.SetBinding(TextBox.TextProperty,new Binding(path){Mode=BindingMode.TwoWay,UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged,ValidatesOnExceptions=true});
        // Only the three weight fields and the conversion percentage are renormalized when focus
        // leaves them, so their text is rewritten only after typing ends rather than on every key.
        if(path is "A" or "B" or "C" or "ConversionPercent") box.LostFocus+=(_,_)=>_vm.NormalizeNumericInputs();
        // The custom paper width and height are rewritten on focus loss into the view model's
        // culture format. The assignment goes back through the two-way binding into settings.
        if(path is "Settings.CustomPaperWidthMm" or "Settings.CustomPaperHeightMm") box.LostFocus+=(_,_)=>box.Text=ReceiptPaper.LocalizeDimension(box.Text,_vm.Culture);
        // The same id serves as both automation id and accessible name.
        AutomationProperties.SetAutomationId(box,id); AutomationProperties.SetName(box,id);
        return box;
    }
    /// <summary>
    /// Creates a button whose click runs through Guard. The automation id falls back to the
    /// caption, which changes with the language, so buttons that need a stable id are passed one
    /// explicitly.
    /// </summary>
    private Button Button(string text, Action action, bool primary=false, string? id=null)
    {
        var b=new Button{Content=text,MinHeight=40};
        // A primary button uses a fixed background and white text instead of theme resources, so
        // it looks the same under every theme. The border is set to the same brush so no outline
        // shows.
        if(primary){b.Background=new SolidColorBrush(Color.FromRgb(30,76,61));b.Foreground=Brushes.White;b.BorderBrush=b.Background;}
        b.Click+=(_,_)=>Guard(action);AutomationProperties.SetAutomationId(b,id??text);return b;
    }

    /// <summary>
    /// A button that becomes enabled only while the view model reports a result, which keeps
    /// printing unavailable until something has been calculated.
    /// </summary>
    private Button ResultButton(string text,Action action,bool primary=false)
    {
        var b=Button(text,action,primary);
        b.SetBinding(IsEnabledProperty,new Binding(nameof(MainViewModel.HasResult)));
        return b;
    }
    /// <summary>
    /// Vertical stack of the given children in argument order.
    /// </summary>
    private static StackPanel Stack(params UIElement[] children){var s=new StackPanel();foreach(var c in children)s.Children.Add(c);return s;}
    /// <summary>
    /// Wrapping row with top and bottom spacing, used for button groups; children move to the next
    /// line when the page is narrow.
    /// </summary>
    private static WrapPanel Row(params UIElement[] children){var p=new WrapPanel{Margin=new Thickness(0,6,0,10)};foreach(var c in children)p.Children.Add(c);return p;}
    /// <summary>
    /// Rounded, padded panel used to group each section. Its background and border follow the
    /// theme's surface and line brushes. By default it leaves 16 units below itself.
    /// </summary>
    private static Border Card(UIElement content,Thickness? margin=null)=>new Border()
    {
        Child=content,
        CornerRadius=new CornerRadius(11),
        Padding=new Thickness(20),
        Margin=margin??new Thickness(0,0,0,16),
        BorderThickness=new Thickness(1)
    }.Also(b=>{b.SetResourceReference(Border.BackgroundProperty,"SurfaceBrush");b.SetResourceReference(Border.BorderBrushProperty,"LineBrush");});
    /// <summary>
    /// Runs a synchronous click handler. A MeasurementException only puts the text for its code
    /// into the status bar. Any other exception also shows a modal warning with the same text, so
    /// validation-style failures stay quiet and unexpected ones interrupt the user.
    /// </summary>
    private void Guard(Action action)
    {
        try{action();}
        catch(MeasurementException ex){_vm.Status=_vm.ErrorText(ex.Code);}
        catch(Exception ex)
        {
            _vm.Status=_vm.ErrorText(ex.Message);
            MessageBox.Show(this,_vm.Status,"SELRIREN AquaGold",MessageBoxButton.OK,MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// Runs an asynchronous operation with the whole window disabled. Every exception is caught and
    /// goes to the status bar only, with no message box, whether it is a MeasurementException or
    /// not.
    /// </summary>
    private async Task GuardAsync(Func<Task> action)
    {
        // A call made while another operation is running returns at once without running its
        // action. The finally block always re-enables the window, even after a failure.
        if(_busy)return; _busy=true;IsEnabled=false;
        try{await action();}
        catch(Exception ex){_vm.Status=ex is MeasurementException me?_vm.ErrorText(me.Code):_vm.ErrorText(ex.Message);}
        finally{_busy=false;IsEnabled=true;}
    }
    /// <summary>
    /// Recreates the window's entire content, and is called from the constructor and after a
    /// language or theme change. Children are added to the root DockPanel in a set order: the
    /// status bar docks at the bottom, the header at the top, the sidebar on the left, and the page
    /// host is added last so it fills the space left over.
    /// </summary>
    private void Build()
    {
        // Applies the saved theme before any element is created, so resource references resolve
        // against the current palette from the start.
        Theme.Apply(_vm.Settings.Theme);
        var root=new DockPanel();
        // The status bar is docked before anything else, so it keeps its full width along the
        // bottom beneath the sidebar and the page host.
        var status=Card(BoundText(nameof(_vm.Status),13),new Thickness(16,0,16,12));status.Padding=new Thickness(12,8,12,5);DockPanel.SetDock(status,Dock.Bottom);root.Children.Add(status);
        var content=new DockPanel{Margin=new Thickness(26,18,20,16)};
        var languageButtons=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
        // The caption names the language the button switches to. After the switch the settings are
        // saved, the numeric inputs and results are re-formatted, and the window is rebuilt so
        // every T call is evaluated again. Status is cleared because its text was in the old
        // language.
        languageButtons.Children.Add(Button(_vm.English?"Tiếng Việt":"English",()=>{_vm.Settings.Language=_vm.English?"vi":"en";_vm.Status="";_vm.Store.Save(_vm.Settings);_vm.NormalizeNumericInputs();_vm.RefreshResults();Build();},false,"SwitchLanguage"));
        // The caption shows the current theme. Each click moves through System, Dark, Light and
        // back to System, saves the choice, applies it, then rebuilds so the caption changes too.
        languageButtons.Children.Add(Button(_vm.Settings.Theme switch{"Dark"=>T("Tối","Dark"),"Light"=>T("Sáng","Light"),_=>T("Hệ thống","System")},()=>{_vm.Settings.Theme=_vm.Settings.Theme switch{"System"=>"Dark","Dark"=>"Light",_=>"System"};_vm.Store.Save(_vm.Settings);Theme.Apply(_vm.Settings.Theme);Build();},false,"SwitchTheme"));
        DockPanel.SetDock(languageButtons,Dock.Right);content.Children.Add(languageButtons);
        // The version is shown with four components. When the assembly has no version, the
        // null-conditional leaves only the title and its trailing spaces.
        content.Children.Add(Stack(Text("SELRIREN AquaGold  "+typeof(ShellWindow).Assembly.GetName().Version?.ToString(4),26,true),Text(T("Tính hàm lượng vàng trong hợp kim","Calculate gold content in alloys"),10,color:"MutedBrush")));
        DockPanel.SetDock(content,Dock.Top);root.Children.Add(content);
        // Sidebar buttons are recreated on every build, so the old list is cleared first.
        // Otherwise ShowPage would also recolour buttons that are no longer on screen.
        var sidebar=new DockPanel{Width=190,Margin=new Thickness(16,0,0,0)};var menu=new StackPanel{};_nav.Clear();
        string[] labels=[T("Đo tỷ trọng","Measurement"),T("Lịch sử","History"),T("Thiết bị cân","Scale devices"),T("Cài đặt","Settings"),T("Hướng dẫn","Guide")];
        // page is copied inside the loop so each click handler captures its own index rather than
        // the shared loop variable.
        for(int i=0;i<labels.Length;i++)
        { int page=i;var n=Button(labels[i],()=>ShowPage(page),false,"Nav"+i);n.HorizontalContentAlignment=HorizontalAlignment.Left;n.Margin=new Thickness(0,0,0,9); _nav.Add(n); menu.Children.Add(n); }
        sidebar.Children.Add(menu);DockPanel.SetDock(sidebar,Dock.Left);root.Children.Add(sidebar);
        // The host is added last so it fills the rest of the DockPanel. ShowPage(_page) restores
        // the page that was open before the rebuild, which is page 0 the first time.
        _host=new ContentControl{Margin=new Thickness(25,0,24,0)}; root.Children.Add(_host);Content=root;ShowPage(_page);
    }
    /// <summary>
    /// Records the page, highlights its navigation button and builds a new page. Nothing from a
    /// page's previous visit survives, such as search text or selection; "Refresh ports" relies on
    /// this to read the port list again.
    /// </summary>
    private void ShowPage(int page)
    {
        _page=page;
        // The selected button uses the hover brush and the others the surface brush, both by
        // resource reference so they follow theme changes.
        for(int i=0;i<_nav.Count;i++)_nav[i].SetResourceReference(Control.BackgroundProperty,i==page?"HoverBrush":"SurfaceBrush");
        // Index 0 to 3 map to their pages, and any other value, including 4, shows the guide.
        var view=page switch{0=>MeasurementPage(),1=>HistoryPage(),2=>DevicesPage(),3=>SettingsPage(),_=>HelpPage()};
        // Horizontal scrolling is disabled, so pages get the viewport's width and wrapping text
        // actually wraps instead of growing sideways.
        _host.Content=new ScrollViewer{Content=view,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Padding=new Thickness(0,0,8,0)};
    }
    /// <summary>
    /// Builds the measurement page: three weight cards with capture buttons, the action buttons,
    /// the result panel, then unit, conversion and water-temperature options, regional weather and
    /// the notes. Option controls are created first but added after the results, so they appear
    /// below them.
    /// </summary>
    private UIElement MeasurementPage()
    {
        var page=Stack(Text(T("Đo tỷ trọng vàng","Gold density measurement"),28,true),Text(T("Ba số cân, một đơn vị chung. Lưới được treo từ giá độc lập ngoài cân.","Three readings, one common unit. Suspend the mesh from an independent external support."),14,color:"MutedBrush"));
        var optionRow=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,12,0,4)};
        var unit=new ComboBox{IsEditable=true,ItemsSource=new[]{"chỉ","g","mg","kg"},Margin=new Thickness(0,0,0,12)};
        unit=Resource(unit,FrameworkElement.StyleProperty,"MeasurementOptionComboBox");
        // The unit box is editable. Its text reaches the view model only when focus leaves, so a
        // partly typed unit is never applied.
        unit.SetBinding(ComboBox.TextProperty,new Binding(nameof(MainViewModel.Unit)){Mode=BindingMode.TwoWay,UpdateSourceTrigger=UpdateSourceTrigger.LostFocus});
        AutomationProperties.SetAutomationId(unit,"CommonUnit");
        optionRow.Children.Add(Stack(Text(T("Đơn vị tính","Unit"),12,true),unit).Also(s=>s.Margin=new Thickness(0,0,12,0)));
        // The box is editable, so besides the two listed choices any typed percentage is passed on
        // as text for the view model to interpret.
        var conversion=new ComboBox{IsEditable=true,ItemsSource=new[]{T("Không quy đổi","No conversion"),"95%"},Margin=new Thickness(0,0,0,12),ToolTip=T("Chọn Không quy đổi, 95% hoặc nhập phần trăm khác. Quy đổi ước tính theo giả thiết mẫu chỉ gồm vàng và bạc (Au–Ag).","Choose No conversion, 95%, or enter another percentage. Conversion estimates assume only gold and silver (Au–Ag).")};
        conversion=Resource(conversion,FrameworkElement.StyleProperty,"MeasurementOptionComboBox");
        // Committed on focus loss like the unit. The LostFocus handler below then normalizes the
        // numbers, after the binding has pushed the new text.
        conversion.SetBinding(ComboBox.TextProperty,new Binding(nameof(MainViewModel.ConversionOption)){Mode=BindingMode.TwoWay,UpdateSourceTrigger=UpdateSourceTrigger.LostFocus});
        AutomationProperties.SetAutomationId(conversion,"ConversionOption");
        conversion.LostFocus+=(_,_)=>_vm.NormalizeNumericInputs();
        optionRow.Children.Add(Stack(Text(T("Quy đổi","Conversion"),12,true),conversion).Also(s=>s.Margin=new Thickness(0,0,12,0)));
        // Text search is off so typing a decimal temperature does not jump to a listed item whose
        // text starts with the same digits.
        var waterTemp=new ComboBox{IsEditable=true,IsTextSearchEnabled=false,ItemsSource=_vm.WaterTemperatureOptions,Margin=new Thickness(0,0,0,12),ToolTip=T("Chọn 20–40 °C hoặc nhập số lẻ. Chọn Không nhập để dùng mật độ nước 1 g/cm³.","Select 20–40 °C or enter a decimal. Choose Not entered to use water density 1 g/cm³.")};
        waterTemp=Resource(waterTemp,FrameworkElement.StyleProperty,"MeasurementOptionComboBox");
        // Unlike unit and conversion, the temperature updates on every keystroke. The hint bound
        // below can therefore follow the entry as it is typed, and normalization still waits for
        // focus loss.
        waterTemp.SetBinding(ComboBox.TextProperty,new Binding(nameof(MainViewModel.TemperatureOption)){Mode=BindingMode.TwoWay,UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged});
        waterTemp.LostFocus+=(_,_)=>_vm.NormalizeNumericInputs();
        AutomationProperties.SetAutomationId(waterTemp,"WaterTemperature");
        optionRow.Children.Add(Stack(Text(T("Nhiệt độ nước (°C)","Water temperature (°C)"),12,true),waterTemp).Also(s=>s.Margin=new Thickness(0,0,12,0)));
        var live=BoundText(nameof(_vm.ConnectionStatus));live.Margin=new Thickness(0);live.VerticalAlignment=VerticalAlignment.Center;AutomationProperties.SetAutomationId(live,"ScaleConnectionStatus");
        var connectionIndicator=new Border{Child=live,Width=180,Height=40,CornerRadius=new CornerRadius(7),BorderThickness=new Thickness(1),Padding=new Thickness(12,9,12,9),Margin=new Thickness(0,0,0,12)};
        connectionIndicator.SetResourceReference(Border.BackgroundProperty,"SurfaceBrush");
        connectionIndicator.SetResourceReference(Border.BorderBrushProperty,"LineBrush");
        // The indicator shows the short connection status, and its tooltip binds to the longer
        // connection details.
        connectionIndicator.SetBinding(ToolTipProperty,new Binding(nameof(_vm.ConnectionDetails)));
        optionRow.Children.Add(Stack(Text(T("Kết nối cân","Scale connection"),12,true),connectionIndicator));
        var regional=BoundText(nameof(_vm.RegionalTemperature),13);regional.TextWrapping=TextWrapping.Wrap;
        AutomationProperties.SetAutomationId(regional,"RegionalTemperature");
        var regionalDetails=BoundText(nameof(_vm.RegionalWeatherDetails),11,"MutedBrush");regionalDetails.TextWrapping=TextWrapping.Wrap;
        // This button binds IsEnabled directly instead of going through Guard, and its click
        // awaits the refresh directly.
        var refreshWeather=new Button{Content=T("Cập nhật khu vực","Refresh area"),MinHeight=32,Margin=new Thickness(12,0,0,0),ToolTip=T("Dữ liệu thời tiết được giữ tối đa 3 giờ trước khi tải lại.","Weather data is cached for up to 3 hours before fetching again.")};
        // Enabled only while the view model allows a weather refresh.
        refreshWeather.SetBinding(IsEnabledProperty,new Binding(nameof(_vm.CanRefreshWeather)));
        AutomationProperties.SetAutomationId(refreshWeather,"RefreshRegionalWeather");
        refreshWeather.Click+=async(_,_)=>await _vm.RefreshRegionalWeatherAsync();
        var regionalHeader=new DockPanel();
        DockPanel.SetDock(refreshWeather,Dock.Right);regionalHeader.Children.Add(refreshWeather);
        regionalHeader.Children.Add(Stack(Text(T("Nhiệt độ khu vực — Tham khảo","Regional temperature — Reference only"),12,true),regional,regionalDetails));
        var locationInfo=Text(T("Nhiệt độ thời tiết theo địa chỉ công ty được dùng làm mặc định; hãy chỉnh lại nếu nhiệt độ nước thực tế khác.","Weather for the company address provides the default temperature; adjust it if the actual water temperature differs."),12,color:"MutedBrush");
        locationInfo.TextWrapping=TextWrapping.Wrap;
        var location=Card(Stack(regionalHeader,locationInfo));location.Padding=new Thickness(12);
        var hint=BoundText(nameof(_vm.TemperatureHint),12,"MutedBrush");hint.TextWrapping=TextWrapping.Wrap;
        // Three equal star columns, one for each weight card.
        var grid=new Grid{Margin=new Thickness(0,10,0,0)};for(int i=0;i<3;i++)grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Kept so the "New measurement" handler can return focus to the first weight field after
        // the form is reset.
        TextBox? dryWeightInput=null;
        // Each tuple is the lowercase capture letter, the bound property, the property describing
        // where the reading came from, the card title and its instruction. Capture gets the
        // lowercase letter, while automation ids use the uppercase one, such as "WeightA" and
        // "Capturea".
        var sources=new[]{("a","A","SourceA",T("Cân khô","Dry weight"),T("Cân vàng ngoài không khí, không ướt","Weigh dry gold in air, not wet")),("b","B","SourceB",T("Cân nền","Baseline"),T("Cốc nước + lưới, chưa có vàng","Water + mesh, no gold")),("c","C","SourceC",T("Cân ướt","Wet weight"),T("Cốc nước + Lưới + Vàng ngập trong nước","Water + mesh + gold immersed in water"))};
        for(int i=0;i<sources.Length;i++)
        {
            var (letter,path,source,title,hintText)=sources[i];
            // Weight fields use a large monospaced font so the digits line up across the three
            // cards.
            var input=Field(path,"Weight"+letter.ToUpperInvariant(),28);input.FontFamily=new FontFamily("Consolas");
            // The first card is the dry weight, so the loop always sets this before the page is
            // returned; that is why the later null-forgiving use is sound.
            if(i==0)dryWeightInput=input;
            var hintLabel=Text(hintText,12,false,"MutedBrush");hintLabel.MinHeight=34;
            // Only the first two cards get a right margin of 12, leaving gaps between columns but
            // none after the last column.
            var card=Card(Stack(Text(title,18,true),hintLabel,input,BoundText(source,11,"MutedBrush"),Button(T("Lấy từ cân","Capture from scale"),()=>_vm.Capture(letter),id:"Capture"+letter)),new Thickness(0,0,i<2?12:0,14));
            Grid.SetColumn(card,i);grid.Children.Add(card);
        }
        page.Children.Add(grid);
        // Saves the current result, then opens the print preview for the record that Save returns.
        var saveAndPrint=ResultButton(T("In kết quả","Print results"),()=>Preview(_vm.Save()));AutomationProperties.SetAutomationId(saveAndPrint,"PrintResults");
        // "New measurement" resets the view model, then scrolls the dry-weight box into view and
        // puts the caret at its start, ready for the next reading.
        page.Children.Add(Row(Button(T("Tính hàm lượng vàng","Calculate gold content"),_vm.CalculateAndSave,true,"Calculate"),saveAndPrint,Button(T("Đo mới","New measurement"),()=>{_vm.NewMeasurement();dryWeightInput!.BringIntoView();dryWeightInput.Focus();dryWeightInput.CaretIndex=0;},id:"NewMeasurement"),Button(T("Ví dụ","Example"),_vm.Example,id:"Example")));
        // Two equal columns: gold content on the left, and the conversion label with the
        // equivalent weight on the right.
        var results=new UniformGrid{Columns=2,Margin=new Thickness(0,8,0,8),ToolTip=T("Hàm lượng vàng và khối lượng quy đổi là ước tính theo mô hình vàng–bạc (Au–Ag).","Gold content and equivalent weight are estimates based on an Au–Ag alloy model.")};
        var goldLabel=Text(T("Hàm lượng vàng","Gold content"),16,true);goldLabel.FontWeight=FontWeights.Bold;
        results.Children.Add(Stack(goldLabel,BoundText(nameof(MainViewModel.Gold),44)));results.Children.Add(Stack(BoundText(nameof(MainViewModel.ConversionLabel),16),BoundText(nameof(MainViewModel.EquivalentWeight),44)));
        AutomationProperties.SetAutomationId(results,"MeasurementResults");
        page.Children.Add(Card(results));
        page.Children.Add(optionRow);
        page.Children.Add(hint);
        page.Children.Add(location);
        var notes=Text(T("Ghi chú:","Notes:"),13,true,"MutedBrush");notes.Margin=new Thickness(0,4,0,6);
        // StringFormat adds "- " in front of the bound hint so it matches the dash-led lines of
        // the model limits below.
        var resultHint=Text("",13);resultHint.SetBinding(TextBlock.TextProperty,new Binding(nameof(_vm.ResultHint)){StringFormat="- {0}"});
        var advice=BoundText(nameof(_vm.MeasurementAdvice),13,"MutedBrush");
        // ModelLimits returns a new TextBlock each time, which is required because one WPF element
        // can have only one parent and the guide page shows the limits as well.
        var limits=ModelLimits();
        // Styles the three note blocks the same way, overriding the size, weight and 5-unit bottom
        // margin that Text and BoundText set. A fixed line height keeps bound and static lines
        // evenly spaced.
        foreach(var line in new[]{resultHint,advice,limits}){
            line.FontFamily=new FontFamily("Segoe UI");
            line.FontSize=13;
            line.FontWeight=FontWeights.Normal;
            line.LineHeight=21;
            line.LineStackingStrategy=LineStackingStrategy.MaxHeight;
            line.Margin=new Thickness(0);
            line.TextWrapping=TextWrapping.Wrap;
            line.SetResourceReference(TextBlock.ForegroundProperty,"MutedBrush");
        }
        page.Children.Add(Stack(notes,resultHint,advice,limits));
        return page;
    }

    /// <summary>
    /// Static list of the limits of the density model, in both languages and picked through T. It
    /// is wrapped so the long lines fit the page width.
    /// </summary>
    private TextBlock ModelLimits()=>Text(T(
"""
- Chỉ tham khảo cho mẫu đặc, đồng nhất.
- Hàm lượng vàng được ước tính theo mô hình Au–Ag, giả định mẫu chỉ gồm vàng và bạc.
- Vàng 18K/14K/10K có Cu, Zn hoặc kim loại khác có thể sai lệch đáng kể; một mật độ không xác định duy nhất %Au.
- Phương pháp tỷ trọng không phát hiện được lõi vonfram có mật độ gần vàng, không xác nhận vàng thật.
- Mẫu rỗng, gắn đá hoặc có bọt khí không phù hợp.
""",
"""
- For reference with solid, homogeneous samples.
- Gold content is estimated using an Au–Ag model, assuming only gold and silver.
- Cu, Zn or other metals in 18K/14K/10K gold can cause substantial error; one density cannot uniquely determine gold content.
- Density testing cannot detect a tungsten core with density close to gold and cannot authenticate gold.
- Hollow samples, stones and trapped bubbles are unsuitable.
"""),13,false,"MutedBrush").Also(t=>t.TextWrapping=TextWrapping.Wrap);
    private UIElement Metric(string label,string property)=>Stack(Text(label,11,color:"MutedBrush"),BoundText(property,21));
    /// <summary>
    /// Opens the receipt preview as a modal dialog owned by this window, passing the record, the
    /// current settings and the repository.
    /// </summary>
    private void Preview(MeasurementRecord record)=>new PrintPreviewWindow(record,_vm.Settings,_vm.Repository){Owner=this}.ShowDialog();
    /// <summary>
    /// Builds the history page: a search box, a read-only grid of saved measurements, and actions
    /// that work on the selected row. The grid is filled once when the page is built and again on
    /// Search or Refresh.
    /// </summary>
    private UIElement HistoryPage()
    {
        var page=Stack(Text(T("Lịch sử cân","Measurement history"),28,true),Text(T("Dữ liệu gốc và thông tin công ty được giữ theo từng phiếu.","Original readings and company information are saved with each record."),14,color:"MutedBrush"));
        var search=new TextBox{MinWidth=250,Margin=new Thickness(0,0,10,0)};AutomationProperties.SetAutomationId(search,"HistorySearch");
        var grid=new DataGrid{AutoGenerateColumns=false,Height=430,Margin=new Thickness(0,12,0,12)};
        // Local helper that adds a fixed-width text column bound to a HistoryRow property.
        void Col(string title,string path,double width)=>grid.Columns.Add(new DataGridTextColumn{Header=title,Binding=new Binding(path),Width=width});
        Col(T("Ngày giờ cân","Weighed at"),nameof(HistoryRow.Date),150);Col(T("Mã mẫu","Sample"),nameof(HistoryRow.Sample),110);
        Col(T("Cân khô","Dry weight"),nameof(HistoryRow.A),90);Col(T("Cân nền","Baseline"),nameof(HistoryRow.B),90);
        Col(T("Cân ướt","Wet weight"),nameof(HistoryRow.C),90);Col(T("Đơn vị","Unit"),nameof(HistoryRow.Unit),65);
        Col(T("Tỷ trọng","Rel. density"),nameof(HistoryRow.S),100);Col(T("Quy đổi","Target"),nameof(HistoryRow.Conversion),95);
        Col(T("Giá trị quy đổi","Equivalent weight"),nameof(HistoryRow.EquivalentWeight),130);
        // Asks the repository for records matching the search text and projects each into display
        // strings. Dates always use day/month/year with a 24-hour time. The three weights,
        // relative density and equivalent weight use the view model's formatting with 3 decimals.
        void Refresh()=>grid.ItemsSource=_vm.Repository.List(search.Text).Select(m=>new HistoryRow(
            m,
            m.MeasuredAt.ToString("dd/MM/yyyy HH:mm"),
            m.SampleCode,
            _vm.Format(m.Input.DryWeight,3),
            _vm.Format(m.Input.SuspendedWeight,3),
            _vm.Format(m.Input.LoadedWeight,3),
            m.Input.Unit,
            _vm.Format(m.Result.RelativeDensity,3),
            m.Input.EstimateAuAg&&m.Input.ConvertWeight?m.Input.ConversionPercent.ToString("0.############################",_vm.Culture)+"%":T("Không quy đổi","No conversion"),
            _vm.Format(m.Result.EquivalentWeight,3))).ToList();
        // Returns the record behind the selected row. With no selection it throws, and Guard then
        // shows the "select a measurement" text in the status bar and in a warning box.
        MeasurementRecord Selected()=>(grid.SelectedItem as HistoryRow)?.Record??throw new InvalidOperationException(T("Chọn một phiên đo.","Select a measurement."));
        // Search and Refresh both re-run the same query with the current box text.
        page.Children.Add(Row(search,Button(T("Tìm kiếm","Search"),Refresh),Button(T("Làm mới","Refresh"),Refresh)));page.Children.Add(grid);
        // Reuse copies the record's readings into the view model and then switches to the
        // measurement page so they are visible.
        page.Children.Add(Row(Button(T("Xem phiếu / In lại","Preview / Reprint"),()=>Preview(Selected()),true),
            Button(T("Dùng lại số đo","Reuse readings"),()=>{_vm.Reuse(Selected());ShowPage(0);}),
            Button(T("Xuất CSV","Export CSV"),()=>{var d=new SaveFileDialog{Filter="CSV (*.csv)|*.csv",FileName="AquaGold-"+DateTime.Now.ToString("yyyyMMdd")+".csv"};if(d.ShowDialog(this)==true){CsvExportService.Export(d.FileName,_vm.Repository.List(search.Text));_vm.Status=T("Đã xuất CSV.","CSV exported.");}}),
            Button(T("Xóa bản ghi","Delete record"),()=>{var r=Selected();if(MessageBox.Show(this,T("Xóa bản ghi ","Delete record ")+r.ReceiptNumber+"?","SELRIREN AquaGold",MessageBoxButton.YesNo,MessageBoxImage.Warning)==MessageBoxResult.Yes){_vm.Repository.Delete(r.Id);Refresh();}})));
        // The grid is filled when the page is built, with an empty search when the page is first
        // opened.
        Refresh();return page;
    }
    /// <summary>
    /// Builds the settings page: the company profile, receipt printing options, and buttons to save
    /// settings and back up or restore history. Edits bind straight into the settings object; they
    /// are written to disk only by "Save settings" or by actions that save themselves.
    /// </summary>
    private UIElement SettingsPage()
    {
        var page=Stack(Text(T("Cài đặt","Settings"),28,true),Text(T("Thông tin công ty dùng cho các phiếu mới. Phiếu đã lưu giữ nguyên thông tin gốc.","Company information applies to new records. Saved receipts retain their original details."),14,color:"MutedBrush"));
        var company=Stack(Text(T("Thông tin công ty","Company profile"),20,true));
        var namePanel=new StackPanel();AddField(namePanel,T("Tên công ty","Company name"),"Settings.Company.Name",id:"CompanyName");
        var taxPanel=new StackPanel();
        AddField(taxPanel,T("Mã số thuế","Tax ID"),"Settings.Company.TaxId",id:"CompanyTax");
        var addressPanel=new StackPanel();
        AddField(addressPanel,T("Địa chỉ","Address"),"Settings.Company.Address",id:"CompanyAddress");addressPanel.ToolTip=T("Địa chỉ cũng dùng để lấy thời tiết khu vực. Ghi rõ phường/xã, quận/huyện hoặc thành phố và tỉnh; phân cách bằng dấu phẩy.","This address also determines regional weather. Include ward, district/city and province, separated by commas.");
        var phonePanel=new StackPanel();
        AddField(phonePanel,T("Điện thoại","Phone"),"Settings.Company.Phone",id:"CompanyPhone");
        // Four panels fill a two-by-two grid: name and tax id on the first row, address and phone
        // on the second. The first column is then made twice as wide as the third so the longer
        // name and address fit.
        var grid=TwoColumns(namePanel,taxPanel,addressPanel,phonePanel);grid.ColumnDefinitions[0].Width=new GridLength(2,GridUnitType.Star);company.Children.Add(grid);
        // The file size is checked before reading, and anything over 2,000,000 bytes throws, so
        // Guard shows a warning. The image is stored as Base64 in the in-memory settings, and the
        // status text reminds the user that nothing is persisted until settings are saved.
        company.Children.Add(Row(Button(T("Chọn logo","Choose logo"),()=>{var d=new OpenFileDialog{Filter="Image (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"};if(d.ShowDialog(this)==true){if(new FileInfo(d.FileName).Length>2_000_000)throw new InvalidOperationException(T("Logo tối đa 2 MB.","Logo must be at most 2 MB."));_vm.Settings.Company.LogoBase64=Convert.ToBase64String(File.ReadAllBytes(d.FileName));_vm.Status=T("Đã chọn logo. Bấm Lưu cài đặt.","Logo selected. Save settings to keep it.");}}),Button(T("Bỏ logo","Remove logo"),()=>{_vm.Settings.Company.LogoBase64=null;_vm.Status=T("Đã bỏ logo; bấm Lưu.","Logo removed; save settings.");})));
        page.Children.Add(Card(company));
        var print=Stack(Text(T("In phiếu","Printing"),20,true));
        // A fixed pick list, so the receipt language can only be one of the two listed codes.
        var languagePanel=new StackPanel();AddPick(languagePanel,T("Ngôn ngữ phiếu","Receipt language"),"Settings.PrintLanguage",["vi","en"]);
        var paperPanel=new StackPanel();
        var paperPick=AddPick(paperPanel,T("Khổ giấy ưu tiên","Preferred paper"),"Settings.Paper",ReceiptPaper.Options);
        AutomationProperties.SetAutomationId(paperPick,"PreferredPaper");
        print.Children.Add(TwoColumns(languagePanel,paperPanel));
        var widthPanel=new StackPanel();
        AddField(widthPanel,T("Chiều rộng (mm)","Width (mm)"),"Settings.CustomPaperWidthMm",id:"CustomPaperWidthSettings");
        var heightPanel=new StackPanel();
        AddField(heightPanel,T("Chiều cao (mm)","Height (mm)"),"Settings.CustomPaperHeightMm",id:"CustomPaperHeightSettings");
        var customSize=TwoColumns(widthPanel,heightPanel);
        // The custom width and height fields are shown only while the preferred paper is "CUSTOM".
        // The initial state comes from the settings, and later changes come from the picker's
        // selection handler.
        customSize.Visibility=_vm.Settings.Paper=="CUSTOM"?Visibility.Visible:Visibility.Collapsed;
        AutomationProperties.SetAutomationId(customSize,"CustomPaperSettings");
        paperPick.SelectionChanged+=(_,_)=>customSize.Visibility=paperPick.SelectedItem as string=="CUSTOM"?Visibility.Visible:Visibility.Collapsed;
        print.Children.Add(customSize);
        AddField(print,T("Tên máy in ưu tiên (để trống dùng mặc định Windows)","Preferred printer name (blank for Windows default)"),"Settings.PreferredPrinter",id:"PreferredPrinter");
        print.Children.Add(Text(T("Phiếu luôn nền trắng, kể cả khi app dùng Dark. Chọn máy in và số bản ở hộp thoại In.","Receipts always use a white background, including in Dark mode. Choose the printer and copies in the Print dialog."),12,color:"MutedBrush"));
        page.Children.Add(Card(print));
        // Before saving, the whole window's visual tree is searched for binding validation errors,
        // such as a text the paper size fields could not convert. If one is found, nothing is
        // saved and Guard reports it.
        page.Children.Add(Row(Button(T("Lưu cài đặt","Save settings"),()=>{if(HasValidationErrors(this))throw new InvalidOperationException(T("Kiểm tra trường đang báo lỗi.","Check invalid fields."));_vm.SaveSettings();},true,"SaveSettings"),
            Button(T("Sao lưu lịch sử","Back up history"),()=>{var d=new SaveFileDialog{Filter="SQLite (*.db)|*.db",FileName="AquaGold-backup-"+DateTime.Now.ToString("yyyyMMddHHmm")+".db"};if(d.ShowDialog(this)==true){_vm.Repository.Backup(d.FileName);_vm.Status=T("Đã sao lưu lịch sử.","History backed up.");}}),
            Button(T("Khôi phục lịch sử","Restore history"),()=>{var d=new OpenFileDialog{Filter="SQLite (*.db)|*.db"};if(d.ShowDialog(this)==true&&MessageBox.Show(this,T("Thay lịch sử hiện tại bằng bản sao lưu? Một bản dự phòng sẽ được giữ lại.","Replace current history with the backup? A recovery copy will be retained."),"SELRIREN AquaGold",MessageBoxButton.YesNo,MessageBoxImage.Warning)==MessageBoxResult.Yes){_vm.Repository.Restore(d.FileName);_vm.NewMeasurement();_vm.Status=T("Đã khôi phục lịch sử.","History restored.");}})));
        page.Children.Add(Text(T("Thư mục dữ liệu: ","Data folder: ")+_vm.Store.DirectoryPath,12,color:"MutedBrush"));
        return page;
    }
    /// <summary>
    /// Adds a bold caption above a bound Field into the given panel.
    /// </summary>
    private void AddField(Panel p,string label,string path,string id,bool multiline=false){p.Children.Add(Text(label,12,true));p.Children.Add(Field(path,id,multiline:multiline));}
    /// <summary>
    /// Adds a captioned combo box to the panel and returns it so callers can hook events or set
    /// ids. The values are copied into a list when the box is created.
    /// </summary>
    private ComboBox AddPick(Panel p,string label,string path,IEnumerable<string> values,bool editable=false)
    {
        p.Children.Add(Text(label,12,true));
        var combo=new ComboBox{ItemsSource=values.ToList(),IsEditable=editable,Margin=new Thickness(0,0,0,12)};
        // An editable combo binds its free text, so typed values that are not in the list are
        // kept. A fixed combo binds SelectedItem, which accepts only listed values.
        combo.SetBinding(editable?ComboBox.TextProperty:Selector.SelectedItemProperty,new Binding(path){Mode=BindingMode.TwoWay,UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged});p.Children.Add(combo);return combo;
    }
    /// <summary>
    /// Lays groups out two per row across three columns, the middle one a 16-unit gutter. Group i
    /// goes to row i/2 and column (i%2)*2. With five groups, the fifth lands alone in row 2, column
    /// 0.
    /// </summary>
    private static Grid TwoColumns(params UIElement[] groups)
    {
        var grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(16)});grid.ColumnDefinitions.Add(new ColumnDefinition());
        for(int i=0;i<groups.Length;i++)
        {
            // A new auto-height row starts at every even index, so the row count is the group
            // count divided by two, rounded up.
            if(i%2==0)grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            Grid.SetRow(groups[i],i/2);Grid.SetColumn(groups[i],(i%2)*2);grid.Children.Add(groups[i]);
        }
        return grid;
    }
    /// <summary>
    /// Depth-first search of the visual tree that stops at the first element with a validation
    /// error. It sees only elements in the visual tree, so it checks the page being shown and the
    /// shell around it.
    /// </summary>
    private static bool HasValidationErrors(DependencyObject parent)
    {
        if(Validation.GetHasError(parent))return true;
        for(int i=0;i<System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);i++)
            if(HasValidationErrors(System.Windows.Media.VisualTreeHelper.GetChild(parent,i)))return true;
        return false;
    }
    /// <summary>
    /// Builds the scale page: live reading and status, the simulator, serial-port settings, the TCP
    /// target, the ASCII protocol profile, and the raw log of received data. Most fields bind
    /// directly into the scale profile held in settings.
    /// </summary>
    private UIElement DevicesPage()
    {
        // Local helper that wraps one captioned field in its own panel so it can be placed as a
        // TwoColumns cell.
        StackPanel Input(string label,string path,string id){var p=new StackPanel();AddField(p,label,path,id);return p;}
        var page=Stack(Text(T("Kết nối cân","Scale connection"),28,true),Text(T("COM / RS-232 / USB tạo COM, TCP ASCII và cân giả lập. Cần profile đúng model cân.","COM / RS-232 / USB serial, ASCII TCP and simulator. A matching device protocol profile is required."),14,color:"MutedBrush"));
        page.Children.Add(Card(Stack(BoundText(nameof(_vm.ConnectionStatus),15),BoundText(nameof(_vm.LiveValue),38),BoundText(nameof(_vm.LiveStatus),13,"MutedBrush"))));
        var sim=Stack(Text(T("Cân giả lập","Simulator"),20,true),Text(T("Dùng để thử a=100, b=500, c=506.25. Sửa số rồi chốt từng trường ở trang Đo.","Try a=100, b=500, c=506.25. Change the value, then capture each field on Measurement."),12,color:"MutedBrush"));
        // Each simulator field uses its property name as its automation id.
        sim.Children.Add(TwoColumns(Input(T("Số cân phát ra","Emitted reading"),nameof(_vm.SimulatorValue),nameof(_vm.SimulatorValue)),Input(T("Đơn vị phát ra","Emitted unit"),nameof(_vm.SimulatorUnit),nameof(_vm.SimulatorUnit))));
        sim.Children.Add(Row(Button(T("Bật giả lập","Start simulator"),_vm.StartSimulator,true,nameof(_vm.StartSimulator)),Button(T("Ngắt kết nối","Disconnect"),_vm.Disconnect)));
        page.Children.Add(Card(sim));
        var port=Stack(Text("COM / RS-232",20,true));
        // Port names are read when the page is built. DefaultIfEmpty supplies "COM1" when none
        // exist, and the combo is editable so a port name can be typed. Parity and handshake list
        // every enum name, while stop bits offer three values.
        port.Children.Add(TwoColumns(PickField(T("Cổng COM","COM port"),"Settings.Scale.PortName",SerialPort.GetPortNames().DefaultIfEmpty("COM1"),true),Input("Baud rate","Settings.Scale.BaudRate","BaudRate"),Input("Data bits","Settings.Scale.DataBits","DataBits"),PickField("Parity","Settings.Scale.Parity",Enum.GetNames<Parity>()),PickField("Stop bits","Settings.Scale.StopBits",["One","Two","OnePointFive"]),PickField("Handshake","Settings.Scale.Handshake",Enum.GetNames<Handshake>())));
        var dtr=new CheckBox{Content="DTR"};dtr.SetBinding(ToggleButton.IsCheckedProperty,new Binding("Settings.Scale.DtrEnable"){Mode=BindingMode.TwoWay});
        var rts=new CheckBox{Content="RTS"};rts.SetBinding(ToggleButton.IsCheckedProperty,new Binding("Settings.Scale.RtsEnable"){Mode=BindingMode.TwoWay});
        port.Children.Add(Row(dtr,rts));
        // Validation errors are checked before connecting and raise the InvalidProfile code, which
        // Guard shows only in the status bar. The connection itself runs in GuardAsync, which
        // handles its own errors and disables the window until it finishes.
        var connectCom=Button(T("Kết nối COM","Connect COM"),()=>{if(HasValidationErrors(this))throw new MeasurementException("InvalidProfile");GuardAsync(_vm.ConnectSerialAsync);},true);
        // Rebuilding the devices page calls GetPortNames again, which refreshes the port list.
        port.Children.Add(Row(connectCom,Button(T("Làm mới cổng","Refresh ports"),()=>ShowPage(2))));
        page.Children.Add(Card(port));
        var tcp=Stack(Text("TCP / IP",20,true));
        tcp.Children.Add(TwoColumns(Input(T("Địa chỉ thiết bị","Device host"),nameof(_vm.TcpHost),nameof(_vm.TcpHost)),Input(T("Cổng TCP","TCP port"),nameof(_vm.TcpPort),nameof(_vm.TcpPort))));
        // Host and port are view-model properties rather than profile settings.
        tcp.Children.Add(Button(T("Kết nối TCP","Connect TCP"),()=>GuardAsync(_vm.ConnectTcpAsync)));
        page.Children.Add(Card(tcp));
        var profile=Stack(Text(T("Profile ASCII","ASCII protocol profile"),20,true));
        profile.Children.Add(TwoColumns(Input(T("Tên profile","Profile name"),"Settings.Scale.Name","ProfileName"),Input(T("Kết thúc frame (\\r\\n, \\n…)","Frame terminator (\\r\\n, \\n…)"),"Settings.Scale.Terminator","Terminator"),PickField(T("Dấu thập phân nguồn","Source decimal separator"),"Settings.Scale.DecimalSeparator",[".",","]),Input(T("Đơn vị nguồn nếu frame không có nhãn","Source unit if frame omits it"),"Settings.Scale.DefaultUnit","DefaultUnit")));
        // Multiline field for the pattern that parses each frame; its caption asks for named
        // groups called value, unit and status.
        AddField(profile,T("Regex: nhóm value, unit, status","Regex: value, unit, status groups"),"Settings.Scale.Pattern",multiline:true,id:"ProtocolPattern");
        profile.Children.Add(TwoColumns(Input(T("Token ổn định","Stable token"),"Settings.Scale.StableToken","StableToken"),Input(T("Token chưa ổn định","Unstable token"),"Settings.Scale.UnstableToken","UnstableToken"),Input(T("Thời gian số cân còn mới (ms)","Reading freshness (ms)"),"Settings.Scale.StaleAfterMs","StaleAfter")));
        // Saving is refused with the InvalidProfile code while any field shows a validation error.
        profile.Children.Add(Row(Button(T("Lưu profile","Save profile"),()=>{if(HasValidationErrors(this))throw new MeasurementException("InvalidProfile");_vm.SaveSettings();}),
            Button(T("Xuất profile JSON","Export JSON profile"),()=>{var d=new SaveFileDialog{Filter="JSON (*.json)|*.json",FileName="scale-profile.json"};if(d.ShowDialog(this)==true){_vm.Settings.Scale.Validate();File.WriteAllText(d.FileName,System.Text.Json.JsonSerializer.Serialize(_vm.Settings.Scale,SettingsStore.Json));}}),
            Button(T("Nhập profile JSON","Import JSON profile"),()=>{var d=new OpenFileDialog{Filter="JSON (*.json)|*.json"};if(d.ShowDialog(this)==true){if(new FileInfo(d.FileName).Length>65536)throw new MeasurementException("InvalidProfile");var p=System.Text.Json.JsonSerializer.Deserialize<ScaleProfile>(File.ReadAllText(d.FileName))??throw new MeasurementException("InvalidProfile");p.Validate();_vm.Disconnect();_vm.Settings.Scale=p;_vm.SaveSettings();ShowPage(2);}})));
        page.Children.Add(Card(profile));
        // One-way binding, because the box is read-only and only displays the view model's raw
        // log.
        var raw=new TextBox{IsReadOnly=true,Height=180,TextWrapping=TextWrapping.NoWrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,FontFamily=new FontFamily("Consolas"),FontSize=11};raw.SetBinding(TextBox.TextProperty,new Binding(nameof(_vm.RawLog)){Mode=BindingMode.OneWay});
        page.Children.Add(Card(Stack(Text(T("Dữ liệu thô (tối đa 250 dòng)","Raw data (up to 250 lines)"),14,true),raw)));return page;
    }
    /// <summary>
    /// Wraps one captioned combo box in its own panel so it can be a TwoColumns cell.
    /// </summary>
    private StackPanel PickField(string label,string path,IEnumerable<string> values,bool editable=false){var p=new StackPanel();AddPick(p,label,path,values,editable);return p;}
    /// <summary>
    /// Builds the guide page: the weighing steps, data source credits, the model limits, the view
    /// model's current advice and a note on supported scale protocols. Only the advice text is
    /// bound; the rest is fixed for the current language.
    /// </summary>
    private UIElement HelpPage()
    {
        var page=Stack(Text(T("Hướng dẫn cân","Weighing guide"),28,true));
        var text="""
1. Cân vàng khô ngoài không khí → nhập hoặc chốt a.

2. Đặt cốc nước lên cân. Lưới ngập nước, được gắn trục cố định ở ngoài cân. Lưới không chạm cốc → chốt b. Không bắt buộc b=0.

3. Đặt vàng lên lưới, ngập hoàn toàn. Giữ nguyên nước và zero/tare, không để vàng/lưới chạm cốc → chốt c.

4. Bấm Tính hàm lượng vàng. App tính S=a/(c−b), ước tính hàm lượng và tự động lưu kết quả. a,b,c cùng đơn vị g, chỉ hay đơn vị khối lượng khác.

5. Chọn Quy đổi: mặc định 95%, có thể chọn Không quy đổi hoặc nhập phần trăm khác. Khối lượng quy đổi = a × tỷ lệ Au / (phần trăm / 100), theo giả thiết mẫu chỉ gồm vàng và bạc (Au–Ag).

6. Lưu thông tin công ty trong Cài đặt. Sau khi tính, bấm In kết quả để xem phiếu và chọn máy in.

Lưu ý: loại bọt khí, tránh rung và lưới võng. Số cân live không tự thay số đã chốt. Sửa/chốt lại b sẽ xóa c để tránh dùng sai nền. Không thể xác định chính xác thành phần hợp kim nhiều kim loại chỉ từ tỷ trọng.
""";
        var english="""
1. Weigh the dry gold sample in air → enter or capture a.

2. Place the water beaker on the balance. Fully immerse the mesh on an independent external support. The mesh must not touch the beaker → capture b. It need not be zero.

3. Place gold on the mesh and fully immerse it. Keep water and zero/tare unchanged; gold and mesh must not touch the beaker → capture c.

4. Click Calculate gold content. The app computes S=a/(c−b), estimates gold content and saves the result automatically. Use one common mass unit for all three readings.

5. Choose Conversion: 95% by default, No conversion, or enter another percentage. Equivalent weight = a × Au fraction / (percentage / 100), assuming an Au–Ag alloy.

6. Save company details in Settings. After calculating, click Print results to preview the receipt and choose a printer.

Remove air bubbles and avoid vibrations or mesh deflection. Live readings do not overwrite captured values. Editing or recapturing b clears c to prevent a baseline mismatch. Density alone cannot uniquely identify an alloy with multiple unknown metals.
""";
        // Both language versions are written inline, and T picks one when the page is built.
        page.Children.Add(Card(Text(T(text,english),15)));
        var credit=Text("",12,color:"MutedBrush");
        // Appends a hyperlink to the credit line. Outside a navigation host a Hyperlink only
        // raises RequestNavigate, so the handler itself opens the address with shell execute,
        // which hands it to the default browser, and marks the event handled.
        void Link(string label,string url)
        {
            var link=new Hyperlink(new Run(label)){NavigateUri=new Uri(url)};
            link.RequestNavigate+=(_,a)=>{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(a.Uri.AbsoluteUri){UseShellExecute=true});a.Handled=true;};
            credit.Inlines.Add(link);
        }
        credit.TextWrapping=TextWrapping.Wrap;
        Link("MET Norway","https://www.met.no/en");credit.Inlines.Add(" · ");
        Link("CC BY 4.0","https://creativecommons.org/licenses/by/4.0/");credit.Inlines.Add(" · ");
        Link("Photon / OpenStreetMap","https://www.openstreetmap.org/copyright");
        page.Children.Add(Card(Stack(Text(T("Nguồn dữ liệu thời tiết và địa chỉ","Weather and address data sources"),14,true),credit)));
        // A new limits block, because the measurement page creates its own instance.
        page.Children.Add(Card(ModelLimits()));
        var advice=BoundText(nameof(_vm.MeasurementAdvice),14,"MutedBrush");advice.TextWrapping=TextWrapping.Wrap;
        page.Children.Add(Card(advice));
        page.Children.Add(Card(Text(T("Kết nối cân thật cần đúng tài liệu giao thức. Bản này đọc ASCII liên tục, không gửi lệnh tare/zero/calibration. Cân cần lệnh đọc hoặc giao thức nhị phân phải có adapter được kiểm tra riêng.","A real scale requires a matching protocol. This version reads continuous ASCII and sends no tare/zero/calibration commands. Scales requiring polling commands or binary protocols need a separately verified adapter."),14,color:"MutedBrush")));
        return page;
    }
    /// <summary>
    /// One history grid row: the display strings for each column plus the original record, so the
    /// preview, reuse and delete actions work on the stored data rather than on the formatted text.
    /// </summary>
    private sealed record HistoryRow(
        MeasurementRecord Record,
        string Date,
        string Sample,
        string A,
        string B,
        string C,
        string Unit,
        string S,
        string Conversion,
        string EquivalentWeight);
}
/// <summary>
/// Runs an action on a value and returns the same value, so factory expressions can set properties
/// or resource references inline. Being file-scoped, it can be used only in this file.
/// </summary>
file static class ShellExtensions{public static T Also<T>(this T value,Action<T> action){action(value);return value;}}
