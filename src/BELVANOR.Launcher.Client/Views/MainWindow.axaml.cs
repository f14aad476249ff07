/*
 * Connects the window to its view model so that folder-picker requests from the setup and updates
 * tabs open the platform folder dialog. The chosen local path, or null on cancel or error, goes
 * back through each tab's Complete method. Once the DataContext is a MainWindowViewModel, both
 * request events are subscribed, and the same handlers are removed when the window closes. Channel
 * picks from a selection control are forwarded to the updates tab under a re-entrancy guard.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using BELVANOR.Contracts;
using BELVANOR.Launcher.Client.ViewModels;

namespace BELVANOR.Launcher.Client.Views;

/// <summary>
/// Main launcher window.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Initializes a new instance of the <see cref="MainWindow"/> class.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // Subscriptions wait for the DataContext because the tab view models and their events are
        // only reachable once it is assigned.
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// True only while a selected channel is being pushed into the view model, so a selection event
    /// raised during that assignment returns early instead of recursing.
    /// </summary>
    private bool _isHandlingSelectionChange;

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
        {
            vm.SetupTab.FolderPickerRequested += OnFolderPickerRequested;
            vm.UpdatesTab.ChannelStorageFolderPickerRequested += OnChannelStorageFolderPickerRequested;
        }
    }

    /// <summary>
    /// The sender decides which view model receives the result, so the handler ignores any sender
    /// that is not a SetupTabViewModel.
    /// </summary>
    private async void OnFolderPickerRequested(object? sender, EventArgs e)
    {
        if (sender is not SetupTabViewModel setupViewModel)
            return;

        try
        {
            var storageProvider = StorageProvider;
            if (storageProvider == null)
                return;

            var options = new FolderPickerOpenOptions
            {
                Title = "Select Bannerlord Installation Folder",
                AllowMultiple = false
            };

            // An empty result means the dialog was dismissed without a choice, which is reported
            // as null.
            var result = await storageProvider.OpenFolderPickerAsync(options);
            if (result.Count > 0)
            {
                // TryGetLocalPath can yield null for items without a local file-system path, and
                // that null is passed on unchanged.
                var path = result[0].TryGetLocalPath();
                setupViewModel.CompleteFolderPicker(path);
            }
            else
            {
                setupViewModel.CompleteFolderPicker(null);
            }
        }
        catch
        {
            // If picker fails, complete with null
            setupViewModel.CompleteFolderPicker(null);
        }
    }

    private async void OnChannelStorageFolderPickerRequested(object? sender, EventArgs e)
    {
        if (sender is not UpdatesTabViewModel updatesViewModel)
            return;

        try
        {
            var storageProvider = StorageProvider;
            if (storageProvider == null)
                return;

            var options = new FolderPickerOpenOptions
            {
                Title = "Select Mod Storage Location",
                AllowMultiple = false
            };

            var result = await storageProvider.OpenFolderPickerAsync(options);
            if (result.Count > 0)
            {
                var path = result[0].TryGetLocalPath();
                updatesViewModel.CompleteChannelStorageFolderPicker(path);
            }
            else
            {
                updatesViewModel.CompleteChannelStorageFolderPicker(null);
            }
        }
        catch
        {
            // If picker fails, complete with null
            updatesViewModel.CompleteChannelStorageFolderPicker(null);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cleanup event handlers when window is closed
        if (DataContext is MainWindowViewModel vm)
        {
            // Removes the handlers added on DataContext change so the view model no longer holds
            // references to the closed window.
            vm.SetupTab.FolderPickerRequested -= OnFolderPickerRequested;
            vm.UpdatesTab.ChannelStorageFolderPickerRequested -= OnChannelStorageFolderPickerRequested;
        }
        base.OnClosed(e);
    }

    private void OnChannelSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_isHandlingSelectionChange)
            return;

        // Only the first added item is used, and an item that is not an UpdateChannel is ignored.
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is UpdateChannel selectedChannel)
        {
            if (DataContext is MainWindowViewModel vm)
            {
                try
                {
                    // The flag is cleared in finally so that an exception from the setter cannot
                    // leave the guard set and block every later selection.
                    _isHandlingSelectionChange = true;
                    vm.UpdatesTab.SelectedChannel = selectedChannel;
                }
                finally
                {
                    _isHandlingSelectionChange = false;
                }
            }
        }
    }
}
