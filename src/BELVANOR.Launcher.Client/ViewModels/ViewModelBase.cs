using CommunityToolkit.Mvvm.ComponentModel;
using BELVANOR.Launcher.Core.Models;

namespace BELVANOR.Launcher.Client.ViewModels;

/// <summary>
/// Shared by view models so one status bar can bind to the same two properties; starts as "Ready"
/// at the Info level.
/// </summary>
public abstract partial class ViewModelBase : ObservableObject
{
    [ObservableProperty]
    private string _statusMessage = "Ready";
    
    [ObservableProperty]
    private StatusType _statusType = StatusType.Info;
}
