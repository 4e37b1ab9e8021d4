/*
 * Popup with two buttons that both close it; the settings button first asks the injected installer
 * to open the unknown-sources settings screen.
 */
using CommunityToolkit.Maui.Views;
using MobApp.Services;
using System;

namespace MobApp.Views.Popups;

public partial class UnknownSourcesGuidePopup : Popup
{
    private readonly IAppUpdateInstaller _installer;

    public UnknownSourcesGuidePopup(IAppUpdateInstaller installer)
    {
        InitializeComponent();
        _installer = installer;
    }

    private async void OnOpenSettingsClicked(object? sender, EventArgs e)
    {
        // Any exception from opening settings is swallowed, so the popup still closes.
        try
        {
            _installer.OpenUnknownSourcesSettings();
        }
        catch
        {
        }

        await CloseAsync();
    }

    private async void OnCloseClicked(object? sender, EventArgs e)
    {
        await CloseAsync();
    }
}
