using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using AiVideoCutty.Converters;
using AiVideoCutty.Helpers;
using AiVideoCutty.Models;
using AiVideoCutty.Services.Hardware;
using AiVideoCutty.Services.Interfaces;
using AiVideoCutty.ViewModels;
using AiVideoCutty.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CalbeRo.Telemetry;

namespace AiVideoCutty;

public class App : Application
{
    public static IServiceProvider? Services { get; private set; }

    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    // Shutdown source tied to the desktop lifetime. Hosted services resolved from the
    // DI container are started and stopped with this token, so they receive a
    // non-default cancellation token and do not block process exit.
    private static readonly CancellationTokenSource _appShutdownCts = new();
    private static readonly List<IHostedService> _hostedServices = [];

    // The trial-anchor heartbeat must start only AFTER
    // MainWindowViewModel.InitializationTask finishes — that task loads the
    // license and restores the trial state.
    private static Task? _heartbeatStartTask;

    // Guard so AppDomain + TaskScheduler hooks don't each fire a separate MessageBox
    // when cascading bootstrap failures surface through multiple paths.
    private static int _fatalDialogShown;

    public override void Initialize()
    {
        try
        {
            // Logging is configured first, so everything after it, including the handlers below,
            // writes to the file.
            ConfigureNLog();
            // Registered before the XAML load, so failures during loading are also caught.
            RegisterGlobalExceptionHandlers();
            Logger.Info("Loading XAML...");
            AvaloniaXamlLoader.Load(this);
            Logger.Info("XAML loaded.");
        }
        catch (Exception ex)
        {
            WriteFatalBootstrapFile(ex, "Initialize");
            ShowFatalDialog(ex, "AiVideoCutty — erreur au démarrage (Initialize)");
            // The dialog and crash file come before the rethrow, because the rethrow may end the
            // process.
            throw;
        }
    }

