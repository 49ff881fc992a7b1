using AiVideoCutty.Services.Interfaces;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;

namespace AiVideoCutty.Markup;

/// <summary>
/// <c>{m:Loc Key}</c>: the localized string for Key, bound to the service's indexer so that it
/// follows language switches. Without the service (design time) the key itself is shown.
/// </summary>
public sealed class LocExtension : MarkupExtension
{
    public LocExtension() { }

    public LocExtension(string key) => Key = key;

    public string Key { get; set; } = string.Empty;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var loc = App.Services?.GetService<ILocalizationService>();
        if (loc is null) return Key;
        return new Binding($"[{Key}]") { Source = loc, Mode = BindingMode.OneWay };
    }
}
