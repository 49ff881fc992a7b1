/*
 * Builds an Avalonia app around App, with platform detection, the Inter font and trace logging,
 * then runs it under the classic desktop lifetime.
 */
using Avalonia;
using System;

namespace AiVideoCutty;

public static class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