    private static void ConfigureNLog()
    {
        var config = new LoggingConfiguration();

        // The same folder is used for the first-run check and for crash files. Keep the three
        // paths in sync.
        var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IaVideoCutty", "logs");
        var fileTarget = new FileTarget("file")
        {
            FileName = Path.Combine(logDir, "app.log"),
            Layout = "${longdate} [${level:uppercase=true}] ${logger} — ${message}${onexception:inner=${newline}${exception:format=ToString}}",
            ArchiveFileName = Path.Combine(logDir, "app.{#}.log"),
            MaxArchiveFiles = 5,
            ArchiveAboveSize = 5_000_000
        };

        // Trace messages are dropped. Debug and above go to the file.
        config.AddRule(LogLevel.Debug, LogLevel.Fatal, fileTarget);
        LogManager.Configuration = config;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Checked before the container is built, so a licence file written later in this same
        // startup still counts as a first run.
        var firstRun = !File.Exists(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IaVideoCutty", ".iavideocutty.lic"));

        try
        {
            Logger.Info("[App] Building DI container...");
            var serviceCollection = new ServiceCollection();
            serviceCollection.AddAiVideoCuttyServices();
            Services = serviceCollection.BuildServiceProvider();
            Logger.Info("[App] DI container built.");

            Logger.Info("[App] Loading config...");
            var config = Services.GetRequiredService<IConfigService>();
            // Runs the load on the thread pool so its continuations do not wait for the UI thread
            // that is blocked here. Settings are loaded before hardware detection and before any
            // view model is resolved.
            Task.Run(() => config.LoadAsync()).GetAwaiter().GetResult();
            Logger.Info("[App] Config loaded.");

            DetectHardware();

            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                Logger.Info("[App] Creating MainWindow...");
                var mainVm = Services.GetRequiredService<MainWindowViewModel>();
                Logger.Info("[App] MainWindowViewModel created.");
                desktop.MainWindow = new MainWindow
                {
                    DataContext = mainVm
                };
                Logger.Info("[App] MainWindow created and assigned.");

                // Start all hosted services with a real shutdown cancellation token,
                // then wire desktop.ShutdownRequested to (a) cancel the token,
                // (b) stop each hosted service, and (c) dispose the ServiceProvider.
                StartHostedServices();

                StartTelemetry(firstRun);

                // Plumb the SubscriptionManagerV2 heartbeat error event into the
                // telemetry wrapper so a flapping license server is observable
                // without spamming the user. We category-bucket the exception into
                // a small set (network/permission/io/validation/unknown) before
                // sending — never the raw exception message, which may echo a
                // license token fragment.
                WireHeartbeatErrorTelemetry();

                desktop.ShutdownRequested += (_, _) =>
                {
                    // Cancelled first, so loops tied to this token, such as the heartbeat, begin
                    // winding down while the hosted services stop.
                    try { _appShutdownCts.Cancel(); } catch { /* idempotent */ }
                    StopHostedServices(TimeSpan.FromSeconds(2));
                    try
                    {
                        // Disposed last, because hosted services may still use resolved
                        // dependencies while stopping.
                        if (Services is IDisposable disposable)
                            disposable.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(ex, "[App] Service provider disposal threw during shutdown");
                    }
                };

                // Start the trial-anchor heartbeat, but ONLY after
                // MainWindowViewModel has finished loading the license and
                // restoring trial state. Wrapped in a continuation so init
                // failures don't crash the dispatcher.
                _heartbeatStartTask = mainVm.InitializationTask.ContinueWith(
                    t =>
                    {
                        // Faults are logged rather than rethrown. Reading the exception also keeps
                        // it away from the unobserved-task handler.
                        if (t.IsFaulted)
                        {
                            Logger.Error(t.Exception?.Flatten().InnerException ?? t.Exception,
                                "[App] InitializationTask faulted; trial-anchor heartbeat will NOT start");
                            return;
                        }
                        // A cancelled initialization leaves the heartbeat unstarted and logs
                        // nothing.
                        if (t.IsCanceled) return;
                        try { StartTrialAnchorHeartbeat(); }
                        catch (Exception ex)
                        {
                            Logger.Warn(ex, "[App] Failed to schedule trial-anchor heartbeat");
                        }
                    },
                    // Runs on the default scheduler; the UI thread is not needed.
                    TaskScheduler.Default);
            }

            // Reached only after the main window is assigned, so the lifetime has a window to
            // show.
            base.OnFrameworkInitializationCompleted();
            Logger.Info("[App] Startup complete.");
        }
        catch (Exception ex)
        {
            Logger.Fatal(ex, "Application startup failed");
            WriteFatalBootstrapFile(ex, "OnFrameworkInitializationCompleted");
            ShowFatalDialog(ex, "AiVideoCutty — erreur au démarrage");
            // Flushes the file target, because Environment.Exit skips the normal shutdown path.
            // Exit code 1 ends the process before the desktop lifetime starts.
            NLog.LogManager.Shutdown();
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// Detects hardware capabilities once at launch (GPU + FFmpeg encoders + Whisper
    /// backend). Result is exposed via <see cref="HardwareCapabilitiesHolder"/> so
    /// downstream services can auto-flip defaults without re-probing.
    /// </summary>
    private static void DetectHardware()
    {
        try
        {
            var holder   = Services!.GetRequiredService<HardwareCapabilitiesHolder>();
            var gpuSvc   = Services!.GetRequiredService<IGpuDetectionService>();
            var ffmpeg   = Services!.GetRequiredService<IFfmpegService>();

            // The token asks cooperative probes to stop after 3 s. The WhenAny below covers probes
            // that ignore it.
            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try
            {
                var detectTask = Task.Run(async () =>
                {
                    var gpu = await gpuSvc.DetectAsync(cts.Token);
                    var encoders = ffmpeg.IsAvailable
                        ? await ffmpeg.ListAvailableEncodersAsync(cts.Token)
                        : Array.Empty<string>();
                    // The backend depends only on the GPU vendor, not on which encoders were
                    // found.
                    var backend = ChooseWhisperBackend(gpu);
                    return new HardwareCapabilities(gpu, encoders, backend);
                });

                // Manual timeout — the inner GPU detection may not respect cancellation
                // when it spawns a sync child process. If the probe doesn't complete in 3s
                // we keep the holder default rather than blocking app startup.
                var winner = Task.WhenAny(detectTask, Task.Delay(3000)).GetAwaiter().GetResult();
                if (winner != detectTask)
                {
                    cts.Cancel();
                    // Runs only when the abandoned probe faults. Reading the exception marks it
                    // observed, so it never reaches the unobserved-task handler, which logs Fatal
                    // and writes a crash file.
                    _ = detectTask.ContinueWith(
                        t => { _ = t.Exception; },
                        TaskContinuationOptions.NotOnRanToCompletion
                        | TaskContinuationOptions.NotOnCanceled
                        | TaskContinuationOptions.ExecuteSynchronously);
                    Logger.Warn("[App] Hardware detection exceeded 3 s timeout, using CPU-only fallback");
                    // The holder keeps its default value, and the finally block still disposes the
                    // token source.
                    return;
                }

                // The task has already finished here. If it faulted, this throws, and the outer
                // catch logs a warning and leaves the holder at its default.
                var caps = detectTask.Result;
                holder.Value = caps;
                Logger.Info("[App] GPU detected: {Gpu}", caps.Gpu?.Display ?? "none (CPU only)");
                Logger.Info("[App] FFmpeg hardware encoders: {Encoders}",
                    caps.FfmpegHardwareEncoders.Count > 0
                        ? string.Join(", ", caps.FfmpegHardwareEncoders)
                        : "none");
                Logger.Info("[App] Whisper backend: {Backend}", caps.WhisperBackend);
            }
            finally { cts.Dispose(); }
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "[App] Hardware detection failed, falling back to CPU only");
        }
    }

    private static void StartHostedServices()
    {
        try
        {
            var hosted = Services!.GetServices<IHostedService>();
            foreach (var h in hosted)
            {
                try
                {
                    // Each service is started in turn. A service that throws is logged and
                    // skipped, so the others still start.
                    h.StartAsync(_appShutdownCts.Token).GetAwaiter().GetResult();
                    // Only services that started successfully are recorded, so only those are
                    // stopped at shutdown.
                    _hostedServices.Add(h);
                    Logger.Info("[App] Started hosted service {Type}", h.GetType().FullName);
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "[App] Failed to start hosted service {Type}", h.GetType().FullName);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "[App] StartHostedServices failed");
        }
    }

    private static void StopHostedServices(TimeSpan budget)
    {
        // One budget is shared by all services, not one per service. With 2 s, a slow first
        // service leaves the later ones an already cancelled token.
        using var t = new CancellationTokenSource(budget);
        foreach (var h in _hostedServices)
        {
            try { h.StopAsync(t.Token).GetAwaiter().GetResult(); }
            catch (Exception ex) { Logger.Warn(ex, "[App] StopAsync threw for {Type}", h.GetType().FullName); }
        }
        // Emptied so that a repeated shutdown request finds nothing left to stop.
        _hostedServices.Clear();
    }

    private static void StartTelemetry(bool isFirstRun)
    {
        try
        {
            var telemetry = Services!.GetRequiredService<CalbeRo.Telemetry.ITelemetryClient>();
            telemetry.StartSession();

            // Best-effort signal for "has any user logged in here". Falls back to
            // false if the subscription manager is unavailable or throws.
            bool hasLicense = false;
            try
            {
                // GetService returns null when the type is not registered, which yields false.
                var submgr = Services!.GetService<Licensing.Services.SubscriptionManager>();
                hasLicense = submgr?.IsLoggedIn ?? false;
            }
            catch { /* constructing the manager must never crash telemetry path */ }

            telemetry.Track(
                eventType: "app_launch",
                eventName: "started",
                new { first_run = isFirstRun, has_license = hasLicense });
            Logger.Info("[Telemetry] Session started, AppLaunch.Started tracked (first_run={F}, has_license={L})",
                isFirstRun, hasLicense);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "[Telemetry] StartTelemetry failed");
        }
    }

