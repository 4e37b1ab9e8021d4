// Stand-in for the app's backend: the HTTP API the app calls, as an ASP.NET Core minimal API that tests can start in process.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Shared.AppUpdate;
using Shared.Auth;
using Shared.Branches;
using Shared.Payments;
using Shared.Products;
using Shared.Transactions;
using Shared.Users;

namespace Server;

/// <summary>An SMS the server "sent": also printed as "SMS to {Phone}: {Text}".</summary>
public sealed record SentSms(string Phone, string Text);

public sealed class BackendServer : IAsyncDisposable
{
    private const int OtpLimitPerHour = 5;
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);
    private const int CodeMaxFailedTries = 5;

    private readonly WebApplication _app;
    private readonly Store _store;
    private readonly byte[] _key;
    private readonly Dictionary<string, byte[]> _images = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, byte[]> _audio = new(StringComparer.OrdinalIgnoreCase);
    private readonly byte[] _apk;
    private readonly string _apkSha256;
    private readonly List<SentSms> _sms = new();

    public string BaseUrl { get; private set; } = "";

    /// <summary>Every SMS sent since start, oldest first.</summary>
    public IReadOnlyList<SentSms> SentSms { get { lock (_sms) return _sms.ToArray(); } }

    public event Action<SentSms>? SmsSent;

    /// <summary>Raised with the sale order id each time a gateway payment is initiated (before the app gets the payment URL).</summary>
    public event Action<string>? OrderInitiated;

    /// <summary>Raised with the page number each time a page of transactions is asked for (before it is answered).</summary>
    public event Action<int>? TransactionsPageRequested;

    private BackendServer(WebApplication app, Store store)
    {
        _app = app;
        _store = store;
        _key = Convert.FromBase64String(store.State.JwtKey);

        foreach (var p in store.State.Products)
        {
            _images[$"product_{p.Id}.png"] = Media.Png(96, R(p.Color), G(p.Color), B(p.Color));
            _audio[p.AudioFile] = Media.Wav(8000, p.AudioSeconds, p.ToneHz);
        }
        _images["default-cover.png"] = Media.Png(96, 0x9E, 0x9E, 0x9E);
        foreach (var n in store.State.News)
            _images[$"news_{n.Id}.png"] = Media.Png(96, R(n.Color), G(n.Color), B(n.Color));
        _apk = Media.UpdatePackage(store.State.AppUpdate.VersionName);
        _apkSha256 = Convert.ToHexStringLower(SHA256.HashData(_apk));
    }

    public static async Task<BackendServer> StartAsync(int port, string dataFile)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.Logging.AddConsole();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseKestrel(o => o.Listen(IPAddress.Loopback, port));
        // The host process (Program.cs or a test) decides when to stop; no console signal handling here.
        builder.Services.AddSingleton<IHostLifetime, HostedInProcessLifetime>();
        var app = builder.Build();

        var server = new BackendServer(app, new Store(dataFile));
        server.MapEndpoints();
        await app.StartAsync();

        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        server.BaseUrl = address.Replace("[::1]", "127.0.0.1").TrimEnd('/');
        return server;
    }

    public Task StopAsync() => _app.StopAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    /// <summary>
    /// The gateway's confirmation of a sale order, as a bank callback would give it: credits the
    /// wallet or records the purchase. Returns false when the order is unknown or already paid.
    /// </summary>
    public bool MarkOrderPaid(string saleOrderId)
    {
        lock (_store.Gate)
        {
            var s = _store.State;
            var order = s.Orders.FirstOrDefault(o => o.SaleOrderId == saleOrderId);
            if (order is null || order.Status == "success")
                return false;
            var user = s.Users.FirstOrDefault(u => u.Id == order.UserId);
            if (user is null)
                return false;

            order.Status = "success";
            order.ResultCode = 0;
            if (order.PaymentType == "credit")
            {
                user.Credit += order.Amount;
            }
            else
            {
                foreach (int pid in order.ProductIds)
                    if (!Owns(user.Id, pid))
                        s.Purchases.Add(new PurchaseRec { UserId = user.Id, ProductId = pid, Utc = DateTime.UtcNow });
            }
            foreach (var t in s.Transactions.Where(t => t.SaleOrderId == saleOrderId))
                t.Status = "success";
            _store.Save();
            return true;
        }
    }

    /// <summary>A news item published on the backend, as its editors would; the app gets it with the latest news.</summary>
    public void PublishNews(string title, string body, string color = "#8E44AD")
    {
        lock (_store.Gate)
        {
            var n = new NewsRec { Id = _store.State.News.Max(x => x.Id) + 1, Title = title, Body = body, Color = color };
            _images[$"news_{n.Id}.png"] = Media.Png(96, R(n.Color), G(n.Color), B(n.Color));
            _store.State.News.Add(n);
            _store.Save();
        }
    }

    private void MapEndpoints()
    {
        var app = _app;

        // ---------- auth and users ----------
        app.MapPost("api/auth/login", (LoginRequest req) =>
        {
            lock (_store.Gate)
            {
                var user = FindUser(req.UserName);
                if (user is null || string.IsNullOrEmpty(req.Password) || !PasswordHasher.Verify(req.Password, user.PasswordHash))
                    return Results.Unauthorized();
                return Results.Json(new
                {
                    token = IssueToken(user),
                    userId = user.Id,
                    userName = user.UserName,
                    userTitle = user.Title,
                    userMemberCode = user.MemberCode,
                    userCredit = (int)user.Credit,
                });
            }
        });

        app.MapGet("api/users/getProfile", (HttpContext ctx) =>
        {
            lock (_store.Gate)
            {
                var user = CurrentUser(ctx);
                return user is null ? Results.Unauthorized() : Results.Json(ToProfile(user));
            }
        });

        app.MapPost("api/users/ExistsUserName", (ExistsUserName req) =>
        {
            lock (_store.Gate)
                return Results.Json(new { existsUserName = FindUser(req.UserName) is not null });
        });

        app.MapPost("api/users/otpRequest", (OtpRequestBody req, HttpContext ctx) =>
        {
            string phone = NormalizePhone(req.Username ?? req.Phone);
            if (!IsValidPhone(phone))
                return Results.Json(false);
            string device = string.IsNullOrWhiteSpace(req.DeviceId)
                ? "ip:" + ctx.Connection.RemoteIpAddress
                : req.DeviceId.Trim();
            lock (_store.Gate)
            {
                if (CountOtpEvents("device:" + device) >= OtpLimitPerHour || CountOtpEvents("phone:" + phone) >= OtpLimitPerHour)
                    return Results.Json(false);
                var now = DateTime.UtcNow;
                _store.State.OtpEvents.Add(new OtpEventRec { Key = "device:" + device, Utc = now });
                _store.State.OtpEvents.Add(new OtpEventRec { Key = "phone:" + phone, Utc = now });
                _store.Save();
                return Results.Json(true);
            }
        });

        // Sign-in code: Code "0" asks for a new code for an existing account.
        app.MapPost("api/users/updateUserVerificationCode", (VerificationCodeCheckAndUpdate req) =>
        {
            string phone = NormalizePhone(req.PhoneNumber);
            lock (_store.Gate)
            {
                if (FindUser(phone) is null)
                    return Results.Json(false);
                return Results.Json(SendCode(phone, "login"));
            }
        });

        app.MapPost("api/users/checkUserVerificationCode", (VerificationCodeCheckAndUpdate req) =>
        {
            string phone = NormalizePhone(req.PhoneNumber);
            lock (_store.Gate)
                return Results.Json(FindUser(phone) is not null && CheckCode(phone, "login", req.Code, TimeSpan.FromMinutes(5)));
        });

        app.MapPost("api/users/isVerifyUser", (IsVerifyUser req) =>
        {
            string phone = NormalizePhone(req.SystemUserName);
            lock (_store.Gate)
            {
                var user = FindUser(phone);
                if (user is null || !ConsumeVerified(phone, "login"))
                    return Results.Json(new AuthResponse { IsSuccess = false, Message = "کد تایید برای این شماره ثبت نشده است." });
                return Results.Json(ToAuthResponse(user));
            }
        });

        // Registration code: OtpCode "0" asks for a new code for a phone with no account yet.
        app.MapPost("api/users/userOtpRequest", (UserOtpRequests req) =>
        {
            string phone = NormalizePhone(req.Phone);
            if (!IsValidPhone(phone))
                return Results.Json(false);
            lock (_store.Gate)
            {
                if (FindUser(phone) is not null)
                    return Results.Json(false);
                return Results.Json(SendCode(phone, "signup"));
            }
        });

        app.MapPost("api/users/checkUserOtpRequests", (UserOtpRequests req) =>
        {
            string phone = NormalizePhone(req.Phone);
            lock (_store.Gate)
                return Results.Json(CheckCode(phone, "signup", req.OtpCode, TimeSpan.FromMinutes(15)));
        });

        app.MapPost("api/users/SignupUser", (User req) =>
        {
            string phone = NormalizePhone(req.SystemUserName);
            string title = (req.SystemUserTitle ?? "").Trim();
            string memberCode = (req.SystemUserMemberCode ?? "").Trim();
            lock (_store.Gate)
            {
                string? refusal =
                    !IsValidPhone(phone) ? "شماره تلفن معتبر نیست." :
                    FindUser(phone) is not null ? "این شماره تلفن قبلاً ثبت شده است." :
                    title.Length == 0 ? "نام وارد نشده است." :
                    (req.SystemUserPassword ?? "").Length < 4 ? "رمز عبور باید دست‌کم ۴ نویسه باشد." :
                    memberCode.Length is 0 or > 32 ? "کد عضویت معتبر نیست." :
                    !ConsumeVerified(phone, "signup") ? "شماره تلفن تایید نشده است." :
                    null;
                if (refusal is not null)
                    return Results.Json(new AuthResponse { IsSuccess = false, Message = refusal });

                var s = _store.State;
                var user = new UserRec
                {
                    Id = s.NextUserId++,
                    UserName = phone,
                    Title = title,
                    PasswordHash = PasswordHasher.Hash(req.SystemUserPassword!),
                    MemberCode = memberCode,
                    Credit = 0,
                    CreatedUtc = DateTime.UtcNow,
                };
                s.Users.Add(user);
                _store.Save();
                return Results.Json(ToAuthResponse(user));
            }
        });

        app.MapPut("api/users/updateMemberCode", (MemberCodeBody req, HttpContext ctx) =>
        {
            string code = (req.MemberCode ?? "").Trim();
            lock (_store.Gate)
            {
                var user = CurrentUser(ctx);
                if (user is null)
                    return Results.Unauthorized();
                if (code.Length is 0 or > 32)
                    return Results.BadRequest("کد عضویت معتبر نیست.");
                user.MemberCode = code;
                _store.Save();
                return Results.Json("کد عضویت ذخیره شد.");
            }
        });

        app.MapPut("api/users/changePassword", (PasswordBody req, HttpContext ctx) =>
        {
            lock (_store.Gate)
            {
                var user = CurrentUser(ctx);
                if (user is null)
                    return Results.Unauthorized();
                if ((req.Password ?? "").Length < 4)
                    return Results.BadRequest("رمز عبور باید دست‌کم ۴ نویسه باشد.");
                user.PasswordHash = PasswordHasher.Hash(req.Password!);
                _store.Save();
                return Results.Json("رمز عبور تغییر کرد.");
            }
        });

        // ---------- branches ----------
        app.MapGet("api/Branches", () =>
        {
            lock (_store.Gate)
                return Results.Json(_store.State.Branches.OrderBy(b => b.Id).Select(b => new
                {
                    branchId = b.Id,
                    branchName = b.Name,
                    branchCode = b.Code,
                    branchPhoneNumber = b.Phone,
                    cityName = b.City,
                    latitude = b.Latitude,
                    longitude = b.Longitude,
                }).ToList());
        });

        app.MapGet("api/Branches/{id:int}", (int id) =>
        {
            lock (_store.Gate)
            {
                var b = _store.State.Branches.FirstOrDefault(x => x.Id == id);
                return b is null
                    ? Results.NotFound()
                    : Results.Json(new BranchDetail { BranchName = b.Name, BranchPhoneNumber = b.Phone, Latitude = b.Latitude, Longitude = b.Longitude });
            }
        });

        // ---------- products ----------
        // Catalogue: anonymous; remainID / remainProductsDate give only rows newer than those.
        app.MapMethods("api/Products", ["GET", "HEAD"], (HttpContext ctx, int? remainID, DateTime? remainProductsDate) =>
        {
            lock (_store.Gate)
            {
                var user = CurrentUser(ctx);
                var owned = OwnedSet(user?.Id);
                var rows = _store.State.Products
                    .Where(p => (remainID is null && remainProductsDate is null)
                        || (remainID is not null && p.Id > remainID)
                        || (remainProductsDate is not null && p.RegisterDate > remainProductsDate))
                    .OrderByDescending(p => p.RegisterDate).ThenByDescending(p => p.Id)
                    .Select(p => ToDto(p, owned, ctx)).ToList();
                AddLatestIdHeader(ctx);
                return Results.Json(rows);
            }
        });

        app.MapGet("api/Products/GetProducts", (HttpContext ctx, int? userId, string? searchTerm, int? page, int? pageSize, string? sortBy) =>
        {
            int p = Math.Max(1, page ?? 1);
            int size = Math.Clamp(pageSize ?? 10, 1, 100);
            lock (_store.Gate)
            {
                var owned = OwnedSet(userId);
                IEnumerable<ProductRec> rows = _store.State.Products;
                if (!string.IsNullOrWhiteSpace(searchTerm))
                    rows = rows.Where(x => x.Name.Contains(searchTerm.Trim(), StringComparison.OrdinalIgnoreCase));
                if (string.Equals(sortBy, "purchased", StringComparison.OrdinalIgnoreCase))
                    rows = rows.Where(x => owned.Contains(x.Id));
                var list = rows.OrderByDescending(x => x.RegisterDate).ThenByDescending(x => x.Id)
                    .Skip((p - 1) * size).Take(size)
                    .Select(x => ToDto(x, owned, ctx)).ToList();
                AddLatestIdHeader(ctx);
                return Results.Json(list);
            }
        });

        // Purchased products of the signed-in user.
        app.MapGet("api/Products/{userId:int}", (int userId, HttpContext ctx) =>
        {
            lock (_store.Gate)
            {
                var user = CurrentUser(ctx);
                if (user is null)
                    return Results.Unauthorized();
                if (user.Id != userId)
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                var owned = OwnedSet(user.Id);
                return Results.Json(_store.State.Products.Where(x => owned.Contains(x.Id))
                    .OrderByDescending(x => x.RegisterDate).ThenByDescending(x => x.Id)
                    .Select(x => ToDto(x, owned, ctx)).ToList());
            }
        });

        app.MapPost("api/Products/PurchaseWithWallet", (PurchaseProductRequest req, HttpContext ctx) =>
        {
            lock (_store.Gate)
            {
                var user = CurrentUser(ctx);
                if (user is null)
                    return Results.Unauthorized();
                var product = _store.State.Products.FirstOrDefault(x => x.Id == req.ProductId);
                if (product is null)
                    return Results.Json(new PurchaseProductResponse { Success = false, UserCredit = (int)user.Credit, Message = "محصول پیدا نشد." });
                if (Owns(user.Id, product.Id))
                    return Results.Json(new PurchaseProductResponse { Success = true, IsPurchased = true, UserCredit = (int)user.Credit, Message = "این محصول قبلاً خریداری شده است." });
                if (user.Credit < product.Price)
                    return Results.Json(new PurchaseProductResponse { Success = false, IsPurchased = false, UserCredit = (int)user.Credit, Message = "اعتبار کیف پول کافی نیست." });

                user.Credit -= product.Price;
                _store.State.Purchases.Add(new PurchaseRec { UserId = user.Id, ProductId = product.Id, Utc = DateTime.UtcNow });
                AddTransaction(user.Id, type: 0, "success", paymentMethod: 0, product.Price, product.Id, null);
                _store.Save();
                return Results.Json(new PurchaseProductResponse { Success = true, IsPurchased = true, UserCredit = (int)user.Credit, Message = "خرید با موفقیت انجام شد." });
            }
        });

        app.MapGet("api/Products/{id:int}/fileinfo", (int id, HttpContext ctx) =>
        {
            lock (_store.Gate)
            {
                var (error, product) = OwnedProduct(ctx, id);
                if (error is not null)
                    return error;
                return Results.Json(new ProductFileRoot
                {
                    Files = [new ProductFileInfo { FileName = product!.AudioFile, Size = _audio[product.AudioFile].Length }],
                });
            }
        });

        app.MapGet("api/Products/{id:int}/stream-token", (int id, HttpContext ctx) =>
        {
            lock (_store.Gate)
            {
                var (error, product) = OwnedProduct(ctx, id);
                if (error is not null)
                    return error;
                var user = CurrentUser(ctx)!;
                string token = Jwt.Issue(_key, new Dictionary<string, object>
                {
                    ["sub"] = user.Id.ToString(),
                    ["scope"] = "stream",
                    ["file"] = product!.AudioFile,
                    ["exp"] = DateTimeOffset.UtcNow.AddHours(6).ToUnixTimeSeconds(),
                });
                return Results.Json(new StreamTokenResponse { Token = token });
            }
        });

        // Audio, authorised by the stream token in the query; GET and HEAD, with Range (206).
        app.MapMethods("api/products/stream/{file}", ["GET", "HEAD"], (string file, string? token) =>
        {
            var claims = Jwt.Validate(_key, token);
            if (claims is null || Str(claims, "scope") != "stream" || !string.Equals(Str(claims, "file"), file, StringComparison.OrdinalIgnoreCase))
                return Results.Unauthorized();
            if (!_audio.TryGetValue(file, out var bytes))
                return Results.NotFound();
            return Results.Bytes(bytes, "audio/wav", enableRangeProcessing: true);
        });

        app.MapGet("media/images/{file}", (string file) =>
            _images.TryGetValue(file, out var bytes) ? Results.Bytes(bytes, "image/png") : Results.NotFound());

        // ---------- news ----------
        app.MapGet("api/AppNews/GetLatest", (HttpContext ctx) =>
        {
            string baseUrl = RequestBase(ctx);
            lock (_store.Gate)
                return Results.Json(_store.State.News.OrderByDescending(n => n.Id).Select(n => new
                {
                    title = n.Title,
                    imageUrl = $"{baseUrl}/media/images/news_{n.Id}.png",
                    articleUrl = $"{baseUrl}/news/{n.Id}",
                }).ToList());
        });

        app.MapGet("news/{id:int}", (int id) =>
        {
            lock (_store.Gate)
            {
                var n = _store.State.News.FirstOrDefault(x => x.Id == id);
                if (n is null)
                    return Results.NotFound();
                string html = $"<!DOCTYPE html><html dir=\"rtl\" lang=\"fa\"><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(n.Title)}</title></head>"
                    + $"<body><h1>{WebUtility.HtmlEncode(n.Title)}</h1><p>{WebUtility.HtmlEncode(n.Body)}</p></body></html>";
                return Results.Content(html, "text/html; charset=utf-8");
            }
        });

        // ---------- transactions ----------
        app.MapGet("api/transactions", (HttpContext ctx, int? page, int? pageSize, int? filter) =>
        {
            int p = Math.Max(1, page ?? 1);
            int size = Math.Clamp(pageSize ?? 10, 1, 50);
            TransactionsPageRequested?.Invoke(p);
            lock (_store.Gate)
            {
                var user = CurrentUser(ctx);
                if (user is null)
                    return Results.Unauthorized();
                var rows = SettledTransactions(user.Id).Where(t => (filter ?? 0) switch
                {
                    1 => t.Type == 0,
                    2 => t.Type == 1,
                    3 => t.Status == "success",
                    4 => t.Status == "failed",
                    _ => true,
                }).OrderByDescending(t => t.Utc).ThenByDescending(t => t.Id).ToList();
                var items = rows.Skip((p - 1) * size).Take(size).Select(t => ToTransactionDto(t, ctx)).ToList();
                return Results.Json(new PagedTransactionResult
                {
                    Items = items,
                    TotalCount = rows.Count,
                    Page = p,
                    HasMore = p * size < rows.Count,
                });
            }
        });

        app.MapGet("api/transactions/summary", (HttpContext ctx) =>
        {
            lock (_store.Gate)
            {
                var user = CurrentUser(ctx);
                if (user is null)
                    return Results.Unauthorized();
                var rows = SettledTransactions(user.Id).ToList();
                return Results.Json(new TransactionSummaryDto
                {
                    TotalPurchaseAmount = rows.Where(t => t.Type == 0 && t.Status == "success").Sum(t => t.Amount),
                    TotalTopUpAmount = rows.Where(t => t.Type == 1 && t.Status == "success").Sum(t => t.Amount),
                    FailedCount = rows.Count(t => t.Status == "failed"),
                });
            }
        });

        // ---------- app update ----------
        // The latest build when it is newer than versionName, else JSON null.
        app.MapGet("api/AppUpdate/check", (HttpContext ctx, string? versionName) =>
        {
            AppUpdateRec rec;
            lock (_store.Gate)
                rec = _store.State.AppUpdate;
            if (ParseVersion(versionName) is { } current && ParseVersion(rec.VersionName) is { } latest && latest <= current)
                return Results.Content("null", "application/json");
            return Results.Json(new AppUpdateCheckResponse
            {
                LatestVersionName = rec.VersionName,
                Changelog = rec.Changelog,
                IsForced = rec.IsForced,
                ApkUrl = $"{RequestBase(ctx)}/api/AppUpdate/download/{rec.ApkFile}",
                ApkSha256 = _apkSha256,
            });
        });

        app.MapGet("api/AppUpdate/download/{file}", (string file) =>
        {
            lock (_store.Gate)
                if (!string.Equals(file, _store.State.AppUpdate.ApkFile, StringComparison.OrdinalIgnoreCase))
                    return Results.NotFound();
            return Results.Bytes(_apk, "application/vnd.android.package-archive", file, enableRangeProcessing: true);
        });

        // ---------- bank gateways (billing services) ----------
        foreach (string gateway in new[] { "mellat", "saman" })
        {
            app.MapPost($"api/{gateway}/initiate", (MellatInitiateRequest req, HttpContext ctx) => Initiate(gateway, req, ctx));

            // Either route answers for any order of the user.
            app.MapGet($"api/{gateway}/status/{{saleOrderId}}", (string saleOrderId, HttpContext ctx) =>
            {
                lock (_store.Gate)
                {
                    var user = CurrentUser(ctx);
                    if (user is null)
                        return Results.Unauthorized();
                    var order = _store.State.Orders.FirstOrDefault(o => o.SaleOrderId == saleOrderId && o.UserId == user.Id);
                    if (order is null)
                        return Results.NotFound();
                    return Results.Json(new PaymentStatusResponse
                    {
                        Status = order.Status,
                        Amount = order.Amount,
                        ResultCode = order.Status == "pending" ? null : order.ResultCode,
                    });
                }
            });

            // The gateway's payment page: nobody pays here, so an unpaid order ends as failed
            // (code 17, cancelled by the payer) and the page sends the browser back to the app.
            app.MapGet($"gateway/{gateway}/pay/{{saleOrderId}}", (string saleOrderId) =>
            {
                OrderRec? order;
                lock (_store.Gate)
                {
                    order = _store.State.Orders.FirstOrDefault(o => o.SaleOrderId == saleOrderId && o.Gateway == gateway);
                    if (order is null)
                        return Results.Content("<html><body>سفارش پیدا نشد.</body></html>", "text/html; charset=utf-8", statusCode: 404);
                    if (order.Status == "pending")
                    {
                        order.Status = "failed";
                        order.ResultCode = 17;
                        foreach (var t in _store.State.Transactions.Where(t => t.SaleOrderId == saleOrderId))
                            t.Status = "failed";
                        _store.Save();
                    }
                }
                string url = "fenrovia://paymentresult"
                    + $"?status={order.Status}"
                    + $"&saleOrderId={Uri.EscapeDataString(order.SaleOrderId)}"
                    + $"&amount={order.Amount}"
                    + $"&code={order.ResultCode}"
                    + $"&type={order.PaymentType}";
                return Results.Redirect(url);
            });
        }
    }

    private IResult Initiate(string gateway, MellatInitiateRequest req, HttpContext ctx)
    {
        string saleOrderId;
        lock (_store.Gate)
        {
            var user = CurrentUser(ctx);
            if (user is null)
                return Results.Unauthorized();
            var s = _store.State;
            string type = (req.PaymentType ?? "").Trim().ToLowerInvariant();
            var productIds = (req.ProductIds ?? new List<int>()).Distinct().ToList();

            string? error = null;
            if (type == "credit")
            {
                if (req.Amount <= 0 || req.Amount > 500_000_000)
                    error = "مبلغ افزایش اعتبار معتبر نیست.";
                productIds.Clear();
            }
            else if (type == "purchase")
            {
                var products = productIds.Select(id => s.Products.FirstOrDefault(p => p.Id == id)).ToList();
                if (productIds.Count == 0 || products.Any(p => p is null))
                    error = "محصول پیدا نشد.";
                else if (productIds.Any(id => Owns(user.Id, id)))
                    error = "این محصول قبلاً خریداری شده است.";
                else if (products.Sum(p => p!.Price) != req.Amount)
                    error = "مبلغ پرداخت با قیمت محصول یکسان نیست.";
            }
            else
            {
                error = "نوع پرداخت معتبر نیست.";
            }
            if (error is not null)
                return Results.Json(new MellatInitiateResponse { IsSuccess = false, ErrorMessage = error });

            saleOrderId = (s.NextOrderNumber++).ToString();
            s.Orders.Add(new OrderRec
            {
                SaleOrderId = saleOrderId,
                Gateway = gateway,
                UserId = user.Id,
                PaymentType = type,
                Amount = req.Amount,
                ProductIds = productIds,
                CreatedUtc = DateTime.UtcNow,
            });
            AddTransaction(user.Id, type == "credit" ? 1 : 0, "pending", paymentMethod: 1, req.Amount,
                productIds.Count > 0 ? productIds[0] : null, saleOrderId);
            _store.Save();
        }

        OrderInitiated?.Invoke(saleOrderId);
        return Results.Json(new MellatInitiateResponse
        {
            IsSuccess = true,
            PaymentUrl = $"{RequestBase(ctx)}/gateway/{gateway}/pay/{saleOrderId}",
            SaleOrderId = saleOrderId,
        });
    }

    // ---------- helpers (callers hold _store.Gate where state is read) ----------

    private UserRec? FindUser(string? userName)
    {
        string phone = NormalizePhone(userName);
        return phone.Length == 0 ? null : _store.State.Users.FirstOrDefault(u => u.UserName == phone);
    }

    private UserRec? CurrentUser(HttpContext ctx)
    {
        string? header = ctx.Request.Headers.Authorization;
        if (header is null || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return null;
        var claims = Jwt.Validate(_key, header["Bearer ".Length..].Trim());
        if (claims is null || claims.ContainsKey("scope") || !int.TryParse(Str(claims, "sub"), out int id))
            return null;
        return _store.State.Users.FirstOrDefault(u => u.Id == id);
    }

    private string IssueToken(UserRec user) => Jwt.Issue(_key, new Dictionary<string, object>
    {
        ["sub"] = user.Id.ToString(),
        ["unique_name"] = user.UserName,
        ["name"] = user.Title,
        ["exp"] = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds(),
    });

    private AuthResponse ToAuthResponse(UserRec user) => new()
    {
        IsSuccess = true,
        Token = IssueToken(user),
        userId = user.Id,
        userTitle = user.Title,
        userCredit = (int)user.Credit,
        userMemberCode = user.MemberCode,
        userName = user.UserName,
    };

    private static AuthUserDTO ToProfile(UserRec user) => new()
    {
        Id = user.Id,
        UserTitle = user.Title,
        UserCredit = (int)user.Credit,
        UserMemberCode = user.MemberCode,
        UserName = user.UserName,
    };

    private int CountOtpEvents(string key)
    {
        var since = DateTime.UtcNow.AddHours(-1);
        _store.State.OtpEvents.RemoveAll(e => e.Utc < since);
        return _store.State.OtpEvents.Count(e => e.Key == key);
    }

    /// <summary>Generates a new 4-digit code for phone and purpose, replacing the previous one, and "sends" it.</summary>
    private bool SendCode(string phone, string purpose)
    {
        if (CountOtpEvents("send:" + phone) >= OtpLimitPerHour)
            return false;
        var s = _store.State;
        string code = RandomNumberGenerator.GetInt32(0, 10000).ToString("D4");
        s.Codes.RemoveAll(c => c.Phone == phone && c.Purpose == purpose);
        s.Codes.Add(new OtpCodeRec { Phone = phone, Purpose = purpose, Code = code, ExpiresUtc = DateTime.UtcNow + CodeLifetime });
        s.OtpEvents.Add(new OtpEventRec { Key = "send:" + phone, Utc = DateTime.UtcNow });
        _store.Save();

        var sms = new SentSms(phone, $"کد تایید شما: {code}");
        lock (_sms)
            _sms.Add(sms);
        Console.WriteLine($"SMS to {sms.Phone}: {sms.Text}");
        SmsSent?.Invoke(sms);
        return true;
    }

    /// <summary>Checks a code; a match is used up and leaves the phone verified for the purpose for verifiedFor.</summary>
    private bool CheckCode(string phone, string purpose, string? code, TimeSpan verifiedFor)
    {
        var s = _store.State;
        var rec = s.Codes.FirstOrDefault(c => c.Phone == phone && c.Purpose == purpose);
        if (rec is null)
            return false;
        if (rec.ExpiresUtc < DateTime.UtcNow)
        {
            s.Codes.Remove(rec);
            _store.Save();
            return false;
        }
        if (!string.Equals(NormalizeDigits(code ?? "").Trim(), rec.Code, StringComparison.Ordinal))
        {
            if (++rec.FailedTries >= CodeMaxFailedTries)
                s.Codes.Remove(rec);
            _store.Save();
            return false;
        }
        s.Codes.Remove(rec);
        s.Verified.RemoveAll(v => v.Phone == phone && v.Purpose == purpose);
        s.Verified.Add(new VerifiedRec { Phone = phone, Purpose = purpose, ExpiresUtc = DateTime.UtcNow + verifiedFor });
        _store.Save();
        return true;
    }

    private bool ConsumeVerified(string phone, string purpose)
    {
        var s = _store.State;
        int removed = s.Verified.RemoveAll(v => v.Phone == phone && v.Purpose == purpose && v.ExpiresUtc > DateTime.UtcNow);
        s.Verified.RemoveAll(v => v.ExpiresUtc <= DateTime.UtcNow);
        _store.Save();
        return removed > 0;
    }

    private bool Owns(int userId, int productId)
        => _store.State.Purchases.Any(p => p.UserId == userId && p.ProductId == productId);

    private HashSet<int> OwnedSet(int? userId)
        => userId is null ? new HashSet<int>() : _store.State.Purchases.Where(p => p.UserId == userId).Select(p => p.ProductId).ToHashSet();

    private (IResult? Error, ProductRec? Product) OwnedProduct(HttpContext ctx, int productId)
    {
        var user = CurrentUser(ctx);
        if (user is null)
            return (Results.Unauthorized(), null);
        var product = _store.State.Products.FirstOrDefault(p => p.Id == productId);
        if (product is null)
            return (Results.NotFound(), null);
        if (!Owns(user.Id, productId))
            return (Results.StatusCode(StatusCodes.Status403Forbidden), null);
        return (null, product);
    }

    private ProductsDto ToDto(ProductRec p, HashSet<int> owned, HttpContext ctx) => new()
    {
        ProductId = p.Id,
        ProductName = p.Name,
        ProductImageString = $"{RequestBase(ctx)}/media/images/{(p.HasCustomImage ? $"product_{p.Id}.png" : "default-cover.png")}",
        HasCustomImage = p.HasCustomImage,
        ProductRegisterDateTime = p.RegisterDate,
        LatestPrice = p.Price,
        IsPurchased = owned.Contains(p.Id),
        DominantColor = p.Color,
    };

    private void AddLatestIdHeader(HttpContext ctx)
        => ctx.Response.Headers["X-Latest-Product-Id"] = (_store.State.Products.Count == 0 ? 0 : _store.State.Products.Max(p => p.Id)).ToString();

    private void AddTransaction(int userId, int type, string status, int paymentMethod, long amount, int? productId, string? saleOrderId)
    {
        var s = _store.State;
        s.Transactions.Add(new TxnRec
        {
            Id = s.NextTxnId++,
            UserId = userId,
            Type = type,
            Status = status,
            PaymentMethod = paymentMethod,
            Amount = amount,
            ProductId = productId,
            SaleOrderId = saleOrderId,
            Utc = DateTime.UtcNow,
        });
    }

    /// <summary>Settled transactions only: a gateway attempt still pending is not in the history yet.</summary>
    private IEnumerable<TxnRec> SettledTransactions(int userId)
        => _store.State.Transactions.Where(t => t.UserId == userId && t.Status != "pending");

    private TransactionItemDto ToTransactionDto(TxnRec t, HttpContext ctx)
    {
        var product = t.ProductId is null ? null : _store.State.Products.FirstOrDefault(p => p.Id == t.ProductId);
        return new TransactionItemDto
        {
            Id = t.Id,
            Type = t.Type,
            Status = t.Status == "success" ? 0 : 1,
            Date = t.Utc,
            Amount = t.Amount,
            ProductName = product?.Name,
            ProductImageString = product is null ? null
                : $"{RequestBase(ctx)}/media/images/{(product.HasCustomImage ? $"product_{product.Id}.png" : "default-cover.png")}",
            PaymentMethod = t.PaymentMethod,
        };
    }

    private static string RequestBase(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

    private static string? Str(JsonObject claims, string name)
        => claims[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static string NormalizeDigits(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            if (c >= '\u06F0' && c <= '\u06F9') sb.Append((char)('0' + (c - '\u06F0')));
            else if (c >= '\u0660' && c <= '\u0669') sb.Append((char)('0' + (c - '\u0660')));
            else sb.Append(c);
        }
        return sb.ToString();
    }

    private static string NormalizePhone(string? s)
        => NormalizeDigits(s ?? "").Replace(" ", "").Replace("-", "").Trim();

    private static bool IsValidPhone(string phone)
        => phone.Length == 11 && phone.StartsWith("09", StringComparison.Ordinal) && phone.All(char.IsAsciiDigit);

    private static Version? ParseVersion(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;
        s = s.Trim();
        if (!s.Contains('.'))
            s += ".0";
        return Version.TryParse(s, out var v) ? v : null;
    }

    private static byte R(string hex) => Convert.ToByte(hex.Substring(1, 2), 16);
    private static byte G(string hex) => Convert.ToByte(hex.Substring(3, 2), 16);
    private static byte B(string hex) => Convert.ToByte(hex.Substring(5, 2), 16);

    private sealed class HostedInProcessLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    private sealed record OtpRequestBody(string? Username, string? Phone, string? DeviceId);
    private sealed record MemberCodeBody(string? MemberCode);
    private sealed record PasswordBody(string? Password);
}
