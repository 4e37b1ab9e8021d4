/*
 * Code-behind for a multi-step registration page in which each choice button updates shared fields
 * on memberCode, calls CreateMemberCode and reveals the next control, so gender leads to status,
 * status leads to branch, and branch leads to legion. The with/without congress buttons gate the
 * second step's next button and toggle WithCongressFrame. Branch selection goes through an offline
 * check, an anonymous API fetch, validation, local and JSON caching, and then a popup whose result
 * fills in the branch code. The flag _nameAnimatedOnce is shared by the name step and the congress
 * buttons. OnDisappearing stops the OTP flow, the timer and any pending phone check.
 */
using CommunityToolkit.Maui.Extensions;
using MobApp.Services;
using MobApp.Views.Popups;
using Shared.Users;
using System.Timers;
using System.Threading.Tasks;
using MobApp.Models;
using Timer = System.Timers.Timer;

namespace MobApp.Views;

public partial class RegisterPage : ContentPage
{
    /// <summary>
    /// Keeps the enable animation from replaying on every keystroke or click; it is cleared when
    /// the name falls below three characters and when "with congress" is picked.
    /// </summary>
    private bool _nameAnimatedOnce = false;
    private bool _isOtpSubscribed;
    private bool _validPassword = false;
    private bool _validPhoneNumber;

    /// <summary>
    /// Starts at 1; the back button handler uses a value above 1 to step back within the form
    /// instead of leaving the page.
    /// </summary>
    int currentStep = 1;

    /// <summary>
    /// Collects Sex, Status and BranchCode from the buttons below; memberCodeResult is overwritten
    /// with a fixed string when "without congress" is chosen.
    /// </summary>
    private MembeCode memberCode = new MembeCode();
    private string memberCodeResult = "";

    /// <summary>
    /// These theme-dependent colors are evaluated once, when the page instance is created, so a
    /// later theme switch does not change them.
    /// </summary>
    Color selectedColor = Application.Current.RequestedTheme == AppTheme.Light ? Color.FromArgb("#FF5D189F") : (Color)Application.Current.Resources["Secondary"];
    Color deSelectColor = Color.FromArgb("#FFBBBBBB");
    Color WhiteColor = Color.FromArgb("#FFFFFFFF");
    Color ActiveButtonColor = Application.Current.RequestedTheme == AppTheme.Light ? (Color)Application.Current.Resources["Primary"] : (Color)Application.Current.Resources["Secondary"];
    Color DeselectedTextColor = Color.FromArgb("#FF333333");
    Color InactiveButtonColor = Application.Current.RequestedTheme == AppTheme.Light ? Color.FromArgb("#FFAAAAAA") : Color.FromArgb("#FF333333");
    Color InactiveButtonTextColor = Application.Current.RequestedTheme == AppTheme.Light ? Color.FromArgb("#FFFFFFFF") : Color.FromArgb("#FF666666");
    Color StrokeColor = Application.Current.RequestedTheme == AppTheme.Light ? (Color)Application.Current.Resources["Gray100"] : (Color)Application.Current.Resources["Secondary"];
    Color PlaceholderColor = Color.FromArgb("FF888888");
    Color LightColor = Color.FromArgb("FF8A2BE2");

    Color OtpEntryBackground = Application.Current.RequestedTheme == AppTheme.Light ? (Color)Application.Current.Resources["Background"] : (Color)Application.Current.Resources["PrimaryDarkText"];
    Color OtpEntryTextColor = Application.Current.RequestedTheme == AppTheme.Light ? (Color)Application.Current.Resources["Black"] : (Color)Application.Current.Resources["White"];

    TimeSpan remaining = TimeSpan.FromMinutes(3);
    private IDispatcherTimer timer;
    private CancellationTokenSource _phoneCheckCts;
    private string _lastCheckedPhone = null;
    private bool _isUserTyping = false;
    private PhoneState _phoneState = PhoneState.Idle;

    bool _activeSignupEffect = false;
    private readonly ApiService _apiService;
    private readonly IDeviceService _deviceService;
    private readonly IUserService _userService;
    bool _firstEnterPass = false;
    private bool _isInternalPassChange = false;
    private bool _loadingRotate = true;
    /// <summary>
    /// The injected services are stored for later use; _apiService serves the branch list request.
    /// </summary>
    public RegisterPage(ApiService apiService, IDeviceService deviceService, IUserService userService)
    {
        InitializeComponent();
        _apiService = apiService;
        _deviceService = deviceService;
        _userService = userService;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Animates the page's Opacity up to 1 over 500 ms each time it appears.
        await this.FadeTo(1, 500, Easing.SinIn);
    }

