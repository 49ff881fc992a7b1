/*
 * Holds the screen view models that are handed in and starts the licence load as soon as it is
 * built. The constructor starts InitializeAsync and keeps its task in InitializationTask so that
 * callers can await it. After SubscriptionManager.LoadAsync completes, the licence state is logged
 * and LicenseViewModel.Refresh turns it into status text. The log banner is written once at start
 * and again, in the new language, after each language change.
 */
using System.Collections.ObjectModel;
using AiVideoCutty.Models;
using AiVideoCutty.Services.Interfaces;
using Licensing.Services;

namespace AiVideoCutty.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    private readonly ILocalizationService _loc;
    private readonly ILogService _log;
    private readonly SubscriptionManager _subscription;

    public MainWindowViewModel(
        PlayerViewModel player,
        FileBrowserViewModel fileBrowser,
        ChatViewModel chat,
        LogViewModel log,
        SettingsViewModel settings,
        LicenseViewModel license,
        INotificationService notifications,
        ILocalizationService loc,
        ILogService logService,
        SubscriptionManager subscription)
    {
        Player = player;
        FileBrowser = fileBrowser;
        Chat = chat;
        Log = log;
        Settings = settings;
        License = license;
        Notifications = notifications.Items;
        _loc = loc;
        _log = logService;
        _subscription = subscription;

        WriteBanner();
        _loc.LanguageChanged += (_, _) => WriteBanner();
        // The task is started without awaiting, since a constructor cannot await. An exception
        // from LoadAsync stays inside InitializationTask until something awaits it.
        InitializationTask = InitializeAsync();
    }

    public PlayerViewModel Player { get; }
    public FileBrowserViewModel FileBrowser { get; }
    public ChatViewModel Chat { get; }
    public LogViewModel Log { get; }
    public SettingsViewModel Settings { get; }
    public LicenseViewModel License { get; }
    public ObservableCollection<Notification> Notifications { get; }

    /// <summary>
    /// Loads the licence and restores the trial state.
    /// </summary>
    public Task InitializationTask { get; }

    private async Task InitializeAsync()
    {
        await _subscription.LoadAsync();
        Logger.Info("[License] {Status}, {Days} trial day(s) left", _subscription.Status, _subscription.TrialDaysRemaining);
        License.Refresh();
    }

    private void WriteBanner() => _log.Info(_loc["Log.Banner"]);
}
