/*
 * Fetches paged transaction lists and a totals summary from the server API and converts the wire
 * DTOs into app models wrapped in ApiGetResult. Both calls follow one rule: a non-success outcome
 * is passed through with its status code. A success that carries no body is reported as
 * ServerError, so Data is only set when Outcome is Success.
 */
using MobApp.Models;
using MobApp.Models.Enums;
using Shared.Transactions;

namespace MobApp.Services;

public class TransactionService : ITransactionService
{
    private readonly ApiService _apiService;

    public TransactionService(ApiService apiService)
    {
        _apiService = apiService;
    }

    public async Task<ApiGetResult<PagedResult<TransactionItem>>> GetTransactionsAsync(int page, int pageSize = 10, TransactionFilter filter = TransactionFilter.All)
    {
        // The filter is sent as its underlying integer, not its name, so server and app must agree
        // on the enum values.
        var url = $"api/transactions?page={page}&pageSize={pageSize}&filter={(int)filter}";
        var response = await _apiService.TryGetAsync<PagedTransactionResult>(url);
        
        if (response.Outcome != ApiCallOutcome.Success || response.Data is null)
        {
            return new ApiGetResult<PagedResult<TransactionItem>>
            {
                Outcome = response.Outcome == ApiCallOutcome.Success ? ApiCallOutcome.ServerError : response.Outcome,
                StatusCode = response.StatusCode
            };
        }

        var data = response.Data;
        return new ApiGetResult<PagedResult<TransactionItem>>
        {
            Outcome = ApiCallOutcome.Success,
            Data = new PagedResult<TransactionItem>
            {
                Items = data.Items.Select(MapItem).ToList(),
                TotalCount = data.TotalCount,
                Page = data.Page,
                HasMore = data.HasMore
            }
        };
    }

    public async Task<ApiGetResult<TransactionSummary>> GetSummaryAsync()
    {
        // On success only the three totals are copied into the app model, and the status code is
        // left unset.
        var response = await _apiService.TryGetAsync<TransactionSummaryDto>("api/transactions/summary");
        
        if (response.Outcome != ApiCallOutcome.Success || response.Data is null)
        {
            return new ApiGetResult<TransactionSummary>
            {
                Outcome = response.Outcome == ApiCallOutcome.Success ? ApiCallOutcome.ServerError : response.Outcome,
                StatusCode = response.StatusCode
            };
        }

        var data = response.Data;
        return new ApiGetResult<TransactionSummary>
        {
            Outcome = ApiCallOutcome.Success,
            Data = new TransactionSummary
            {
                TotalPurchaseAmount = data.TotalPurchaseAmount,
                TotalTopUpAmount = data.TotalTopUpAmount,
                FailedCount = data.FailedCount
            }
        };
    }

    /// <summary>
    /// Integer codes are cast straight to the app's enums with no range check, so an unknown code
    /// becomes an unnamed enum value. A missing payment method stays null.
    /// </summary>
    private static TransactionItem MapItem(TransactionItemDto dto)
    {
        return new TransactionItem
        {
            Id = dto.Id,
            Type = (TransactionType)dto.Type,
            Status = (TransactionStatus)dto.Status,
            Date = dto.Date,
            Amount = dto.Amount,
            ProductName = dto.ProductName,
            ProductImageString = dto.ProductImageString,
            PaymentMethod = dto.PaymentMethod.HasValue ? (PaymentMethod)dto.PaymentMethod.Value : null
        };
    }
}
