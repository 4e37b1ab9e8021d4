using MobApp.Models.Enums;
using Microsoft.Maui.Controls;

namespace MobApp.Models;

/// <summary>
/// Base transaction item — one of the two mutually-exclusive event types the
/// user cares about: a purchase of a product (debit) or an account top-up
/// (credit).
/// </summary>
public class TransactionItem : BindableObject
{
    private ImageSource _thumbnailSource;

    public long Id { get; set; }
    public TransactionType Type { get; set; }
    public TransactionStatus Status { get; set; }
    public DateTime Date { get; set; }
    /// <summary>
    /// A positive amount whether a debit or a credit; Type decides the direction.
    /// </summary>
    public long Amount { get; set; }
    /// <summary>
    /// Holds the product name; a top-up row has no product.
    /// </summary>
    public string ProductName { get; set; }

    public string ProductImageString { get; set; }
    /// <summary>
    /// Nullable, so rows with no recorded payment method have none.
    /// </summary>
    public PaymentMethod? PaymentMethod { get; set; }

    /// <summary>
    /// Thumbnail for <see cref="ProductImageString"/>, kept for the binding.
    /// </summary>
    public ImageSource ThumbnailSource
    {
        get => _thumbnailSource;
        set
        {
            // Reference check skips the change notification when the same image instance is
            // assigned again.
            if (ReferenceEquals(_thumbnailSource, value))
                return;

            _thumbnailSource = value;
            OnPropertyChanged(nameof(ThumbnailSource));
        }
    }
}
