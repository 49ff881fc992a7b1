// Stand-in for the vendor's telemetry client. It sends nothing; events are kept in memory
// while the session lasts, and none at all when telemetry is disabled.
using CalbeRo.Telemetry;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace CalbeRo.Telemetry
{
    public interface ITelemetryClient
    {
        void StartSession();
        void Track(string eventType, string eventName, object? properties = null);
    }
}

namespace Digital3D.Telemetry
{
    public sealed class TelemetryOptions
    {
        public string ProductId { get; set; } = string.Empty;
        public string ProductVersion { get; set; } = string.Empty;
        public string Platform { get; set; } = string.Empty;
        public string ApiBaseUrl { get; set; } = string.Empty;
        public string? DeviceFingerprint { get; set; }
        public Func<IServiceProvider, (string, string)?>? GetAuthHeader { get; set; }
        public bool Disabled { get; set; }
    }

    public static class TelemetryServiceCollectionExtensions
    {
        public static IServiceCollection AddDigital3DTelemetry(this IServiceCollection services,
            Action<TelemetryOptions> configure)
        {
            services.AddOptions<TelemetryOptions>().Configure(configure);
            services.AddSingleton<ITelemetryClient, TelemetryClient>();
            return services;
        }
    }

    internal sealed class TelemetryClient : ITelemetryClient
    {
        private readonly TelemetryOptions _options;
        private readonly List<(string Type, string Name, object? Properties)> _events = [];
        private Guid? _session;

        public TelemetryClient(IOptions<TelemetryOptions> options) => _options = options.Value;

        public void StartSession()
        {
            if (_options.Disabled) return;
            _session = Guid.NewGuid();
        }

        public void Track(string eventType, string eventName, object? properties = null)
        {
            if (_options.Disabled || _session is null) return;
            lock (_events) _events.Add((eventType, eventName, properties));
        }
    }
}