    protected override bool OnBackButtonPressed()
    {
        // Past step 1 the back press goes to the previous step, and returning true consumes it; on
        // step 1 the pop is dispatched because this override is synchronous and cannot await.
        if (currentStep > 1)
        {
            PrevStep_Clicked(this, EventArgs.Empty);
            return true;
        }
        Dispatcher.Dispatch(async () => await Navigation.PopAsync());
        return true;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Tears down the OTP flow, the "BranchSelected" subscription, the timer and any pending
        // phone check, so none of them outlive the visible page.
        StopOtp();
        MessagingCenter.Unsubscribe<object, BranchSelectedResult>(this, "BranchSelected");
        StopAndCleanupTimer();
        CancelPhoneCheck();
    }
    void NameEntry_TextChanged(object sender, TextChangedEventArgs e)
    {
        // A null Text makes the lifted comparison false, so the name counts as invalid; "Al" (2)
        // disables the button, "Ali" (3) enables it.
        var valid = NameEntry.Text?.Length >= 3;
        BtnFirstStep.IsEnabled = valid;
        BtnFirstStep.BackgroundColor = valid ? ActiveButtonColor : InactiveButtonColor;
        BtnFirstStep.TextColor = valid ? WhiteColor : InactiveButtonTextColor;

        // فقط یک‌بار انیمیشن بزن
        if (valid && !_nameAnimatedOnce)
        {
            _nameAnimatedOnce = true;
            AnimateOnce(BtnFirstStep);
        }

        // اگر دوباره پاک شد، اجازه دهیم دفعه بعد انیمیشن بزند
        if (!valid) _nameAnimatedOnce = false;
    }

    private async void Men_Clicked(object sender, EventArgs e)
    {
        btnMen.BackgroundColor = LightColor;
        btnWomen.BackgroundColor = deSelectColor;
        btnMen.ImageSource = new FontImageSource { Glyph = "\uE86C", FontFamily = "MaterialIcons-Regular", Size = 20, Color = Colors.White };
        btnWomen.ImageSource = null;
        // Men map to Sex 1 and women to 0; the traveler/companion pair appears only after a gender
        // is chosen.
        memberCode.Sex = 1;
        CreateMemberCode();
        ShowButton(btnTraveler);
        ShowButton(btnCompanion);
    }

    private async void Women_Clicked(object sender, EventArgs e)
    {

        btnWomen.BackgroundColor = LightColor;
        btnMen.BackgroundColor = deSelectColor;
        btnWomen.ImageSource = new FontImageSource { Glyph = "\uE86C", FontFamily = "MaterialIcons-Regular", Size = 20, Color = Colors.White };
        btnMen.ImageSource = null;
        memberCode.Sex = 0;
        CreateMemberCode();
        ShowButton(btnTraveler);
        ShowButton(btnCompanion);
    }

    private async void Traveler_Clicked(object sender, EventArgs e)
    {
        btnTraveler.BackgroundColor = LightColor;
        btnCompanion.BackgroundColor = deSelectColor;
        // The branch button becomes reachable once a status is picked, either traveler (Status 1)
        // or companion (Status 0).
        btnSelectBranch.IsVisible = true;
        btnTraveler.ImageSource = new FontImageSource { Glyph = "\uE86C", FontFamily = "MaterialIcons-Regular", Size = 20, Color = Colors.White };
        memberCode.Status = 1;
        CreateMemberCode();
        btnCompanion.ImageSource = null;
    }

    private async void btnCompanion_Clicked(object sender, EventArgs e)
    {
        btnCompanion.BackgroundColor = LightColor;
        btnTraveler.BackgroundColor = deSelectColor;
        btnSelectBranch.IsVisible = true;
        btnCompanion.ImageSource = new FontImageSource { Glyph = "\uE86C", FontFamily = "MaterialIcons-Regular", Size = 20, Color = Colors.White };
        memberCode.Status = 0;
        CreateMemberCode();
        btnTraveler.ImageSource = null;
    }

    async void ShowButton(Button btn)
    {
        // Only hidden buttons are animated, so clicking gender again does not replay the effect;
        // Opacity and Scale are set before IsVisible so the button never shows at full size first.
        if (btn.IsVisible == false)
        {
            btn.Opacity = 0;
            btn.Scale = 0.8;
            btn.IsVisible = true;
            await Task.WhenAll(
                btn.FadeTo(1, 200),
                btn.ScaleTo(1, 200, Easing.CubicOut)
            );
        }
    }

    // وقتی کنگره انتخاب شد

    private async void btnWithCongress_Clicked(object sender, EventArgs e)
    {
        btnWithCongress.BackgroundColor = selectedColor;
        btnWithCongress.TextColor = WhiteColor;
        btnWithoutCongress.BackgroundColor = deSelectColor;
        btnWithoutCongress.TextColor = DeselectedTextColor;
        _nameAnimatedOnce = false;

        // While memberCode is incomplete, "with congress" forces the next button inactive;
        // clearing _nameAnimatedOnce above lets a later "without congress" click replay the
        // activation animation.
        if (!memberCode.Complete)
        {
            btnSecondNext.BackgroundColor = InactiveButtonColor;
            btnSecondNext.TextColor = InactiveButtonTextColor;
            btnSecondNext.IsEnabled = false;
            BtnDeactiveAnimation(btnSecondBack, btnSecondNext);

        }

        if (WithCongressFrame.IsVisible == false)
        {
            WithCongressFrame.Opacity = 0;
            WithCongressFrame.Scale = 0.8;
            WithCongressFrame.IsVisible = true;
            await Task.WhenAll(
                WithCongressFrame.FadeTo(1, 200),
                WithCongressFrame.ScaleTo(1, 200, Easing.CubicOut)
            );
        }
        // CreateMemberCode runs only after the frame's reveal animation has finished.
        CreateMemberCode();
    }

