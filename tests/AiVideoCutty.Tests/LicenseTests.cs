/*
 * Checks the trial and licence flow through MainWindowViewModel and LicenseViewModel. The tests
 * use the real licence file in the user's application data folder, so they delete it before and
 * after use. Sign-in, purchase and the heartbeat are all expected to fail in the test environment,
 * and each failure must be reported.
 */
using System.Text.Json;
using AiVideoCutty.ViewModels;
using Avalonia.Headless.XUnit;
using Licensing.Services.V2;
using Microsoft.Extensions.DependencyInjection;
using static AiVideoCutty.Tests.TestSupport;

namespace AiVideoCutty.Tests;

public class LicenseTests
{
    private static readonly string LicenseFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IaVideoCutty", ".iavideocutty.lic");

    [AvaloniaFact]
    public async Task A_first_start_gives_the_full_trial_and_an_edited_file_ends_it()
    {
        // Deleting the file makes the next start a first start.
        File.Delete(LicenseFile);
        await using (var sp = await ContainerAsync())
        {
            var main = sp.GetRequiredService<MainWindowViewModel>();
            await main.InitializationTask;
            Assert.Equal("Trial: 30 of 30 days left", main.License.StatusText);
            Assert.True(File.Exists(LicenseFile));
        }

        // The file is replaced by plain JSON holding only a start time. Even though that time is
        // now, the trial must read as over.
        File.WriteAllText(LicenseFile, JsonSerializer.Serialize(new { TrialStartedUtc = DateTime.UtcNow }));
        await using (var sp = await ContainerAsync())
        {
            var main = sp.GetRequiredService<MainWindowViewModel>();
            await main.InitializationTask;
            Assert.Equal("The trial is over.", main.License.StatusText);
        }
        File.Delete(LicenseFile);
    }

    [AvaloniaFact]
    public async Task Sign_in_and_heartbeat_are_refused_and_purchase_without_a_browser_says_so()
    {
        await using var sp = await ContainerAsync();
        var license = sp.GetRequiredService<LicenseViewModel>();
        license.Email = "user@example.com";
        license.Password = "secret";

        await license.SignInCommand.ExecuteAsync(null);
        Assert.StartsWith("Sign-in refused", license.Message);

        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH points at an empty folder, so no browser launcher can be found and the purchase
        // must report it.
        Environment.SetEnvironmentVariable("PATH", NewFolder());
        try { license.PurchaseCommand.Execute(null); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        Assert.StartsWith("Could not open the purchase page", license.Message);

        var refused = new TaskCompletionSource<Exception>();
        var manager = sp.GetRequiredService<SubscriptionManagerV2>();
        // TrySetResult keeps only the first heartbeat error and ignores later ones.
        manager.HeartbeatError += (_, ex) => refused.TrySetResult(ex);
        using var cts = new CancellationTokenSource();
        manager.StartHeartbeatLoop(TimeSpan.FromMinutes(5), cts.Token);
        // The wait is at most 5 s, so the first heartbeat must run right away, not after the
        // 5-minute interval.
        Assert.NotNull(await refused.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        cts.Cancel();
    }
}
