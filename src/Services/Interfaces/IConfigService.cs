/*
 * Holds the application settings in Current, with asynchronous load and save.
 */
using AiVideoCutty.Models;

namespace AiVideoCutty.Services.Interfaces;

public interface IConfigService
{
    AppConfig Current { get; }
    Task LoadAsync();
    Task SaveAsync();
}
