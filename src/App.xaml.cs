/*
 * Starts the WPF app in one of two modes chosen from the command-line arguments. Normally it shows
 * the main window bound to a MainViewModel, restores the session once the window loads and
 * disposes the view model when it closes. With "--render-preview <dir>" it lays out the window
 * content without showing it, saves one PNG per page and exits with code 0 or 1. AsyncCommand lets
 * only one async run go at a time. EngineInstaller downloads two archives in turn, checks each
 * SHA-256 against a fixed value and copies chosen entries into an engine folder beside the app.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Net.Http;
using System.Security.Cryptography;
using System.IO.Compression;

namespace FenriVan.Desktop;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var vm = new MainViewModel();
        if (e.Args.Contains("--account"))
        {
            // "--account" may appear anywhere in the arguments, and navigating before the window
            // is built makes it open on that page.
            vm.Navigate("Mon compte");
        }
        var window = new MainWindow { DataContext = vm };
        if (e.Args.Length == 2 && e.Args[0] == "--render-preview")
        {
            // The window is never shown in this mode, so the app stays alive until Shutdown is
            // called.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                var directory = System.IO.Path.GetFullPath(e.Args[1]);
                System.IO.Directory.CreateDirectory(directory);
                var content = (FrameworkElement)window.Content;
                foreach (var item in new[] { (Page: "Connexion", Image: "dashboard"), (Page: "Destinations", Image: "locations"), (Page: "Mon compte", Image: "account"), (Page: "Paramètres", Image: "settings") })
                {
                    vm.Navigate(item.Page);
                    // Flushing work at DataBind priority lets bindings pick up the page change
                    // before measuring.
                    Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.DataBind);
                    // Width is fixed at 420 and height is unbounded, so each image is as tall as
                    // its page needs.
                    content.Measure(new Size(420, double.PositiveInfinity));
                    var size = content.DesiredSize;
                    content.Arrange(new System.Windows.Rect(new Point(0, 0), size));
                    content.UpdateLayout();
                    // Waiting for ContextIdle lets queued layout and render work finish before
                    // capture.
                    Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                    // At 96 DPI one device-independent unit is one pixel, and fractional sizes are
                    // truncated.
                    var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)content.ActualWidth, (int)content.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    bitmap.Render(content);
                    var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                    using var file = System.IO.File.Create(System.IO.Path.Combine(directory, item.Image + ".png"));
                    encoder.Save(file);
                }
                System.IO.File.WriteAllText(System.IO.Path.Combine(directory, "render-ok.txt"), "Four WPF views rendered successfully.");
                Shutdown(0);
            }
            catch (Exception ex)
            {
                // Failure leaves the exception text in the output folder, and the finally block
                // disposes the view model on both paths.
                System.IO.File.WriteAllText(System.IO.Path.Combine(e.Args[1], "render-error.txt"), ex.ToString());
                Shutdown(1);
            }
            finally
            {
                vm.Dispose();
            }
            return;
        }
        window.Closed += (_, _) => vm.Dispose();
        window.Loaded += async (_, _) => await vm.RestoreSessionAsync();
        window.Show();
    }
}

/// <summary>Delegated command implementation for WPF bindings.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> execute;
    public RelayCommand(Action<object?> execute) => this.execute = execute;
    /// <summary>
    /// The accessors are empty, so the event is never raised and bound controls stay enabled.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => execute(parameter);
}

/// <summary>WPF command that prevents duplicate clicks during a long operation.</summary>
public sealed class AsyncCommand : ICommand
{
    private readonly Func<Task> execute;
    private readonly Action<Exception> onError;
    private readonly Action? onRepeat;
    private bool running;
    public AsyncCommand(Func<Task> execute, Action<Exception> onError, Action? onRepeat = null)
    {
        this.execute = execute;
        this.onError = onError;
        this.onRepeat = onRepeat;
    }
    public event EventHandler? CanExecuteChanged;
    /// <summary>
    /// Without onRepeat, controls are disabled during a run; with it they stay enabled and a repeat
    /// click goes to onRepeat.
    /// </summary>
    public bool CanExecute(object? parameter) => !running || onRepeat is not null;
    public async void Execute(object? parameter)
    {
        if (running) { onRepeat?.Invoke(); return; }
        running = true;
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        // Exceptions go to onError instead of escaping async void, and finally clears running even
        // after a failure.
        try { await execute(); }
        catch (Exception ex) { onError(ex); }
        finally { running = false; CanExecuteChanged?.Invoke(this, EventArgs.Empty); }
    }
}
static class EngineInstaller
{
    /// <summary>The tunnel starts the engine from here, so both read this one path.</summary>
    public static string Folder { get; } = System.IO.Path.Combine(AppContext.BaseDirectory, "engine");
    public static async Task InstallAsync(CancellationToken cancellation = default)
    {
        // This check runs before any folder is created or download started.
        if (System.Runtime.InteropServices.RuntimeInformation.OSArchitecture != System.Runtime.InteropServices.Architecture.X64)
        {
            throw new InvalidOperationException("Cette bêta prend en charge Windows x64 uniquement.");
        }
        var destination = Folder;
        Directory.CreateDirectory(destination);
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        // If the first archive fails, the second is never fetched.
        await Extract(client, destination, "https://github.com/SagerNet/sing-box/releases/download/v1.14.4/sing-box-1.14.4-windows-amd64.zip", "99185D75D314A07DBBA4A130C8AD986CBEB629A07927975636B341CA61F991DF",
            new() { ["sing-box-1.14.4-windows-amd64/sing-box.exe"] = "sing-box.exe", ["sing-box-1.14.4-windows-amd64/LICENSE"] = "sing-box-LICENSE.txt" }, cancellation);
        await Extract(client, destination, "https://www.wintun.net/builds/wintun-0.14.1.zip", "07C256185D6EE3652E09FA55C0B673E2624B565E02C4B9091C79CA7D2F24EF51",
            new() { ["wintun/bin/amd64/wintun.dll"] = "wintun.dll", ["wintun/LICENSE.txt"] = "wintun-LICENSE.txt" }, cancellation);
    }
    private static async Task Extract(HttpClient client, string destination, string url, string checksum, Dictionary<string, string> files, CancellationToken cancellation)
    {
        // A random name avoids clashing with files in the engine folder, and the finally block
        // deletes it on success, failure or cancellation.
        var archive = System.IO.Path.Combine(destination, Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation))
            {
                response.EnsureSuccessStatusCode();
                await using (var output = File.Create(archive)) await response.Content.CopyToAsync(output, cancellation);
            }
            using (var check = File.OpenRead(archive))
            {
                // ToHexString yields uppercase hex and the comparison is exact, so checksum must
                // be uppercase.
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(check));
                // A mismatch throws before the zip is opened, so nothing is extracted from it.
                if (hash != checksum) throw new IOException("Le téléchargement ne correspond pas à la version officielle attendue.");
            }
            using var zip = ZipFile.OpenRead(archive);
            foreach (var pair in files)
                (zip.GetEntry(pair.Key) ?? throw new IOException("Archive du moteur incomplète.")).ExtractToFile(System.IO.Path.Combine(destination, pair.Value), true);
        }
        finally
        {
            if (File.Exists(archive)) File.Delete(archive);
        }
    }
}
