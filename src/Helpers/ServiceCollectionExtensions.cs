/*
 * Registers the application's services, view models, licensing and telemetry with the
 * dependency-injection container in one extension call. Almost all registrations are singletons,
 * so each view model and service shares one instance for the life of the container. The five AI
 * provider classes are transient. The device identifier and GPU detector are created in factory
 * delegates that choose a class by operating system on first resolution. Licensing feeds
 * telemetry: the auth-header delegate reads the subscription manager's token from the container,
 * and the user's config can turn telemetry off after its options are set.
 */
using System.Reflection;
using AiVideoCutty.Services;
using AiVideoCutty.Services.Ai;
using AiVideoCutty.Services.Ffmpeg;
using AiVideoCutty.Services.Hardware;
using AiVideoCutty.Services.Interfaces;
using AiVideoCutty.Services.Ollama;
using AiVideoCutty.Services.Security;
using AiVideoCutty.Services.Subtitle;
using AiVideoCutty.Services.Updates;
using AiVideoCutty.Services.Vlc;
using AiVideoCutty.Services.Whisper;
using AiVideoCutty.ViewModels;
using Digital3D.Telemetry;
using Licensing.Interfaces;
using Licensing.Models;
using Licensing.Services;
using Licensing.Services.V2;
using Microsoft.Extensions.DependencyInjection;

