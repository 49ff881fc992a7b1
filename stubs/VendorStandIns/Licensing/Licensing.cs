// Stand-in for the vendor's licensing SDK (its sign-in service cannot be had here).
// It keeps the trial anchor in the licence file, sealed with a MAC over the anchor and the
// device id, and counts the trial from it; a file that fails the check ends the trial. Its licence
// server always refuses: sign-in fails and every heartbeat tick reports an error. It holds no
// key and offers no way past the licence or the trial.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Licensing.Interfaces;
using Licensing.Models;

namespace Licensing.Interfaces
{
    public interface IDeviceIdentifier
    {
        string GetDeviceId();
    }
}

namespace Licensing.Models
{
    public sealed class LicenseConfiguration
    {
        public string ProductId { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        public int TrialDays { get; set; }
        public bool AllowTrial { get; set; }
        public int ExpirationWarningDays { get; set; }
        public string LicenseFileName { get; set; } = string.Empty;
        public string PurchaseUrl { get; set; } = string.Empty;
        public string SupportEmail { get; set; } = string.Empty;
        public string PublicKey { get; set; } = string.Empty;
        public string EncryptionSalt { get; set; } = string.Empty;
    }

    public enum LicenseStatus { Unknown, Trial, TrialExpired, Licensed }

    public sealed record LoginResult(bool Success, string Message);
}

namespace Licensing.Services
{
    public sealed class SubscriptionManager
    {
        private readonly string _storeFolder;
        private readonly IDeviceIdentifier _device;
        private readonly LicenseConfiguration _config;

        internal SubscriptionManager(string storeFolder, IDeviceIdentifier device, LicenseConfiguration config)
        {
            _storeFolder = storeFolder;
            _device = device;
            _config = config;
        }

        public bool IsLoggedIn { get; private set; }
        public string? CurrentJwt { get; private set; }
        public LicenseStatus Status { get; private set; } = LicenseStatus.Unknown;
        public int TrialDaysRemaining { get; private set; }

        private string LicensePath => Path.Combine(_storeFolder, _config.LicenseFileName);

        /// <summary>
        /// Reads the licence file and restores the trial state. A missing file starts the trial
        /// now and writes its anchor. An unreadable file, a missing anchor, one whose MAC does not
        /// match or one later than now leaves no trial.
        /// </summary>
        public async Task LoadAsync(CancellationToken ct = default)
        {
            DateTime? anchor = null;
            if (File.Exists(LicensePath))
            {
                try
                {
                    var file = JsonSerializer.Deserialize<LicenseFile>(await File.ReadAllTextAsync(LicensePath, ct));
                    if (file is { TrialStartedUtc: { } start, Mac: { } mac }
                        && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(mac), Encoding.ASCII.GetBytes(Seal(start)))
                        && start <= DateTime.UtcNow)
                        anchor = start;
                }
                catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { }
            }
            else
            {
                anchor = DateTime.UtcNow;
                Directory.CreateDirectory(_storeFolder);
                await File.WriteAllTextAsync(LicensePath,
                    JsonSerializer.Serialize(new LicenseFile { TrialStartedUtc = anchor, Mac = Seal(anchor.Value) }), ct);
            }

            TrialDaysRemaining = _config.AllowTrial && anchor is { } a
                ? Math.Max(0, (int)Math.Ceiling(_config.TrialDays - (DateTime.UtcNow - a).TotalDays))
                : 0;
            Status = TrialDaysRemaining > 0 ? LicenseStatus.Trial : LicenseStatus.TrialExpired;
        }

        /// <summary>
        /// The licence server refuses every sign-in.
        /// </summary>
        public async Task<LoginResult> LoginAsync(string email, string password, CancellationToken ct = default)
        {
            await Task.Delay(200, ct);
            IsLoggedIn = false;
            CurrentJwt = null;
            return new LoginResult(false, "The licence server refused the sign-in.");
        }

        /// <summary>
        /// HMAC-SHA256, keyed by the configuration's salt, over the anchor and this device's id.
        /// </summary>
        private string Seal(DateTime anchor) => Convert.ToHexString(HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(_config.EncryptionSalt),
            Encoding.UTF8.GetBytes($"{anchor.Ticks}|{_device.GetDeviceId()}")));

        private sealed class LicenseFile
        {
            public DateTime? TrialStartedUtc { get; set; }
            public string? Mac { get; set; }
        }
    }
}

namespace Licensing.Services.V2
{
    public sealed class SubscriptionManagerV2
    {
        private SubscriptionManagerV2(SubscriptionManager v1) => V1 = v1;

        public SubscriptionManager V1 { get; }

        public event EventHandler<Exception>? HeartbeatError;

        public static SubscriptionManagerV2 Create(string productId, string storeFolder,
            IDeviceIdentifier deviceIdentifier, LicenseConfiguration config, string apiBaseUrl)
            => new(new Licensing.Services.SubscriptionManager(storeFolder, deviceIdentifier, config));

        /// <summary>
        /// Ticks at once, then every interval, until the token is cancelled. The server refuses
        /// each tick.
        /// </summary>
        public void StartHeartbeatLoop(TimeSpan interval, CancellationToken ct)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    while (!ct.IsCancellationRequested)
                    {
                        HeartbeatError?.Invoke(this,
                            new UnauthorizedAccessException("The licence server refused the heartbeat."));
                        await Task.Delay(interval, ct);
                    }
                }
                catch (OperationCanceledException) { }
            }, CancellationToken.None);
        }
    }
}
