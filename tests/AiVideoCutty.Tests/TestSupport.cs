using System.Diagnostics;
using System.Runtime.CompilerServices;
using AiVideoCutty.Helpers;
using AiVideoCutty.Services.Interfaces;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

[assembly: AvaloniaTestApplication(typeof(AiVideoCutty.Tests.TestSupport))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AiVideoCutty.Tests;

/// <summary>
/// The program's own App on Avalonia's headless platform, the container as App builds it, the
/// stand-in server, and clips made with ffmpeg.
/// </summary>
public static class TestSupport
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), $"iavc-tests-{Environment.ProcessId}");

    [ModuleInitializer]
    internal static void KeepAppDataInTemp()
    {
        // ApplicationData resolves to XDG_CONFIG_HOME, so config, logs and licence stay here.
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>
    /// A fresh container built the way App builds it, its config loaded.
    /// </summary>
    public static async Task<ServiceProvider> ContainerAsync()
    {
        var sp = new ServiceCollection().AddAiVideoCuttyServices().BuildServiceProvider();
        await sp.GetRequiredService<IConfigService>().LoadAsync();
        return sp;
    }

    public static string NewFolder()
    {
        var dir = Path.Combine(Root, Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// A test-pattern clip with a tone track.
    /// </summary>
    public static string MakeClip(string folder, string name = "clip.mp4", int seconds = 6)
    {
        var path = Path.Combine(folder, name);
        Run("ffmpeg", "-hide_banner", "-loglevel", "error", "-y",
            "-f", "lavfi", "-i", $"testsrc=size=320x240:rate=25:duration={seconds}",
            "-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds}",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", path);
        return path;
    }

    public static void Run(string file, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardError = true })!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{file} failed: {err}");
    }

    /// <summary>
    /// Runs the UI thread's queued work until the condition holds or the time is up.
    /// </summary>
    public static async Task<bool> WaitForAsync(Func<bool> condition, int timeoutMs = 10000)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > timeoutMs) return false;
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        return true;
    }

    private static readonly Dictionary<string, WebApplication> Servers = new();

    /// <summary>
    /// The stand-in server, started in-process on a free loopback port, one per option set.
    /// </summary>
    public static string StubUrl(params string[] options)
    {
        var key = string.Join(' ', options);
        lock (Servers)
        {
            if (!Servers.TryGetValue(key, out var app))
            {
                app = StubServer.StubServerApp.Build(["--urls", "http://127.0.0.1:0", .. options]);
                app.StartAsync().GetAwaiter().GetResult();
                Servers[key] = app;
            }
            return app.Urls.First().TrimEnd('/');
        }
    }
}
