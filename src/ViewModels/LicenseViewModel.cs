/*
 * Shows the licence state that SubscriptionManager holds as one localized status line, and lets
 * the user sign in or open the purchase page. Refresh only reads the manager's current state.
 * MainWindowViewModel calls it once SubscriptionManager.LoadAsync has finished, and it runs again
 * after each sign-in attempt and after each language change. Before that first load it shows the
 * loading text.
 */
using System.Diagnostics;
using AiVideoCutty.Services.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Licensing.Models;
using Licensing.Services;

namespace AiVideoCutty.ViewModels;

/// <summary>
/// The licence screen: the state MainWindowViewModel.InitializationTask loaded, sign-in and
/// purchase.
/// </summary>
public sealed partial class LicenseViewModel : ViewModelBase
{
    private readonly SubscriptionManager _subscription;
    private readonly LicenseConfiguration _config;
    private readonly ILocalizationService _loc;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string _message = string.Empty;

    public LicenseViewModel(SubscriptionManager subscription, LicenseConfiguration config, ILocalizationService loc)
    {
        _subscription = subscription;
        _config = config;
        _loc = loc;
        _loc.LanguageChanged += (_, _) => Refresh();
    }

    public string SupportEmail => _config.SupportEmail;

    public void Refresh()
    {
        // A signed-in user counts as licensed whatever Status says. A trial shows the days left
        // out of the configured total: with 3 days left of 14, for example, TrialDaysLeft is
        // filled with 3 and 14. Any other status, such as the one before loading, shows the
        // loading text.
        StatusText = _subscription.IsLoggedIn || _subscription.Status == LicenseStatus.Licensed
            ? _loc["License.Licensed"]
            : _subscription.Status == LicenseStatus.Trial
                ? _loc.Get("License.TrialDaysLeft", _subscription.TrialDaysRemaining, _config.TrialDays)
                : _subscription.Status == LicenseStatus.TrialExpired
                    ? _loc["License.TrialExpired"]
                    : _loc["License.Loading"];
    }

    [RelayCommand]
    private async Task SignInAsync()
    {
        Message = string.Empty;
        try
        {
            // Only the email is trimmed; the password is sent exactly as typed.
            var result = await _subscription.LoginAsync(Email.Trim(), Password);
            Message = result.Success ? _loc["License.SignedIn"] : _loc.Get("License.SignInRefused", result.Message);
        }
        catch (Exception ex)
        {
            Message = _loc.Get("License.SignInRefused", ex.Message);
        }
        Refresh();
    }

    [RelayCommand]
    private void Purchase()
    {
        try { Process.Start(new ProcessStartInfo(_config.PurchaseUrl) { UseShellExecute = true }); }
        catch (Exception ex) { Message = _loc.Get("License.PurchaseFailed", ex.Message); }
    }
}