    private async void btnWithoutCongress_Clicked(object sender, EventArgs e)
    {
        btnWithoutCongress.BackgroundColor = selectedColor;
        btnWithoutCongress.TextColor = WhiteColor;
        btnWithCongress.BackgroundColor = deSelectColor;
        btnWithCongress.TextColor = DeselectedTextColor;

        // 🔑 همیشه اینجا دکمه را فعال کن و رنگ بده
        btnSecondNext.BackgroundColor = ActiveButtonColor;           // رنگ فعال
        btnSecondNext.TextColor = WhiteColor;             // متن سفید
        btnSecondNext.IsEnabled = true;
        // The flag is shared with NameEntry_TextChanged, so its value from step one carries into
        // this check until "with congress" resets it.
        if (!_nameAnimatedOnce)
        {
            AnimateOnce(btnSecondNext);
            BtnActiveAnimation(btnSecondBack, btnSecondNext);
        }

        _nameAnimatedOnce = true;
        // The frame fades to 0 and shrinks to 0.1 first, and only then is hidden, so the animation
        // stays visible.
        if (WithCongressFrame.IsVisible == true)
        {
            await Task.WhenAll(
                WithCongressFrame.FadeTo(0, 200),
                WithCongressFrame.ScaleTo(0.1, 200, Easing.CubicIn)
            );

            WithCongressFrame.IsVisible = false;
        }
        // Set directly rather than through CreateMemberCode.
        memberCodeResult = "A/60";
    }

    // Select Branch
    private async void btnSelectBranch_Clicked(object sender, EventArgs e)
    {
        try
        {
            // Checked before ShowLoading, so no loading indicator appears when offline.
            if (ConnectivityStateService.IsEffectivelyOfflineForUserMessaging())
            {
                await ShowMessageAlert("اتصال اینترنت برقرار نیست.\nپس از اتصال دوباره تلاش کنید.");
                return;
            }

            await ShowLoading();

            // Anonymous auth mode; failures arrive as an Outcome on the result, while thrown
            // exceptions fall to the catch below.
            var branchesResult = await _apiService
                .TryGetAsync<List<Shared.Branches.BranchList>>("api/Branches", authMode: ApiService.ApiAuthMode.Anonymous);

            // The loading indicator is hidden before branching, so it is gone whether an alert or
            // the popup follows.
            await HideLoading();

            // فقط وقتی موفق و حاوی کد شعبه بود، کش را به‌روز کن
            if (branchesResult.Outcome != ApiCallOutcome.Success || branchesResult.Data == null || !BranchesLocalCache.HasBranchCodes(branchesResult.Data))
            {
                await ShowMessageAlert(branchesResult.Outcome == ApiCallOutcome.Success
                    ? "لیست نمایندگی\u200cها در دسترس نیست. لطفاً دوباره تلاش کنید."
                    : ApiErrorMessages.FromOutcomeForDisplay(branchesResult.Outcome));
                return;
            }

            // The caches are written only after validation passes; the JSON save is skipped when
            // App.Services is null or has no IJsonCacheService.
            BranchesLocalCache.Set(branchesResult.Data);
            var jsonCache = App.Services?.GetService<IJsonCacheService>();
            if (jsonCache != null)
                await jsonCache.SaveAsync("branches_list", branchesResult.Data);

            // حالا آماده نمایش پاپ‌آپ هستی
            var popup = new SelectBranch(branchesResult.Data);

            // If the popup closes without a choice, Result is not a BranchSelectedResult and the
            // button stays unchanged.
            var result = await this.ShowPopupAsync<BranchSelectedResult>(popup, new CommunityToolkit.Maui.PopupOptions
            {
                PageOverlayColor = Colors.Black.WithAlpha(0.7f)
            });

            // A selection marks the branch button, shows the legion button and stores BranchCode
            // before the member code is rebuilt.
            if (result?.Result is BranchSelectedResult selected)
            {
                btnSelectBranch.ImageSource = new FontImageSource { Glyph = "\uE86C", FontFamily = "MaterialIcons-Regular", Size = 20, Color = Colors.White };
                btnSelectBranch.Text = "نمایندگی " + selected.BranchName;
                btnSelectBranch.BackgroundColor = LightColor;
                btnSelectLegion.IsVisible = true;
                memberCode.BranchCode = selected.BranchCode;
                CreateMemberCode();
            }
        }
        catch (Exception ex)
        {
            // The exception is discarded; HideLoading runs again because the throw may have
            // happened before the earlier call, and the alert text depends on the current
            // connectivity state.
            _ = ex;
            await HideLoading();
            var msg = ConnectivityStateService.IsEffectivelyOfflineForUserMessaging()
                ? "اتصال اینترنت برقرار نیست.\nپس از اتصال دوباره تلاش کنید."
                : "خطا در ارتباط با سرور.\nلطفاً دوباره تلاش کنید.";
            await ShowMessageAlert(msg);
        }
    }
}
