using MobApp.Models;
using Shared.Payments;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MobApp.Services;

/// <summary>
/// Saman counterpart of <see cref="MellatPaymentFlowService"/>: the same flow through the Saman
/// initiate and status routes.
/// </summary>
public class SamanPaymentFlowService : MellatPaymentFlowService
{
    /// <summary>
    /// Separate reference to the same service instance passed to the base constructor, used by both
    /// overrides below.
    /// </summary>
    private readonly PaymentApiService _paymentApiService;

    public SamanPaymentFlowService(PaymentApiService paymentApiService)
        : base(paymentApiService)
    {
        _paymentApiService = paymentApiService;
    }

    protected override async Task<ApiGetResult<MellatInitiateResponse>> InitiateAsync(
        long amount, string paymentType, List<int>? productIds, CancellationToken cancellationToken)
    {
        var result = await _paymentApiService.InitiateSamanPaymentAsync(amount, paymentType, productIds, cancellationToken);
        // Outcome, data and status code are copied into the Mellat result type, so the inherited
        // flow handles the Saman reply unchanged.
        return new ApiGetResult<MellatInitiateResponse> { Outcome = result.Outcome, Data = result.Data, StatusCode = result.StatusCode };
    }

    /// <summary>
    /// The Saman status route already returns PaymentStatusResponse, so it passes straight through.
    /// </summary>
    protected override Task<ApiGetResult<PaymentStatusResponse>> GetStatusAsync(string saleOrderId, CancellationToken cancellationToken) =>
        _paymentApiService.GetSamanPaymentStatusAsync(saleOrderId, cancellationToken);
}
