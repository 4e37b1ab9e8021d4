/*
 * Defines a CommunityToolkit popup whose constructor only loads its XAML-defined layout.
 */
using CommunityToolkit.Maui.Views;

namespace MobApp.Views.Popups;

public partial class SettingMenuPopup : Popup
{
    public SettingMenuPopup()
    {
        InitializeComponent();
    }
}