namespace AiVideoCutty.Helpers;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddAiVideoCuttyServices(this IServiceCollection services)
    {
        services.AddLogging();

        services.AddSingleton<INotificationService, NotificationService>();
        services.AddSingleton<ISecretsProtector, SecretsProtector>();
        services.AddSingleton<IConfigService, ConfigService>();
        services.AddSingleton<ILocalizationService, LocalizationService>();
        services.AddSingleton<ILogService, LogService>();

        // Transient, so each resolution builds a new provider instance. The factory registered
        // below can then create them on demand.
        services.AddTransient<OpenAiProvider>();
        services.AddTransient<AnthropicProvider>();
        services.AddTransient<GeminiProvider>();
        services.AddTransient<GrokProvider>();
        services.AddTransient<OllamaProvider>();
        services.AddSingleton<IAiProviderFactory, AiProviderFactory>();
        services.AddSingleton<IAiService, AiService>();

        services.AddSingleton<ICommandParser, CommandParser>();
        services.AddSingleton<IFfmpegDownloadService, FfmpegDownloadService>();
        services.AddSingleton<IFfmpegService, FfmpegService>();
        services.AddSingleton<IVlcService, VlcService>();
        services.AddSingleton<IFrameCaptureService, FrameCaptureService>();

        services.AddSingleton<IWhisperDownloadService, WhisperDownloadService>();
        services.AddSingleton<IWhisperService, WhisperService>();
        services.AddSingleton<ISubtitleService, SubtitleService>();

        services.AddSingleton<IOllamaManagementService, OllamaManagementService>();
        services.AddSingleton<IOllamaInstallService, OllamaInstallService>();

        services.AddSingleton<IFileSystemService, FileSystemService>();
        services.AddSingleton<HardwareCapabilitiesHolder>();

        // The OS check runs when the detector is first resolved, not at registration.
        services.AddSingleton<IGpuDetectionService>(_ => CreateGpuDetector());

        // Fixed licensing settings for this product, registered as a single instance that the
        // subscription manager factory reads back from the container.
        var licenseConfig = new LicenseConfiguration
        {
            ProductId = "AiVideoCutty",
            ProductName = "AI VideoCutty",
            Version = "1.0.0",
            CompanyName = "Example Vendor",
            TrialDays = 30,
            AllowTrial = true,
            ExpirationWarningDays = 7,
            LicenseFileName = ".iavideocutty.lic",
            PurchaseUrl = "https://vendor.example/StripeAbo",
            SupportEmail = "https://vendor.example/contact",
            PublicKey = "<RSAKeyValue><Modulus>zhZt4DSzDowBg+C55fgpqo7kpTolXlC8mPOZC0Guy0sJeaegn5TXa+pWZtvcsoBoN3UrGr8dPx5tDOeaSTcQR1hT8EPQawhcwzwy2y/HibPjBWxCBnZjwe8W72wvTOn74VNml1yn6soNAtezI177XJwbSz4oSeQjv/qRE5n5DH++b2Hqx84fMe99Y0ec0+ucGbOMRIjIzeQAJY6yJrHV84wxZcOvlDtzdbH8VTegiFATygYeFu09ZiMBU1meUh96fwqv8M3ou1iD7X3RCH0laSYvoaIranFGW0pljP57lyew9bwD3l4RjHscnyXID5L3FeXiyCnFpYYMvPhleTzzHQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
            EncryptionSalt = "<ENCRYPTION_SALT>",
        };
        services.AddSingleton(licenseConfig);

        services.AddSingleton<IDeviceIdentifier>(_ => CreateDeviceIdentifier());
        // A factory for SubscriptionManagerV2: its license store folder sits under the user's
        // application-data directory. CreateDirectory does nothing if the folder already exists.
        services.AddSingleton(sp =>
        {
            var store = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "IaVideoCutty");
            Directory.CreateDirectory(store);
            var deviceId = sp.GetRequiredService<IDeviceIdentifier>();
            var config = sp.GetRequiredService<LicenseConfiguration>();
            return SubscriptionManagerV2.Create(
                "AiVideoCutty",
                store,
                deviceId,
                config,
                "https://vendor.example");
        });
        // Whatever type V1 has is registered as a separate singleton that comes from the same V2
        // manager, so both share one underlying instance.
        services.AddSingleton(sp => sp.GetRequiredService<SubscriptionManagerV2>().V1);

        // Telemetry is switched off when the user disables it in the settings.
        var deviceFingerprint = SafeGetDeviceFingerprint();

        // Build metadata after '+' is removed, so "2.1.0+abc123" becomes "2.1.0". Without that
        // attribute, the first three parts of the assembly version are used, and "1.0.0" is the
        // last fallback.
        var productVersion = typeof(ServiceCollectionExtensions).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion?.Split('+')[0]
            ?? typeof(ServiceCollectionExtensions).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

        // Any OS that is neither Windows nor macOS is reported as "linux".
        var platform = OperatingSystem.IsWindows() ? "windows"
            : OperatingSystem.IsMacOS() ? "mac"
            : "linux";

        services.AddDigital3DTelemetry(opts =>
        {
            opts.ProductId = "AiVideoCutty";
            opts.ProductVersion = productVersion;
            opts.Platform = platform;
            opts.ApiBaseUrl = "https://vendor.example";
            opts.DeviceFingerprint = deviceFingerprint;
            // GetService returns null when SubscriptionManager is not registered. In that case, or
            // when the token is empty, no Authorization header is sent.
            opts.GetAuthHeader = sp =>
            {
                var sm = sp.GetService<SubscriptionManager>();
                var jwt = sm?.CurrentJwt;
                return string.IsNullOrEmpty(jwt)
                    ? null
                    : ("Authorization", "Bearer " + jwt);
            };
        });
        // PostConfigure runs after the configure delegate above and reads the user config when the
        // options are built. It can only force Disabled on; it never turns it back off.
        services.AddOptions<TelemetryOptions>()
            .PostConfigure<IConfigService>((opts, cfg) =>
            {
                if (cfg.Current.TelemetryDisabled) opts.Disabled = true;
            });

        services.AddSingleton<IUpdateCheckService, UpdateCheckService>();

        // The view models are singletons, so every window or view that resolves one gets the same
        // state.
        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<PlayerViewModel>();
        services.AddSingleton<FileBrowserViewModel>();
        services.AddSingleton<ChatViewModel>();
        services.AddSingleton<LogViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<LicenseViewModel>();

        // Registers IHttpClientFactory so services can obtain HttpClient instances from the
        // container.
        services.AddHttpClient();

        return services;
    }

    private static string? SafeGetDeviceFingerprint()
    {
        try { return CreateDeviceIdentifier().GetDeviceId(); }
        catch { return null; }
    }

    /// <summary>
    /// Chooses Windows or macOS by runtime check. Every other OS gets the Linux identifier.
    /// </summary>
    private static IDeviceIdentifier CreateDeviceIdentifier()
    {
        if (OperatingSystem.IsWindows())
            return new Services.Licensing.WindowsDeviceIdentifier();
        if (OperatingSystem.IsMacOS())
            return new Services.Licensing.MacDeviceIdentifier();
        return new Services.Licensing.LinuxDeviceIdentifier();
    }

    /// <summary>
    /// Same OS dispatch as the device identifier, with Linux as the fallback.
    /// </summary>
    private static IGpuDetectionService CreateGpuDetector()
    {
        if (OperatingSystem.IsWindows())
            return new Services.Hardware.WindowsGpuDetector();
        if (OperatingSystem.IsMacOS())
            return new Services.Hardware.MacGpuDetector();
        return new Services.Hardware.LinuxGpuDetector();
    }
}
