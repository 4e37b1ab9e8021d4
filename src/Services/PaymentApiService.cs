/*
 * Wraps the payment endpoints of the shared API client. Two initiate calls post an amount, payment
 * type and optional product ids, and two status lookups take a sale order id, one pair per
 * gateway. All four call in authorized mode with error display off, so each result carries an
 * outcome for the caller to map.
 */
using Shared.Payments;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MobApp.Services
{
    public class PaymentApiService
    {
        private readonly ApiService _apiService;

        public PaymentApiService(ApiService apiService)
        {
            _apiService = apiService;
        }

        /// <summary>
        /// Failures come back as a result outcome instead of an exception because showErrors is
        /// false.
        /// </summary>
        public async Task<ApiGetResult<MellatInitiateResponse>> InitiateMellatPaymentAsync(
            long amount,
            string paymentType,
            List<int>? productIds = null,
            CancellationToken token = default)
        {
            // A null product list is sent as null, not as an empty list.
            var request = new MellatInitiateRequest
            {
                Amount = amount,
                PaymentType = paymentType,
                ProductIds = productIds
            };

            return await _apiService.TryPostAsync<MellatInitiateRequest, MellatInitiateResponse>(
                "api/mellat/initiate",
                request,
                showErrors: false,
                ct: token,
                authMode: ApiService.ApiAuthMode.Authorized,
                unauthorizedCheckOnlyWhenAuthenticated: true);
        }

        public async Task<ApiGetResult<SamanInitiateResponse>> InitiateSamanPaymentAsync(
            long amount,
            string paymentType,
            List<int>? productIds = null,
            CancellationToken token = default)
        {
            var request = new SamanInitiateRequest
            {
                Amount = amount,
                PaymentType = paymentType,
                ProductIds = productIds
            };

            // Same request shape as the Mellat call, but a separate endpoint and response type.
            return await _apiService.TryPostAsync<SamanInitiateRequest, SamanInitiateResponse>(
                "api/saman/initiate",
                request,
                showErrors: false,
                ct: token,
                authMode: ApiService.ApiAuthMode.Authorized,
                unauthorizedCheckOnlyWhenAuthenticated: true);
        }

        public async Task<ApiGetResult<PaymentStatusResponse>> GetSamanPaymentStatusAsync(
            string saleOrderId,
            CancellationToken token = default)
        {
            // The id is escaped as a single path segment, so an id such as "a/b" is sent as
            // "a%2Fb" and cannot change the route.
            return await _apiService.TryGetAsync<PaymentStatusResponse>(
                $"api/saman/status/{Uri.EscapeDataString(saleOrderId)}",
                showErrors: false,
                token: token,
                authMode: ApiService.ApiAuthMode.Authorized);
        }

        /// <summary>
        /// Despite the general name, this queries the Mellat status endpoint; the recovery service
        /// uses it as the fallback after the Saman lookup.
        /// </summary>
        public async Task<ApiGetResult<PaymentStatusResponse>> GetPaymentStatusAsync(
            string saleOrderId,
            CancellationToken token = default)
        {
            return await _apiService.TryGetAsync<PaymentStatusResponse>(
                $"api/mellat/status/{Uri.EscapeDataString(saleOrderId)}",
                showErrors: false,
                token: token,
                authMode: ApiService.ApiAuthMode.Authorized);
        }
    }
}
