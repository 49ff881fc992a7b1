/*
 * Queries an HTTP update endpoint with a query string built from this app's name, OS, CPU
 * architecture, entry-assembly version and UI language. It deserializes the JSON reply into
 * UpdateInfo and returns it only when the reply says an update is available. Every instance shares
 * one static HttpClient. Any failure becomes a null result, optionally passed to a callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace AiVideoCutty.Services.Updates;

// Process-wide shared HttpClient; pooled connections are recycled every 2 minutes.
public sealed class UpdateChecker
{
    private static readonly HttpClient Http;

    static UpdateChecker()
    {
        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        };
        // The 5-second limit bounds each check; a timeout throws, and CheckAsync catches that and
        // returns null.
        Http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
    }

    public string AppName { get; }
    public string EndpointUrl { get; }

    /// <summary>
    /// endpointUrl should carry no query string of its own, because BuildUrl appends "?" directly
    /// after it.
    /// </summary>
    public UpdateChecker(string appName, string endpointUrl = "https://vendor.example/api/updatecheck")
    {
        AppName = appName;
        EndpointUrl = endpointUrl;
    }

    public async Task<UpdateInfo?> CheckAsync(Action<Exception>? onError = null, CancellationToken ct = default)
    {
        try
        {
            var url = BuildUrl();
            // GetFromJsonAsync throws on a non-success status code or malformed JSON, and returns
            // null for a JSON null body; the catch below handles both outcomes.
            var info = await Http.GetFromJsonAsync<UpdateInfo>(url, ct).ConfigureAwait(false);
            // The property pattern gives null both for a null body and for an updateAvailable
            // value that is false or missing, since a missing value deserializes to false.
            return info is { UpdateAvailable: true } ? info : null;
        }
        catch (Exception ex)
        {
            onError?.Invoke(ex);
            return null;
        }
    }

    private string BuildUrl()
    {
        // An OS or architecture outside these cases becomes null and is left out of the query, not
        // sent empty.
        var platform = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "windows"
            : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "linux"
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macos"
            : null;
        var arch = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            _ => null,
        };
        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        var currentVersion = version?.ToString(3);
        var lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

        var parts = new List<string> { "name=" + Uri.EscapeDataString(AppName) };
        if (platform is not null) parts.Add("platform=" + platform);
        if (arch is not null) parts.Add("architecture=" + arch);
        if (currentVersion is not null) parts.Add("currentVersion=" + Uri.EscapeDataString(currentVersion));
        if (!string.IsNullOrEmpty(lang)) parts.Add("lang=" + lang);

        return EndpointUrl + "?" + string.Join('&', parts);
    }
}

/// <summary>
/// Maps the endpoint's JSON fields by explicit names. Non-nullable strings default to "" when a
/// field is missing, while Platform, Architecture, CurrentVersion and Changelog can stay null.
/// </summary>
public sealed class UpdateInfo
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("latestVersion")] public string LatestVersion { get; set; } = "";
    [JsonPropertyName("platform")] public string? Platform { get; set; }
    [JsonPropertyName("architecture")] public string? Architecture { get; set; }
    [JsonPropertyName("currentVersion")] public string? CurrentVersion { get; set; }
    [JsonPropertyName("updateAvailable")] public bool UpdateAvailable { get; set; }
    [JsonPropertyName("releaseDate")] public DateTime ReleaseDate { get; set; }
    [JsonPropertyName("downloadUrl")] public string DownloadUrl { get; set; } = "";
    [JsonPropertyName("blogPageUrl")] public string BlogPageUrl { get; set; } = "";
    [JsonPropertyName("fileSizeBytes")] public long FileSizeBytes { get; set; }
    [JsonPropertyName("changelog")] public ChangelogInfo? Changelog { get; set; }
}

public sealed class ChangelogInfo
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("language")] public string Language { get; set; } = "";
    [JsonPropertyName("text")] public string Text { get; set; } = "";
}
