/*
 * Starts the app by picking a data directory, building the view model and shell window, and
 * installing a handler that logs unhandled UI-thread exceptions and keeps the app running; if
 * setup throws, it reports the error and exits.
 */
using System;
using System.IO;
using System.Windows;
using RalsaTec.Core;

namespace RalsaTec.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var data = PortablePaths.DataDirectory(AppContext.BaseDirectory);
        var argIndex = Array.IndexOf(e.Args, "--data-dir");
        // The override applies only when a value follows the flag, and a relative path resolves
        // against the current directory.
        if (argIndex >= 0 && argIndex + 1 < e.Args.Length) data = Path.GetFullPath(e.Args[argIndex + 1]);
        try
        {
            var vm = new MainViewModel(data, Dispatcher);
            var window = new ShellWindow(vm);
            MainWindow = window;
            window.Show();
            if (vm.Store.LoadWarning != null) vm.Status = vm.T("Cài đặt lỗi được giữ lại tại: ", "Invalid settings preserved at: ") + vm.Store.LoadWarning;
            // Registered after the window is shown, so earlier failures reach the catch below
            // instead.
            DispatcherUnhandledException += (_, args) =>
            {
                // An IOException while logging is swallowed so the message box still appears.
                try { File.AppendAllText(Path.Combine(data, "errors.log"), DateTimeOffset.Now + " " + args.Exception + Environment.NewLine); } catch (IOException) { }
                MessageBox.Show(window, vm.T("Có lỗi khi thực hiện. Chi tiết: ", "The action failed. Details: ") + args.Exception.Message, "SELRIREN AquaGold", MessageBoxButton.OK, MessageBoxImage.Warning);
                args.Handled = true;
            };
        }
        catch (Exception ex)
        {
            MessageBox.Show("Không thể mở / Unable to open SELRIREN AquaGold:\n" + ex.Message, "SELRIREN AquaGold", MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 1 signals failed startup.
            Shutdown(1);
        }
    }
}