    /// <summary>
    /// Subscribes to <see cref="Licensing.Services.V2.SubscriptionManagerV2.HeartbeatError"/>
    /// and tracks an `error/unhandled` telemetry event with a category
    /// (network / permission / io / validation / unknown). Only the category is sent — never
    /// the raw exception message, which can leak license-token fragments.
    /// </summary>
    private static void WireHeartbeatErrorTelemetry()
    {
        try
        {
            var svc = Services!.GetRequiredService<Licensing.Services.V2.SubscriptionManagerV2>();
            // Optional: heartbeat errors are still logged when no telemetry client is registered.
            var telemetry = Services!.GetService<CalbeRo.Telemetry.ITelemetryClient>();
            svc.HeartbeatError += (_, ex) =>
            {
                Logger.Error(ex, "[License-V2] Heartbeat tick threw");
                try
                {
                    telemetry?.Track(
                        eventType: "error",
                        eventName: "unhandled",
                        new { error_type = ClassifyError(ex), operation = "license_heartbeat" });
                }
                catch { /* telemetry must never raise */ }
            };
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "[License-V2] Failed to wire HeartbeatError telemetry");
        }
    }

    /// <summary>
    /// Coarse classification used by telemetry. Never returns the raw exception
    /// message — keeps PII out of the event payload.
    /// </summary>
    internal static string ClassifyError(Exception? ex) => ex switch
    {
        HttpRequestException => "network",
        TaskCanceledException => "network",
        UnauthorizedAccessException or System.Security.SecurityException => "permission",
        IOException => "io",
        ArgumentException or InvalidOperationException => "validation",
        _ => "unknown"
    };

    /// <summary>
    /// Starts the V2 heartbeat loop after boot, tied to the app shutdown token.
    /// </summary>
    private static void StartTrialAnchorHeartbeat()
    {
        try
        {
            var svc = Services!.GetRequiredService<Licensing.Services.V2.SubscriptionManagerV2>();
            // Cancellation token tied to the app shutdown signal.
            svc.StartHeartbeatLoop(TimeSpan.FromMinutes(5), _appShutdownCts.Token);
            Logger.Info("[License-V2] Heartbeat loop started ({Minutes} min interval)", 5);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "[License-V2] Failed to start heartbeat loop");
        }
    }

    /// <summary>
    /// Picks the right Whisper runtime variant from the detected GPU.
    /// Apple → CoreML; NVIDIA → CUDA;
    /// everything else (Intel/AMD/unknown) → CPU.
    /// </summary>
    private static WhisperBackend ChooseWhisperBackend(GpuInfo? gpu)
    {
        // Null means nothing was detected, which gives CPU.
        if (gpu is null) return WhisperBackend.Cpu;
        if (gpu.Vendor == GpuVendor.Apple)   return WhisperBackend.CoreML;
        if (gpu.Vendor == GpuVendor.Nvidia)  return WhisperBackend.Cuda;
        return WhisperBackend.Cpu;
    }

    private void OnCloseWindow(object? sender, EventArgs e)
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow?.Close();
        }
    }

    // -----------------------------------------------------------------------
    // Global exception handling.
    //
    //   1. AppDomain.CurrentDomain.UnhandledException
    //          → fires for ANY thread (main, ThreadPool, sub-thread).
    //   2. TaskScheduler.UnobservedTaskException
    //          → fires for un-awaited faulted Tasks that get GC'd.
    // Every layer logs to the file sink + emits a typed telemetry event
    // so post-mortem analysis has full coverage.
    // -----------------------------------------------------------------------
    /// <summary>
    /// Writes a startup-crash artefact next to every other log file. Kept split from
    /// ConfigureNLog so a corrupted NLog config can still trip the same fallback.
    /// </summary>
    private static void WriteFatalBootstrapFile(Exception? ex, string phase)
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "IaVideoCutty", "logs");
            // The crash may happen before NLog has created the folder. The call does nothing if
            // the folder exists.
            Directory.CreateDirectory(dir);
            // The millisecond stamp keeps separate files for failures in different phases within
            // the same second. A second write in the same millisecond replaces the first.
            var path = Path.Combine(dir, $"startup-crash-{DateTime.Now:yyyyMMdd-HHmmss-fff}.txt");
            var content =
                $"Phase: {phase}{Environment.NewLine}" +
                $"Time:  {DateTime.Now:O}{Environment.NewLine}{Environment.NewLine}" +
                (ex?.ToString() ?? "<null exception>");
            File.WriteAllText(path, content);
        }
        catch
        {
            // In that case the MessageBox is the only operator-visible signal.
        }
    }

    /// <summary>
    /// Last-ditch native dialog. Uses user32 MessageBoxW directly so we don't depend on
    /// Avalonia's UI thread being healthy or NLog being initialized. Deduped to a single
    /// show per process via the static latch above. Windows-only.
    /// </summary>
    private static void ShowFatalDialog(Exception? ex, string title)
    {
        try
        {
            // Returns before the latch is set, so on other platforms only the log and the crash
            // file record the failure.
            if (!OperatingSystem.IsWindows()) return;
            // Exchange returns the previous value, so only the first caller sees 0 and shows the
            // dialog.
            if (Interlocked.Exchange(ref _fatalDialogShown, 1) != 0) return;

            // Inner exceptions are not included. The crash file holds the full ToString output.
            var body = ex is null
                ? "<null exception>"
                : $"{ex.GetType().FullName}: {ex.Message}{Environment.NewLine}{Environment.NewLine}{ex.StackTrace}";

            const uint MB_OK        = 0x00000000;
            const uint MB_ICONERROR = 0x00000010;
            const uint MB_TOPMOST   = 0x00040000;
            // A null owner window with topmost keeps the box visible without a healthy main
            // window. The call blocks this thread until the box is dismissed.
            MessageBoxW(IntPtr.Zero, body, title, MB_OK | MB_ICONERROR | MB_TOPMOST);
        }
        catch
        {
            // If this fails we've already written the file — nothing else to do.
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    private static void RegisterGlobalExceptionHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject may not be an Exception, so ex can be null. Every step below accepts
            // null.
            var ex = e.ExceptionObject as Exception;
            Logger.Fatal(ex, "AppDomain unhandled exception (isTerminating={0})", e.IsTerminating);
            WriteFatalBootstrapFile(ex, "AppDomain");
            TryTrackUnhandled(ex, "appdomain");
            // The dialog comes last, because it blocks. The log, file and telemetry are written
            // before it appears.
            ShowFatalDialog(ex, "AiVideoCutty — exception non gérée (AppDomain)");
        };

        // No dialog here: unobserved task faults are only logged, written to file and tracked.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Logger.Fatal(e.Exception, "Unobserved task exception");
            WriteFatalBootstrapFile(e.Exception, "TaskScheduler");
            TryTrackUnhandled(e.Exception, "task");
            e.SetObserved();   // Stop the runtime from re-throwing on GC.
        };
    }

    private static void TryTrackUnhandled(Exception? ex, string op)
    {
        try
        {
            // Services is null when the crash comes before the container is built, for example
            // during Initialize, so telemetry is skipped.
            var sp = Services;
            if (sp is null) return;
            var telemetry = sp.GetService<CalbeRo.Telemetry.ITelemetryClient>();
            telemetry?.Track(
                eventType: "error",
                eventName: "unhandled",
                new { error_type = ClassifyError(ex), operation = op });
        }
        catch { /* telemetry must never crash the crash handler */ }
    }

}
