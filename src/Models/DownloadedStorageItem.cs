/*
 * Represents one downloaded product in a bindable list, raising change notifications so the UI
 * follows its thumbnail, selection and playing state. Selection is blocked while the item is
 * playing, and switching playing on clears any selection first.
 */
namespace MobApp.Models;

using Microsoft.Maui.Controls;
using MobApp.Utilities;

public class DownloadedStorageItem : BindableObject
{
    private bool _isSelected;
    private bool _isCurrentlyPlaying;
    private ImageSource _thumbnailSource;

    public int ProductId { get; init; }
    public string ProductName { get; init; } = string.Empty;
    public string ProductImageString { get; set; } = string.Empty;
    public long FileSizeBytes { get; init; }

    public ImageSource ThumbnailSource
    {
        get => _thumbnailSource;
        set
        {
            // Reference comparison skips the notification when the same image instance is assigned
            // again.
            if (ReferenceEquals(_thumbnailSource, value))
                return;

            _thumbnailSource = value;
            OnPropertyChanged(nameof(ThumbnailSource));
        }
    }

    public string FileSizeDisplay => FileSizeHelper.FormatBytes(FileSizeBytes);

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // While the item is playing, any change is silently ignored, so setting true on a
            // playing item leaves it unselected.
            if (_isSelected == value || !IsSelectable)
                return;

            _isSelected = value;
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    public bool IsCurrentlyPlaying
    {
        get => _isCurrentlyPlaying;
        set
        {
            if (_isCurrentlyPlaying == value)
                return;

            // Clears selection before the playing flag is set, while IsSelectable is still true
            // and the setter still accepts the change.
            if (value)
                IsSelected = false;

            _isCurrentlyPlaying = value;
            OnPropertyChanged(nameof(IsCurrentlyPlaying));
            // IsSelectable and ItemOpacity are derived from the playing flag, so both are
            // announced too; for example, playing gives opacity 0.45 and not selectable.
            OnPropertyChanged(nameof(IsSelectable));
            OnPropertyChanged(nameof(ItemOpacity));
        }
    }

    public bool IsSelectable => !IsCurrentlyPlaying;
    public double ItemOpacity => IsCurrentlyPlaying ? 0.45 : 1.0;
}
