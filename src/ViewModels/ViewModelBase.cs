using CommunityToolkit.Mvvm.ComponentModel;

namespace AiVideoCutty.ViewModels;

public abstract partial class ViewModelBase : ObservableObject
{
}
