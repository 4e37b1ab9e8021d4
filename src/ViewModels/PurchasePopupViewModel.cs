/*
 * View model for a product purchase popup that either buys the product from wallet credit or pays
 * for it through the Mellat or Saman card gateway. ExecuteActionAsync buys with credit when the
 * balance covers the price and otherwise raises the gateway-panel callback. DirectPayAsync pays
 * the product price straight through a gateway, and ProcessPaymentAndPurchaseAsync tops the wallet
 * up first and then runs the same credit purchase. IsBusy and the global AppStartupState payment
 * flag are set together around each DirectPayAsync or BuyFileAsync run, and a second call while
 * busy gets an error result. Every change to WalletBalance re-raises the derived balance
 * properties.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MobApp.Models;
using MobApp.Services;
using Shared.Auth;
using Shared.Products;

namespace MobApp.ViewModels;

public partial class PurchasePopupViewModel : ObservableObject
{
    private readonly ApiService _apiService;
    private readonly PaymentApiService _paymentApiService;
    private readonly MellatPaymentFlowService _mellatPaymentFlow;
    private readonly SamanPaymentFlowService _samanPaymentFlow;
    private readonly IUserService _userService;

    /// <summary>
    /// An event of Task-returning delegates, so NotifyPurchaseCompletedAsync can await each
    /// subscriber in turn instead of firing and forgetting.
    /// </summary>
    public event Func<PurchaseProductResponse, Task>? PurchaseCompleted;

    [ObservableProperty]
    private int productId;

    [ObservableProperty]
    private string fileName;

    [ObservableProperty]
    private decimal price;

    [ObservableProperty]
    private decimal walletBalance;

    [ObservableProperty]
    private string productImage;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isPurchased;

    /// <summary>
    /// Kept in sync through OnIsBusyChanged, because a computed property raises no change
    /// notification on its own.
    /// </summary>
    public bool IsNotBusy => !IsBusy;

    /// <summary>
    /// Uses the same comparison as HasSufficientBalance and ExecuteActionAsync, so the label
    /// matches the action taken. With a balance of 50,000 and a price of 50,000 the check is true
    /// and the credit-purchase label shows.
    /// </summary>
    public string ActionButtonText =>
        WalletBalance >= Price ? "خریـد با اعتبار" : "افزایش اعتبار";

    public bool HasSufficientBalance => WalletBalance >= Price;

    /// <summary>
    /// N0 prints the balance with group separators and no decimals, following the current culture.
    /// </summary>
    public string InsufficientBalanceMessage =>
        $"اعتبار شما کافی نیست ({WalletBalance:N0} ریال)";

    public string SufficientBalanceMessage =>
        $"موجودی اعتبار شما: {WalletBalance:N0} ریال";

    /// <summary>Mellat or Saman. Always defaults to <c>Saman</c> each time a popup instance is created.</summary>
    [ObservableProperty]
    private string selectedGateway = "Saman";

    /// <summary>Raised when the user wants to open the balance-increase gateway panel (insufficient balance or "افزایش اعتبار" button).</summary>
    public Action OnShowBalanceGatewaysRequested;

    /// <summary>
    /// Assigning WalletBalance here already fires OnWalletBalanceChanged, so the derived balance
    /// texts are correct from the first binding.
    /// </summary>
    public PurchasePopupViewModel(
        ApiService apiService,
        PaymentApiService paymentApiService,
        MellatPaymentFlowService mellatPaymentFlow,
        SamanPaymentFlowService samanPaymentFlow,
        IUserService userService,
        int productId,
        string name,
        decimal filePrice,
        decimal userCreadit,
        string Image)
    {
        this._apiService = apiService;
        this._paymentApiService = paymentApiService;
        this._mellatPaymentFlow = mellatPaymentFlow;
        this._samanPaymentFlow = samanPaymentFlow;
        this._userService = userService;

        ProductId = productId;
        FileName = name;
        Price = filePrice;
        WalletBalance = userCreadit;
        ProductImage = Image;
    }

    /// <summary>
    /// Returns null when the balance is short, so callers must handle a null result after the
    /// gateway panel is requested.
    /// </summary>
    public async Task<PurchasePaymentResult> ExecuteActionAsync()
    {
        if (WalletBalance >= Price)
        {
            return await BuyFileAsync();
        }

        OnShowBalanceGatewaysRequested?.Invoke();
        return null;
    }

    public async Task<PurchasePaymentResult> DirectPayAsync(CancellationToken cancellationToken = default)
    {
        if (IsBusy)
            return PurchasePaymentResult.Error("عملیات دیگری در حال انجام است.");

        try
        {
            // Both flags are set before the connectivity check so it is covered too, and the
            // finally block clears them on every return path and on exceptions.
            IsBusy = true;
            AppStartupState.SetPaymentInProgress(true);

            if (ConnectivityStateService.IsLocalTransportUnavailable())
            {
                return PurchasePaymentResult.Error(
                    "اتصال اینترنت برقرار نیست.\nپس از اتصال دوباره تلاش کنید.");
            }

            // The gateway name is compared exactly, and any value other than "Mellat" or "Saman"
            // ends in an error result.
            if (SelectedGateway == "Mellat")
            {
                return await DirectPayMellatAsync(cancellationToken);
            }

            if (SelectedGateway != "Saman")
            {
                return PurchasePaymentResult.Error("درگاه پرداخت انتخاب نشده است.");
            }

            return await DirectPaySamanAsync(cancellationToken);
        }
        finally
        {
            AppStartupState.SetPaymentInProgress(false);
            IsBusy = false;
        }
    }

    private async Task<PurchasePaymentResult> DirectPayMellatAsync(
        CancellationToken cancellationToken)
    {
        // The cast truncates any fraction of Price, so 12500.9 is sent as 12500. The single
        // product id marks this as a product purchase.
        var result = await _mellatPaymentFlow.PayAsync(
            (long)Price,
            "purchase",
            new[] { ProductId },
            cancellationToken);

        // A payment the gateway reports as unsuccessful maps to Failed. Any other incomplete flow
        // maps to Error, with a default text when the flow gives no message.
        if (result.Payment is { IsSuccess: false })
            return PurchasePaymentResult.Failed("خرید ناموفق بود.");

        if (!result.IsCompletedSuccessfully)
        {
            return PurchasePaymentResult.Error(string.IsNullOrWhiteSpace(result.ErrorMessage)
                ? "امکان اتصال به درگاه پرداخت وجود ندارد."
                : result.ErrorMessage!);
        }

        // Paying by card does not touch the wallet, so UserCredit reports the current local
        // balance truncated to int.
        IsPurchased = true;
        var purchaseResult = new PurchaseProductResponse
        {
            Success = true,
            IsPurchased = true,
            UserCredit = (int)WalletBalance,
            Message = "خرید با موفقیت انجام شد.",
        };
        return PurchasePaymentResult.Succeeded(purchaseResult);
    }

    private async Task<PurchasePaymentResult> DirectPaySamanAsync(
        CancellationToken cancellationToken)
    {
        var result = await _samanPaymentFlow.PayAsync(
            (long)Price,
            "purchase",
            new[] { ProductId },
            cancellationToken);

        // Checked before IsSuccess so that an ambiguous Saman result is shown as an error to
        // investigate, not as a declined payment.
        if (result.Payment?.IsAmbiguous == true)
            return PurchasePaymentResult.Error("وضعیت پرداخت نامشخص است. لطفاً سوابق تراکنش را بررسی کنید.");

        if (result.Payment is { IsSuccess: false })
            return PurchasePaymentResult.Failed("خرید ناموفق بود.");

        if (!result.IsCompletedSuccessfully)
        {
            return PurchasePaymentResult.Error(string.IsNullOrWhiteSpace(result.ErrorMessage)
                ? "امکان اتصال به درگاه پرداخت وجود ندارد."
                : result.ErrorMessage!);
        }

        IsPurchased = true;
        var purchaseResult = new PurchaseProductResponse
        {
            Success = true,
            IsPurchased = true,
            UserCredit = (int)WalletBalance,
            Message = "خرید با موفقیت انجام شد.",
        };
        return PurchasePaymentResult.Succeeded(purchaseResult);
    }

    /// <summary>Refreshes wallet balance after a successful credit-gateway payment.</summary>
    public async Task<CreditIncreaseResult> IncreaseCreditForPurchaseAsync(long amount, CancellationToken cancellationToken = default)
    {
        // Amounts rejected by CreditAmountLimits return Failed before any gateway is contacted.
        if (!Utilities.CreditAmountLimits.IsValid(amount))
            return CreditIncreaseResult.Failed("مبلغ باید بین ۱۰۰,۰۰۰ تا ۵,۰۰۰,۰۰۰ ریال باشد.");

        // Unlike DirectPayAsync, any gateway value other than "Mellat" falls through to Saman
        // here.
        if (SelectedGateway == "Mellat")
        {
            return await IncreaseCreditMellatAsync(amount, cancellationToken);
        }

        return await IncreaseCreditSamanAsync(amount, cancellationToken);
    }

    private async Task<CreditIncreaseResult> IncreaseCreditMellatAsync(long amount, CancellationToken cancellationToken)
    {
        // A null product list makes this a pure credit top-up.
        var result = await _mellatPaymentFlow.PayAsync(amount, "credit", null, cancellationToken);

        if (result.Payment is { IsSuccess: false })
            return CreditIncreaseResult.Failed("افزایش اعتبار ناموفق بود.");

        if (!result.IsCompletedSuccessfully)
        {
            return CreditIncreaseResult.Error(string.IsNullOrWhiteSpace(result.ErrorMessage)
                ? "امکان اتصال به درگاه پرداخت وجود ندارد."
                : result.ErrorMessage!);
        }

        // The new balance is read back from the server profile. If that refresh fails silently,
        // Succeeded reports the old WalletBalance.
        await RefreshWalletBalanceAsync();
        return CreditIncreaseResult.Succeeded((long)WalletBalance);
    }

    private async Task<CreditIncreaseResult> IncreaseCreditSamanAsync(long amount, CancellationToken cancellationToken)
    {
        // The Saman top-up follows the same result order as DirectPaySamanAsync: ambiguous, then
        // declined, then incomplete.
        var result = await _samanPaymentFlow.PayAsync(amount, "credit", null, cancellationToken);

        if (result.Payment?.IsAmbiguous == true)
            return CreditIncreaseResult.Error("وضعیت پرداخت نامشخص است. لطفاً سوابق تراکنش را بررسی کنید.");

        if (result.Payment is { IsSuccess: false })
            return CreditIncreaseResult.Failed("افزایش اعتبار ناموفق بود.");

        if (!result.IsCompletedSuccessfully)
        {
            return CreditIncreaseResult.Error(string.IsNullOrWhiteSpace(result.ErrorMessage)
                ? "امکان اتصال به درگاه پرداخت وجود ندارد."
                : result.ErrorMessage!);
        }

        await RefreshWalletBalanceAsync();
        return CreditIncreaseResult.Succeeded((long)WalletBalance);
    }

    /// <summary>
    /// Tops the wallet up by amount through the selected gateway, then buys the product with the
    /// new credit.
    /// </summary>
    public async Task<PurchasePaymentResult> ProcessPaymentAndPurchaseAsync(long amount, CancellationToken cancellationToken = default)
    {
        var increase = await IncreaseCreditForPurchaseAsync(amount, cancellationToken);

        // Cancellation is checked only after the top-up, so a top-up that went through still
        // returns OperationCanceled. The credit stays in the wallet and nothing is bought.
        if (cancellationToken.IsCancellationRequested)
            return new PurchasePaymentResult { Outcome = PurchasePaymentOutcome.OperationCanceled };

        // A declined top-up keeps the Failed meaning, while ambiguous, rejected-amount or
        // connection results become Error.
        if (increase.Outcome == CreditIncreaseOutcome.PaymentFailed)
            return PurchasePaymentResult.Failed(increase.Message);

        if (increase.Outcome != CreditIncreaseOutcome.Success)
            return PurchasePaymentResult.Error(increase.Message);

        // BuyFileAsync takes no token. Any outcome other than Success, including busy or network
        // errors, is reported as PurchaseFailed and keeps its message.
        var purchase = await BuyFileAsync();
        return purchase.Outcome == PurchasePaymentOutcome.Success
            ? purchase
            : new PurchasePaymentResult { Outcome = PurchasePaymentOutcome.PurchaseFailed, Message = purchase.Message };
    }

    /// <summary>
    /// The toolkit generates a SelectGatewayCommand from this method for the view to bind to.
    /// </summary>
    [RelayCommand]
    private void SelectGateway(string gateway) => SelectedGateway = gateway;

    private async Task<PurchasePaymentResult> BuyFileAsync()
    {
        if (IsBusy)
            return PurchasePaymentResult.Error("عملیات دیگری در حال انجام است.");

        try
        {
            IsBusy = true;
            AppStartupState.SetPaymentInProgress(true);

            if (ConnectivityStateService.IsLocalTransportUnavailable())
            {
                return PurchasePaymentResult.Error(
                    "اتصال اینترنت برقرار نیست.\nپس از اتصال دوباره تلاش کنید.");
            }

            var request = new PurchaseProductRequest
            {
                ProductId = ProductId
            };
            // The server performs the wallet debit. Only the product id is sent, so the price
            // comes from the server side.
            var result = await _apiService.TryPostAsync<PurchaseProductRequest, PurchaseProductResponse>(
                "api/Products/PurchaseWithWallet",
                request);

            // A failed call or an empty body becomes Error, with text chosen from the call
            // outcome.
            if (result.Outcome != ApiCallOutcome.Success || result.Data == null)
                return PurchasePaymentResult.Error(ApiErrorMessages.FromOutcome(result.Outcome));

            // Even when the server declines the purchase, the response carries its view of the
            // credit. That value is copied into the view model and the user service so the popup
            // shows the right balance and button.
            if (!result.Data.Success)
            {
                WalletBalance = result.Data.UserCredit;
                _userService.UpdateCredit(result.Data.UserCredit);
                NotifyBalanceChanged();
                return PurchasePaymentResult.Failed(
                    string.IsNullOrWhiteSpace(result.Data.Message)
                        ? "خرید ناموفق بود."
                        : result.Data.Message);
            }

            // IsPurchased is taken from the server response rather than forced to true.
            IsPurchased = result.Data.IsPurchased;
            return PurchasePaymentResult.Succeeded(result.Data);
        }
        finally
        {
            AppStartupState.SetPaymentInProgress(false);
            IsBusy = false;
        }
    }

    /// <summary>
    /// Read-only refresh used after a top-up. Any failure, whether a non-success outcome or an
    /// exception, leaves WalletBalance and the user service untouched.
    /// </summary>
    private async Task RefreshWalletBalanceAsync()
    {
        try
        {
            var profileResult = await _apiService.TryGetAsync<AuthUserDTO>(
                "api/users/getProfile",
                false);
            if (profileResult.Outcome == ApiCallOutcome.Success && profileResult.Data != null)
            {
                WalletBalance = profileResult.Data.UserCredit;
                _userService.UpdateCredit(profileResult.Data.UserCredit);
                NotifyBalanceChanged();
            }
        }
        catch
        {
            // Ignore refresh failures.
        }
    }

    /// <summary>
    /// These properties are computed from WalletBalance and Price and have no generated
    /// notifications, so they must be raised by hand whenever the balance changes.
    /// </summary>
    private void NotifyBalanceChanged()
    {
        OnPropertyChanged(nameof(ActionButtonText));
        OnPropertyChanged(nameof(HasSufficientBalance));
        OnPropertyChanged(nameof(InsufficientBalanceMessage));
        OnPropertyChanged(nameof(SufficientBalanceMessage));
    }

    /// <summary>
    /// The user service credit is updated first, even when there are no subscribers.
    /// </summary>
    public async Task NotifyPurchaseCompletedAsync(PurchaseProductResponse result)
    {
        _userService.UpdateCredit(result.UserCredit);

        var handlers = PurchaseCompleted;
        if (handlers == null)
            return;

        // Handlers are awaited one after another in subscription order. An exception from one
        // stops the ones after it and reaches the caller.
        foreach (var handler in handlers.GetInvocationList())
            await ((Func<PurchaseProductResponse, Task>)handler)(result);
    }

    /// <summary>
    /// A toolkit hook that runs only when the generated setter sees a new value.
    /// </summary>
    partial void OnWalletBalanceChanged(decimal value) => NotifyBalanceChanged();

    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(IsNotBusy));
}
