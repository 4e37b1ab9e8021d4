using System.Threading.Tasks;
using MobApp.Models;
using MobApp.Models.Enums;

namespace MobApp.Services;

/// <summary>
/// Service interface for transaction APIs.
/// </summary>
public interface ITransactionService
{
    /// <summary>
    /// Get account transaction list with pagination and filtering.
    /// </summary>
    Task<ApiGetResult<PagedResult<TransactionItem>>> GetTransactionsAsync(
        int page, 
        int pageSize = 10, 
        TransactionFilter filter = TransactionFilter.All);

    /// <summary>
    /// Get transaction summary (current credit, total purchase, total top-up).
    /// </summary>
    Task<ApiGetResult<TransactionSummary>> GetSummaryAsync();
}
