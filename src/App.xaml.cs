using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Animation;

namespace TellaNex;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // The base startup runs first so the application's resources are in place before any early
        // exit or window.
        base.OnStartup(e);
        // "--park" shuts the current session down without opening the app.
        if (e.Args.Length >= 1 && e.Args[0] == "--park")
        {
            try { Session.Park(); } catch (Exception) { }
            Shutdown(0);
            return;
        }

        // Software rendering when the user asked for it (or it was set after a render crash) or the environment forces it.
        bool software = Local.Settings.SoftwareRender || Environment.GetEnvironmentVariable("PJ_SOFTWARE_RENDER") == "1";
        if (software)
        {
            System.Windows.Media.RenderOptions.ProcessRenderMode =
                System.Windows.Interop.RenderMode.SoftwareOnly;
        }

        // Animations run at the monitors' highest refresh rate, kept between 60 and 240; software rendering stays at 30.
        int framesPerSecond = 30;
        if (!software)
        {
            // Highest monitor rate, clamped: monitors at 144 and 60 give 144, a 300 Hz monitor
            // gives 240, and no monitors at all gives 60.
            try { framesPerSecond = Math.Clamp(Display.Monitors().Select(m => m.Hz).DefaultIfEmpty(60).Max(), 60, 240); }
            catch (Exception) { framesPerSecond = 60; }
        }
        // This has to run before any animation is created, and the metadata can be overridden only
        // once per process.
        Timeline.DesiredFrameRateProperty.OverrideMetadata(typeof(Timeline), new FrameworkPropertyMetadata(framesPerSecond));

        // Last-resort guard: anything we didn't catch at its source still can't kill the process.
        DispatcherUnhandledException += (_, ex) =>
        {
            // Marking every exception handled keeps the dispatcher running after the error box.
            ex.Handled = true;
            // Render thread died: restart once with the software renderer.
            if (RenderFailed(ex.Exception))
            {
                // Several render failures can arrive back to back, so only the first one
                // relaunches.
                if (_restarting) return;
                _restarting = true;
                // If software rendering is already on, there is no relaunch, so a crash in
                // software mode cannot loop.
                if (!software)
                {
                    // The settings value is assigned back so that the setter stores the software
                    // flag for the next launch.
                    var s = Local.Settings; s.SoftwareRender = true; Local.Settings = s;
                    try { Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true }); } catch { }
                }
                // Exit hard instead of calling Shutdown, because the dispatcher that would run a
                // normal shutdown is in a failed state.
                Environment.Exit(0);
            }
            MessageBox.Show(ex.Exception.Message, "RALDEVEX LABS", MessageBoxButton.OK, MessageBoxImage.Error);
        };

        // Helper modes: do their work and exit without a window.
        if (e.Args.Length >= 2 && e.Args[0].StartsWith("--optimize-"))
        {
            Shutdown(HelperMode.Optimize(e.Args));
            return;
        }
        if (e.Args.Length >= 1 && e.Args[0] == "--gta-cmdline") { Shutdown(GtaBench.AdminHelper(e.Args)); return; }
        if (e.Args.Length >= 1 && e.Args[0] == "--bench-admin") { Shutdown(Benchmark.RunHelper(e.Args)); return; }
        if (e.Args.Length >= 1 && e.Args[0] == "--scan-admin") { Shutdown(ScanPc.AdminHelper(e.Args)); return; }
        // Any other switch: exit without opening a window.
        if (e.Args.Length > 0 && e.Args[0].StartsWith("--")) { Shutdown(2); return; }

        // Running as the setup package (RaldevexLabs-Setup*.exe): install a copy and launch that instead of opening the window.
        if (e.Args.Length == 0 && SelfInstall()) { Shutdown(); return; }

        new MainWindow(e.Args).Show();
    }

    static bool _restarting;

    // A dead render thread (0x88980406 / UCEERR_RENDERTHREADFAILURE).
    static bool RenderFailed(Exception? ex)
    {
        // The render failure is often wrapped, so the whole inner-exception chain is checked.
        for (; ex != null; ex = ex.InnerException)
            if (ex.HResult == unchecked((int)0x88980406) || ex.Message.Contains("UCEERR_RENDERTHREADFAILURE"))
                return true;
        return false;
    }

    static bool SelfInstall()
    {
        string? exe = Environment.ProcessPath;
        if (exe == null || !Path.GetFileName(exe).StartsWith("RaldevexLabs-Setup", StringComparison.OrdinalIgnoreCase))
            return false;
        // PJ_INSTALL_DIR overrides the install folder; shortcuts are only made for the default one.
        string? installTo = Environment.GetEnvironmentVariable("PJ_INSTALL_DIR");
        string dir = !string.IsNullOrEmpty(installTo) ? installTo
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Raldevex Labs");
        string target = Path.Combine(dir, "PELSAREX.exe");
        try
        {
            Directory.CreateDirectory(dir);
            // Tries the copy up to 31 times, sleeping 500 ms between tries, so about 15 s in
            // total. The last IOException reaches the catches below.
            for (int attempt = 0; ; attempt++)
                try { File.Copy(exe, target, true); break; }
                catch (IOException) when (attempt < 30) { Thread.Sleep(500); } // other instance still closing
            if (string.IsNullOrEmpty(installTo))
            {
                // Start menu + desktop shortcuts.
                foreach (var folder in new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory })
                {
                    // The shell's COM object is late-bound through dynamic, so no interop assembly
                    // is referenced.
                    dynamic sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
                    dynamic lnk = sh.CreateShortcut(Path.Combine(Environment.GetFolderPath(folder), "Raldevex Labs.lnk"));
                    lnk.TargetPath = target; lnk.WorkingDirectory = dir; lnk.Description = "Raldevex Labs - FiveM mods";
                    lnk.Save();
                }
            }
        }
        catch (IOException) when (File.Exists(target))
        {
            // The installed copy is still running, so it could not be replaced.
            MessageBox.Show("Raldevex Labs is still open somewhere, so the update couldn't be installed yet.\n\n" +
                "Close every Raldevex Labs window (also the one in the taskbar tray) and open Raldevex Labs again: it updates then.",
                "RALDEVEX LABS", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Raldevex Labs couldn't be installed: " + ex.Message, "RALDEVEX LABS",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // Returning false opens the main window from the setup package itself.
            return false;
        }
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        return true;
    }
}
