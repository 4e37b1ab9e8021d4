// Stand-in for the app's backend: its state, kept in one JSON data file, created and seeded on first run.
using System.Security.Cryptography;
using System.Text.Json;

namespace Server;

internal sealed class UserRec
{
    public int Id { get; set; }
    public string UserName { get; set; } = "";      // phone, 09xxxxxxxxx
    public string Title { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string MemberCode { get; set; } = "";
    public long Credit { get; set; }
    public DateTime CreatedUtc { get; set; }
}

internal sealed class BranchRec
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public string Phone { get; set; } = "";
    public string City { get; set; } = "";
    public double Latitude { get; set; }
    public double Longitude { get; set; }
}

internal sealed class ProductRec
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public long Price { get; set; }
    public DateTime RegisterDate { get; set; }
    public string Color { get; set; } = "";          // #RRGGBB
    public bool HasCustomImage { get; set; }
    public string AudioFile { get; set; } = "";      // served by api/products/stream/{file}
    public double AudioSeconds { get; set; }
    public double ToneHz { get; set; }
}

internal sealed class NewsRec
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string Color { get; set; } = "";
}

internal sealed class AppUpdateRec
{
    public string VersionName { get; set; } = "";
    public string Changelog { get; set; } = "";
    public bool IsForced { get; set; }
    public string ApkFile { get; set; } = "";
}

internal sealed class PurchaseRec
{
    public int UserId { get; set; }
    public int ProductId { get; set; }
    public DateTime Utc { get; set; }
}

internal sealed class TxnRec
{
    public long Id { get; set; }
    public int UserId { get; set; }
    public int Type { get; set; }                    // 0 purchase, 1 top-up
    public string Status { get; set; } = "";         // success | failed | pending
    public int PaymentMethod { get; set; }           // 0 credit, 1 direct
    public long Amount { get; set; }
    public int? ProductId { get; set; }
    public string? SaleOrderId { get; set; }
    public DateTime Utc { get; set; }
}

internal sealed class OrderRec
{
    public string SaleOrderId { get; set; } = "";
    public string Gateway { get; set; } = "";        // mellat | saman
    public int UserId { get; set; }
    public string PaymentType { get; set; } = "";    // purchase | credit
    public long Amount { get; set; }
    public List<int> ProductIds { get; set; } = new();
    public string Status { get; set; } = "pending";  // pending | success | failed
    public int ResultCode { get; set; } = -1;
    public DateTime CreatedUtc { get; set; }
}

internal sealed class OtpCodeRec
{
    public string Phone { get; set; } = "";
    public string Purpose { get; set; } = "";        // login | signup
    public string Code { get; set; } = "";
    public DateTime ExpiresUtc { get; set; }
    public int FailedTries { get; set; }
}

internal sealed class OtpEventRec
{
    public string Key { get; set; } = "";            // device:{id} | phone:{p} | send:{p}
    public DateTime Utc { get; set; }
}

internal sealed class VerifiedRec
{
    public string Phone { get; set; } = "";
    public string Purpose { get; set; } = "";
    public DateTime ExpiresUtc { get; set; }
}

internal sealed class State
{
    public string JwtKey { get; set; } = "";
    public int NextUserId { get; set; } = 1;
    public long NextTxnId { get; set; } = 1;
    public long NextOrderNumber { get; set; } = 100001;
    public List<UserRec> Users { get; set; } = new();
    public List<BranchRec> Branches { get; set; } = new();
    public List<ProductRec> Products { get; set; } = new();
    public List<NewsRec> News { get; set; } = new();
    public AppUpdateRec AppUpdate { get; set; } = new();
    public List<PurchaseRec> Purchases { get; set; } = new();
    public List<TxnRec> Transactions { get; set; } = new();
    public List<OrderRec> Orders { get; set; } = new();
    public List<OtpCodeRec> Codes { get; set; } = new();
    public List<OtpEventRec> OtpEvents { get; set; } = new();
    public List<VerifiedRec> Verified { get; set; } = new();
}

