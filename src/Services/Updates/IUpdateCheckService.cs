/*
 * Contract for checking for an update and prompting the user, with an owner window for the prompt.
 */
using System.Threading.Tasks;
using Avalonia.Controls;

namespace AiVideoCutty.Services.Updates;

public interface IUpdateCheckService
{
    Task CheckAndPromptAsync(Window owner, System.Threading.CancellationToken ct = default);
}
