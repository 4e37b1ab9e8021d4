using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Server;
using Shared.Auth;
using Shared.Payments;
using Shared.Users;
using Phone = DeviceHost.Phone;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MobApp.Tests;

/// <summary>The server stand-in in process and the app booted on the device stand-in against it.</summary>
public sealed class AppSession : IAsyncDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("mobapp-test-").FullName;
    private readonly HttpClient _http = new();

    public BackendServer Server { get; private set; } = null!;
    public string DeviceDir => Path.Combine(_root, "device");

    public static async Task<AppSession> StartAsync()
    {
        var session = new AppSession();
        session.Server = await BackendServer.StartAsync(0, Path.Combine(session._root, "server.json"));
        session._http.BaseAddress = new Uri(session.Server.BaseUrl + "/");
        Environment.SetEnvironmentVariable("MOBAPP_API_BASE_URL", session.Server.BaseUrl + "/");
        return session;
    }

    /// <summary>Cold start; the server offers an update at every start, which the user puts off.</summary>
    public string Boot()
    {
        Phone.Boot(DeviceDir, typeof(MainApplication).Assembly);
        Assert.True(Phone.WaitFor("#LaterButton"), Phone.Screen());
        Phone.Tap("LaterButton");
        return Phone.Screen();
    }

    public static string Expect(string text, int timeoutMs = 10000)
    {
        Assert.True(Phone.WaitFor(text, timeoutMs), $"'{text}' not on screen:\n{Phone.Screen()}");
        return Phone.Screen();
    }

    public string LastCode(string phone) =>
        Regex.Match(Server.SentSms.Last(s => s.Phone == phone).Text, @"\d{4}").Value;

    /// <summary>An account made through the server's own sign-up calls.</summary>
    public async Task<AuthResponse> RegisterAsync(string phone, string password, string memberCode = "A/60")
    {
        await PostAsync<bool>("api/users/userOtpRequest", new UserOtpRequests { Phone = phone, OtpCode = "0", CreatedAt = DateTime.MaxValue });
        Assert.True(await PostAsync<bool>("api/users/checkUserOtpRequests", new UserOtpRequests { Phone = phone, OtpCode = LastCode(phone), CreatedAt = DateTime.MaxValue }));
        return await PostAsync<AuthResponse>("api/users/SignupUser", new User
        {
            SystemUserTitle = "کاربر آزمون", SystemUserName = phone, SystemUserPassword = password, SystemUserMemberCode = memberCode,
        });
    }

    /// <summary>Wallet credit bought through the gateway, paid by the test's own call.</summary>
    public async Task TopUpAsync(string token, long amount)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/mellat/initiate")
        {
            Content = JsonContent.Create(new MellatInitiateRequest { Amount = amount, PaymentType = "credit" }),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var response = await (await _http.SendAsync(request)).Content.ReadFromJsonAsync<MellatInitiateResponse>();
        Assert.True(Server.MarkOrderPaid(response!.SaleOrderId!));
    }

    /// <summary>A product bought with wallet credit through the server, as a test sets it.</summary>
    public async Task BuyAsync(string token, int productId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/Products/PurchaseWithWallet")
        {
            Content = JsonContent.Create(new Shared.Products.PurchaseProductRequest { ProductId = productId }),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var response = await _http.SendAsync(request);
        Assert.True((await response.Content.ReadFromJsonAsync<Shared.Products.PurchaseProductResponse>())!.Success);
    }

    /// <summary>An account with wallet credit and products, signed in on the device; returns its token.</summary>
    public async Task<string> SignedInAsync(string phone, long credit = 0, params int[] owned)
    {
        var auth = await RegisterAsync(phone, "pass1234");
        if (credit > 0)
            await TopUpAsync(auth.Token, credit);
        foreach (var id in owned)
            await BuyAsync(auth.Token, id);
        Boot();
        SignIn(phone, "pass1234");
        Expect("HomePage");
        return auth.Token;
    }

    /// <summary>The server stopped, its data file edited as an operator would, and started again on its port.</summary>
    public async Task EditServerDataAsync(Action<JsonNode> edit)
    {
        int port = new Uri(Server.BaseUrl).Port;
        string file = Path.Combine(_root, "server.json");
        await Server.DisposeAsync();
        var data = JsonNode.Parse(File.ReadAllText(file))!;
        edit(data);
        File.WriteAllText(file, data.ToJsonString());
        Server = await BackendServer.StartAsync(port, file);
    }

    /// <summary>The account as the server's login answers it.</summary>
    public Task<Models.LoginResponse> LoginAsync(string phone, string password) =>
        PostAsync<Models.LoginResponse>("api/auth/login", new LoginRequest { UserName = phone, Password = password });

    /// <summary>Signs in from the login page with phone and password.</summary>
    public static void SignIn(string phone, string password)
    {
        Expect("#PhoneNumberEntry");
        Phone.Type("PhoneNumberEntry", phone);
        Phone.Type("PasswordEntry", password);
        Phone.Tap("ورود");
    }

    private async Task<T> PostAsync<T>(string url, object body)
    {
        var response = await _http.PostAsJsonAsync(url, body);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    public async ValueTask DisposeAsync()
    {
        Phone.Quit();
        Environment.SetEnvironmentVariable("MOBAPP_API_BASE_URL", null);
        await Server.DisposeAsync();
        _http.Dispose();
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }
}
