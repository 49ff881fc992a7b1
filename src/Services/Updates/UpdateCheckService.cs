/*
 * Asks UpdateChecker whether a newer release exists and, when one is reported, shows a localized
 * Yes/No dialog over the given window. On Yes, it opens the release page with the system shell,
 * but only if that URL passes the https and host check in IsTrustedVendorUrl. Every exception,
 * including cancellation, is logged as a warning and swallowed, so callers never see a failure.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using AiVideoCutty.Services.Interfaces;

namespace AiVideoCutty.Services.Updates;

/// <summary>
/// Checks the vendor's update endpoint for a newer build. If found,
/// shows a modal asking the user whether to open the release page. The
/// user can decline.
/// </summary>
public sealed class UpdateCheckService : IUpdateCheckService
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    private readonly ILocalizationService _loc;

    public UpdateCheckService(ILocalizationService loc)
    {
        _loc = loc;
    }

    public async Task CheckAndPromptAsync(Window owner, CancellationToken ct = default)
    {
        try
        {
            var checker = new UpdateChecker("AiVideoCutty");
            // A failed check is logged at Debug level by this callback and comes back as null, so
            // a network error ends here quietly instead of reaching the catch below.
            var info = await checker.CheckAsync(ex => Logger.Debug(ex, "[Update] check failed"), ct);
            if (info is null) return;

            var changelog = info.Changelog?.Text ?? string.Empty;
            // Update.Body receives the latest version as {0}, the current version as {1} ("?" when
            // the server sent none) and the changelog text as {2} (empty when absent).
            var body = string.Format(
                _loc["Update.Body"],
                info.LatestVersion,
                info.CurrentVersion ?? "?",
                changelog);

            var result = await MessageBoxManager.GetMessageBoxStandard(
                    _loc["Update.Title"],
                    body,
                    ButtonEnum.YesNo,
                    MsBox.Avalonia.Enums.Icon.Plus,
                    WindowStartupLocation.CenterScreen)
                .ShowWindowDialogAsync(owner);

            // Choosing No, closing the dialog or an empty page URL all end without any further
            // action.
            if (result == ButtonResult.Yes && !string.IsNullOrEmpty(info.BlogPageUrl))
            {
                if (!IsTrustedVendorUrl(info.BlogPageUrl))
                {
                    Logger.Warn("[Update] Refusing untrusted BlogPageUrl: {Url}", info.BlogPageUrl);
                    return;
                }
                // UseShellExecute hands the URL to the operating system's default handler instead
                // of starting it as a program.
                Process.Start(new ProcessStartInfo(info.BlogPageUrl) { UseShellExecute = true });
                Logger.Info("[Update] User accepted update prompt for v{Latest}", info.LatestVersion);
            }
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "[Update] CheckAndPromptAsync failed");
        }
    }

    private static bool IsTrustedVendorUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        if (u.Scheme != Uri.UriSchemeHttps) return false;
        var host = u.Host;
        return string.Equals(host, "vendor.example", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".vendor.example", StringComparison.OrdinalIgnoreCase);
    }
}
