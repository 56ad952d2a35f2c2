using System;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace PelreVio;

/// <summary>
/// Single-instance + telrano:// link routing. The first instance owns a pipe; a
/// second launch hands it the link (or just asks it to show itself) and exits.
/// </summary>
public partial class App : Application
{
    private const string PipeName = "PelreVioLauncher";
    private Mutex? single;

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Never let a font failure here stop the launcher.
        try { Resources["DisplayFont"] = new FontFamily(new Uri("pack://application:,,,/"), "./Assets/#Oswald"); }
        catch { }

        if (e.Args.Length >= 3 && e.Args[0] == "--selftest")
        {
            Shutdown(await Task.Run(() => SelfTest.Run(e.Args)));
            return;
        }
        if (e.Args.Length >= 4 && e.Args[0] == "--uitest")
        {
            // In-process UI flow over the real pages. Never binds the single-instance
            // pipe, so it can run alongside an open launcher.
            var tw = new MainWindow(null, true);
            tw.Show();
            Shutdown(await tw.RunUiTest(e.Args[1], e.Args[2], e.Args[3]));
            return;
        }

        string? link = e.Args.FirstOrDefault(a => a.StartsWith("telrano://", StringComparison.OrdinalIgnoreCase));
        single = new Mutex(true, @"Global\PelreVioLauncher", out bool first);
        if (!first)
        {
            // Another instance is running: forward and exit.
            try
            {
                using var c = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                c.Connect(1500);
                using var w = new StreamWriter(c);
                w.Write(link ?? "show");
            }
            catch { }
            Shutdown();
            return;
        }

        RegisterProtocol();
        base.OnStartup(e);
        var win = new MainWindow(link, false);
        if (e.Args.Contains("--autostart")) win.WindowState = WindowState.Minimized;
        win.Show();
        _ = Task.Run(() => ListenForLinks(win));
    }

    /// <summary>
    /// Points the telrano: protocol under HKCU\Software\Classes at this executable.
    /// Rewritten at every start.
    /// </summary>
    private static void RegisterProtocol()
    {
        try
        {
            string exe = Environment.ProcessPath!;
            using var root = Registry.CurrentUser.CreateSubKey(@"Software\Classes\telrano");
            root.SetValue("", "URL:PelreVio");
            root.SetValue("URL Protocol", "");
            using var icon = root.CreateSubKey("DefaultIcon");
            icon.SetValue("", "\"" + exe + "\",0");
            using var cmd = root.CreateSubKey(@"shell\open\command");
            cmd.SetValue("", "\"" + exe + "\" \"%1\"");
        }
        catch { }
    }

    private static async Task ListenForLinks(MainWindow win)
    {
        while (true)
        {
            try
            {
                using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1);
                await server.WaitForConnectionAsync();
                using var r = new StreamReader(server);
                string msg = await r.ReadToEndAsync();
                await win.Dispatcher.InvokeAsync(() => win.HandleLink(msg));
            }
            catch { await Task.Delay(500); }
        }
    }
}
