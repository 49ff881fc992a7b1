using AiVideoCutty.Helpers;
using AiVideoCutty.Services.Updates;
using AiVideoCutty.ViewModels;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;

namespace AiVideoCutty.Tests;

public class StartupTests
{
    [AvaloniaFact]
    public async Task Container_resolves_the_main_view_model_and_every_registered_service()
    {
        var services = new ServiceCollection().AddAiVideoCuttyServices();
        await using var sp = await TestSupport.ContainerAsync();

        Assert.NotNull(sp.GetRequiredService<MainWindowViewModel>());
        // Open generic registrations are skipped because they cannot be resolved without type
        // arguments.
        foreach (var d in services.Where(d => !d.ServiceType.IsGenericTypeDefinition))
            Assert.NotNull(sp.GetRequiredService(d.ServiceType));
    }

    [Fact]
    public async Task Update_check_finds_a_newer_version_and_nothing_otherwise()
    {
        var newer = new UpdateChecker("AiVideoCutty", TestSupport.StubUrl("--LatestVersion", "999.0.0") + "/api/updatecheck");
        var older = new UpdateChecker("AiVideoCutty", TestSupport.StubUrl("--LatestVersion", "0.0.1") + "/api/updatecheck");

        // The error handler rethrows, so any failure fails the test. A newer version gives info,
        // and an older one gives null.
        var info = await newer.CheckAsync(ex => throw ex);
        Assert.NotNull(info);
        Assert.Equal("999.0.0", info.LatestVersion);
        Assert.Null(await older.CheckAsync(ex => throw ex));
    }
}