internal sealed class Store
{
    private static readonly JsonSerializerOptions FileJson = new() { WriteIndented = true };
    private readonly string _path;

    public object Gate { get; } = new();
    public State State { get; }

    public Store(string path)
    {
        _path = Path.GetFullPath(path);
        if (File.Exists(_path))
        {
            State = JsonSerializer.Deserialize<State>(File.ReadAllText(_path), FileJson) ?? Seed();
        }
        else
        {
            State = Seed();
        }
        Save();
    }

    /// <summary>Writes the state; callers hold <see cref="Gate"/>.</summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        string tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(State, FileJson));
        File.Move(tmp, _path, overwrite: true);
    }

    private static State Seed()
    {
        var s = new State { JwtKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) };

        s.Branches.AddRange(
        [
            new BranchRec { Id = 1, Name = "شعبه تهران مرکزی", Code = "101", City = "تهران", Phone = "02166123456", Latitude = 35.6892, Longitude = 51.3890 },
            new BranchRec { Id = 2, Name = "شعبه اصفهان", Code = "102", City = "اصفهان", Phone = "03132234567", Latitude = 32.6546, Longitude = 51.6680 },
            new BranchRec { Id = 3, Name = "شعبه شیراز", Code = "103", City = "شیراز", Phone = "07136345678", Latitude = 29.5918, Longitude = 52.5837 },
            new BranchRec { Id = 4, Name = "شعبه مشهد", Code = "104", City = "مشهد", Phone = "05138456789", Latitude = 36.2605, Longitude = 59.6168 },
        ]);

        string[] names =
        [
            "سفر به درون", "آرامش ذهن", "گام‌های نخست", "راه رهایی",
            "صدای سکوت", "همسفر", "بازگشت به خود", "نور امید",
        ];
        long[] prices = [150_000, 220_000, 180_000, 350_000, 120_000, 480_000, 260_000, 900_000];
        string[] colors = ["#3A6EA5", "#8E44AD", "#16A085", "#C0392B", "#D35400", "#2C3E50", "#27AE60", "#B7950B"];
        var firstDate = new DateTime(2025, 3, 1, 9, 0, 0, DateTimeKind.Utc);
        // Products 9 to 34 are older sessions added later, so the catalogue has more than its first page (30).
        for (int id = 1; id <= 34; id++)
        {
            int i = (id - 1) % names.Length;
            s.Products.Add(new ProductRec
            {
                Id = id,
                Name = id <= names.Length ? names[i] : $"جلسه {id - names.Length}",
                Price = prices[i],
                RegisterDate = id <= names.Length ? firstDate.AddDays(17 * i) : firstDate.AddDays(-7 * (id - names.Length)),
                Color = colors[i],
                HasCustomImage = id % 4 != 0,            // every fourth product uses the default cover
                AudioFile = $"product_{id}.wav",
                AudioSeconds = 6 + i,
                ToneHz = 220 + 55 * i,
            });
        }

        s.News.AddRange(
        [
            new NewsRec { Id = 1, Title = "محصول تازه: نور امید", Body = "جدیدترین محصول صوتی در فروشگاه منتشر شد.", Color = "#B7950B" },
            new NewsRec { Id = 2, Title = "افتتاح شعبه مشهد", Body = "شعبه مشهد از این هفته پذیرای اعضا است.", Color = "#2C3E50" },
            new NewsRec { Id = 3, Title = "پرداخت با درگاه سامان", Body = "اکنون می‌توانید با درگاه سامان نیز پرداخت کنید.", Color = "#16A085" },
        ]);

        s.AppUpdate = new AppUpdateRec
        {
            VersionName = "1.1",
            Changelog = "بهبود پخش آنلاین\nرفع اشکال‌های جزئی",
            IsForced = false,
            ApkFile = "fenrovia-1.1.apk",
        };
        return s;
    }
}
