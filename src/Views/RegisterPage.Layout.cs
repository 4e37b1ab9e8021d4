/*
 * Builds the registration page's whole visual tree in code and keeps the controls that other
 * members of this partial class change in fields. Four step panels share one grid cell. Only Step1
 * starts visible and opaque, while the other three start hidden at opacity zero. Buttons, entries
 * and tap gestures are wired to handler methods of this class, so those fields must be assigned
 * before any handler runs. The page itself starts at opacity zero. A loading overlay, added last,
 * is drawn above everything else.
 */
namespace MobApp.Views
{
    using System.Collections.Generic;
    using Microsoft.Maui;
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.Controls.Shapes;
    using Microsoft.Maui.Graphics;
    using MobApp.Controls;
    using MobApp.Views.Components;
    using SkiaSharp.Extended.UI.Controls;
    using SkiaSharp.Extended.UI.Controls.Converters;

    public partial class RegisterPage : ContentPage
    {
        /// <summary>
        /// Holds a reference to the page itself, assigned as the first step of InitializeComponent.
        /// </summary>
        private ContentPage thisPage;
        /// <summary>
        /// Progress starts at 0.25 with a transparent track.
        /// </summary>
        private ProgressBar ProgressBar;
        private TopSnackbar TopSnackbar;
        /// <summary>
        /// All four panels sit in the same grid cell of stepsHost, so they overlap and are switched
        /// by visibility and opacity rather than by position.
        /// </summary>
        private VerticalStackLayout Step1, Step2, Step3, Step4;
        private StackLayout Step4Content, SuccessAlert;
        /// <summary>
        /// HiddenOtpEntry is a 1×1 numeric entry capped at four characters. Its TextChanged event
        /// drives OnOtpChanged, while the digit labels D1–D4 display the code.
        /// </summary>
        private Entry NameEntry, PhoneNumberEntry, PasswordEntry, HiddenOtpEntry;
        private Button BtnFirstStep, btnWithCongress, btnWithoutCongress, btnWomen, btnMen, btnCompanion, btnTraveler,
            btnSelectBranch, btnSelectLegion, btnSecondBack, btnSecondNext, btnBack, btnSignup, btnLastBack;
        /// <summary>
        /// E1Border starts with a 3.0 purple stroke. E2–E4 start at 1.0 with no stroke brush set
        /// here.
        /// </summary>
        private Border WithCongressFrame, PhoneBorder, PhoneRetryCheck, PasswordBorder, E1Border, E2Border, E3Border, E4Border;
        private Label PhoneIcon, LoadingPhoneCheck, PasswordIcon, ShowPassworIcon, D1, D2, D3, D4, TimerLabel;
        private HorizontalStackLayout OtpEntries;
        /// <summary>
        /// SuccessLottie is created with RepeatCount 0. GaldavexLoading has RepeatCount -1 and
        /// starts with its animation disabled.
        /// </summary>
        private SKLottieView SuccessLottie, GaldavexLoading;
        private ProgressBar LoginProgress;
        /// <summary>
        /// Spans both rows with a -46 top margin. InputTransparent is false and it carries a
        /// handler-less tap recognizer, so when shown it captures taps before they reach the
        /// controls underneath. It starts hidden at opacity zero.
        /// </summary>
        private Grid LoadingOverlay;

        /// <summary>
        /// Every field listed in the MemberNotNull attributes is assigned before returning, which
        /// satisfies nullability analysis for the rest of the class. Each StaticResource lookup
        /// throws if application resources are not yet available. Removing any listed assignment
        /// breaks that guarantee.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("thisPage")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("ProgressBar")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("TopSnackbar")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("Step1")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("NameEntry")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("BtnFirstStep")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("Step2")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("btnWithCongress")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("WithCongressFrame")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("btnWomen")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("btnMen")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("btnCompanion")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("btnTraveler")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("btnSelectBranch")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("btnSelectLegion")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("btnWithoutCongress")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("btnSecondBack")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("btnSecondNext")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("Step3")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("PhoneBorder")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("PhoneIcon")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("PhoneNumberEntry")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("LoadingPhoneCheck")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("PhoneRetryCheck")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("PasswordBorder")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("PasswordIcon")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("PasswordEntry")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("ShowPassworIcon")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("btnBack")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("btnSignup")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("Step4")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("Step4Content")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("OtpEntries")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("HiddenOtpEntry")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("E1Border")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("D1")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("E2Border")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("D2")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("E3Border")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("D3")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("E4Border")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("D4")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("TimerLabel")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("btnLastBack")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("SuccessAlert")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("SuccessLottie")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("LoginProgress")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("LoadingOverlay")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull("GaldavexLoading")]
        private void InitializeComponent()
        {
            thisPage = this;
            Title = "ثبت نام";
            FlowDirection = FlowDirection.LeftToRight;
            NavigationPage.SetHasNavigationBar(this, false);
            Opacity = 0.0;
            Shell.SetBackButtonBehavior(this, new BackButtonBehavior { IsEnabled = true, IsVisible = true });

            var headerGradient = new LinearGradientBrush
            {
                StartPoint = new Point(0.0, 0.0),
                EndPoint = new Point(0.0, 1.0)
            };
            headerGradient.GradientStops.Add(new GradientStop { Offset = 0.1f, Color = Color.FromArgb("#777777") });
            headerGradient.GradientStops.Add(new GradientStop { Offset = 0.8f, Color = Colors.Transparent });
            var headerShade = new BoxView
            {
                HeightRequest = 200.0,
                Opacity = 0.3,
                VerticalOptions = LayoutOptions.Start,
                Background = headerGradient
            };

            var navBar = new CustomNavBar();
            navBar.SetValue(CustomNavBar.TitleProperty, "ثبـت \u200Cنـام");
            Grid.SetRow(navBar, 1);
            navBar.Margin = new Thickness(0.0, -2.0, 0.0, 0.0);
            navBar.SetValue(CustomNavBar.RightIconProperty, "settings_icon.png");
            var navBarHost = new StackLayout { Children = { navBar } };

            ProgressBar = new ProgressBar
            {
                BackgroundColor = Colors.Transparent,
                HeightRequest = 6.0,
                HorizontalOptions = LayoutOptions.Fill,
                Progress = 0.25,
                ProgressColor = Color.FromArgb("#5D189F")
            };
            var progressFrame = new Border
            {
                Margin = new Thickness(32.0, 5.0, 32.0, 10.0),
                Padding = new Thickness(0.0),
                BackgroundColor = Colors.Transparent,
                Stroke = Brush.Transparent,
                Content = ProgressBar
            };

            TopSnackbar = new TopSnackbar();

            var nameTitle = new Label
            {
                FontSize = 18.0,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = "نام و نام خانوادگی خود را وارد کنید"
            };
            NameEntry = new Entry
            {
                FontSize = 16.0,
                HorizontalOptions = LayoutOptions.Fill,
                HorizontalTextAlignment = TextAlignment.Center,
                Placeholder = "نام کامل",
                PlaceholderColor = Color.FromArgb("#777777")
            };
            NameEntry.TextChanged += NameEntry_TextChanged;
            var nameBorder = new Border
            {
                Padding = new Thickness(0.0),
                BackgroundColor = Colors.Transparent,
                Stroke = new SolidColorBrush(Color.FromArgb("#AAAAAA")),
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(6.0) },
                Content = NameEntry
            };
            BtnFirstStep = new Button();
            BtnFirstStep.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#AAA"), Color.FromArgb("#333"));
            BtnFirstStep.Clicked += NextStep_Clicked;
            BtnFirstStep.IsEnabled = false;
            BtnFirstStep.Text = "مرحله بعد";
            BtnFirstStep.SetAppThemeColor(Button.TextColorProperty, Color.FromArgb("#FFF"), Color.FromArgb("#666"));
            Step1 = new VerticalStackLayout
            {
                HorizontalOptions = LayoutOptions.Fill,
                IsVisible = true,
                Opacity = 1.0,
                Spacing = 10.0,
                VerticalOptions = LayoutOptions.Start,
                Children = { nameTitle, nameBorder, BtnFirstStep }
            };

            var detailsTitle = new Label
            {
                FontSize = 18.0,
                HorizontalOptions = LayoutOptions.Center,
                Text = "وارد کردن مشخصات"
            };
            var detailsTitleBorder = new Border
            {
                Padding = new Thickness(0.0),
                Background = Brush.Transparent,
                Stroke = Brush.Transparent,
                Content = detailsTitle
            };
            Grid.SetRow(detailsTitleBorder, 0);
            var selectIcon = new Label { FontSize = 18.0 };
            selectIcon.SetValue(VisualElement.StyleProperty, StaticResource("GoogleFont"));
            selectIcon.Text = "\uE5DB";
            selectIcon.SetAppTheme(Label.TextColorProperty, StaticResource("Secondary"), StaticResource("SecondaryDarkText"));
            var selectHint = new Label
            {
                Margin = new Thickness(-5.0, 0.0, 0.0, 0.0),
                FontSize = 14.0,
                Text = "انتخاب کنید"
            };
            selectHint.SetAppTheme(Label.TextColorProperty, StaticResource("Secondary"), StaticResource("SecondaryDarkText"));
            selectHint.VerticalOptions = LayoutOptions.Center;
            var selectRow = new HorizontalStackLayout
            {
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 6.0,
                Children = { selectIcon, selectHint }
            };
            var selectBorder = new Border
            {
                Padding = new Thickness(0.0),
                Background = Brush.Transparent,
                Stroke = Brush.Transparent,
                Content = selectRow
            };
            Grid.SetRow(selectBorder, 1);
            var detailsHeader = new Grid
            {
                RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star) },
                Children = { detailsTitleBorder, selectBorder }
            };

            btnWithCongress = new Button { BackgroundColor = Color.FromArgb("#BBBBBB") };
            btnWithCongress.Clicked += btnWithCongress_Clicked;
            btnWithCongress.Text = "عضو کنگره 60 هستم";
            btnWithCongress.TextColor = Color.FromArgb("#333333");
            var withCongressHost = new VerticalStackLayout
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Start,
                Children = { btnWithCongress }
            };

            btnWomen = new Button
            {
                Margin = new Thickness(0.0, 0.0, 2.0, 0.0),
                BackgroundColor = Color.FromArgb("#BBBBBB")
            };
            Grid.SetColumn(btnWomen, 0);
            btnWomen.Clicked += Women_Clicked;
            btnWomen.HorizontalOptions = LayoutOptions.Fill;
            btnWomen.Text = "زن";
            btnWomen.TextColor = Colors.White;
            btnMen = new Button
            {
                Margin = new Thickness(2.0, 0.0, 0.0, 0.0),
                BackgroundColor = Color.FromArgb("#BBBBBB")
            };
            Grid.SetColumn(btnMen, 1);
            btnMen.Clicked += Men_Clicked;
            btnMen.HorizontalOptions = LayoutOptions.Fill;
            btnMen.Text = "مرد";
            btnMen.TextColor = Colors.White;
            var genderGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)),
                Children = { btnWomen, btnMen }
            };

            btnCompanion = new Button
            {
                Margin = new Thickness(0.0, 3.0, 2.0, 0.0),
                BackgroundColor = Color.FromArgb("#BBBBBB")
            };
            Grid.SetColumn(btnCompanion, 0);
            btnCompanion.Clicked += btnCompanion_Clicked;
            btnCompanion.HorizontalOptions = LayoutOptions.Fill;
            btnCompanion.IsVisible = false;
            btnCompanion.Text = "همسفر";
            btnCompanion.TextColor = Colors.White;
            btnTraveler = new Button
            {
                Margin = new Thickness(2.0, 3.0, 0.0, 0.0),
                BackgroundColor = Color.FromArgb("#BBBBBB")
            };
            Grid.SetColumn(btnTraveler, 1);
            btnTraveler.Clicked += Traveler_Clicked;
            btnTraveler.HorizontalOptions = LayoutOptions.Fill;
            btnTraveler.IsVisible = false;
            btnTraveler.Text = "مسافر";
            btnTraveler.TextColor = Colors.White;
            var roleGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)),
                Children = { btnCompanion, btnTraveler }
            };

            btnSelectBranch = new Button
            {
                Margin = new Thickness(0.0, 3.0, 0.0, 0.0),
                BackgroundColor = Color.FromArgb("#AAAAAA")
            };
            btnSelectBranch.Clicked += btnSelectBranch_Clicked;
            btnSelectBranch.HorizontalOptions = LayoutOptions.Fill;
            btnSelectBranch.IsEnabled = true;
            btnSelectBranch.IsVisible = false;
            btnSelectBranch.Text = "انتخاب نمایندگی";
            btnSelectBranch.TextColor = Colors.White;

            btnSelectLegion = new Button
            {
                Margin = new Thickness(0.0, 3.0, 0.0, 0.0),
                BackgroundColor = Color.FromArgb("#AAAAAA")
            };
            btnSelectLegion.Clicked += btnSelectLegion_Clicked;
            btnSelectLegion.HorizontalOptions = LayoutOptions.Fill;
            btnSelectLegion.IsEnabled = true;
            btnSelectLegion.IsVisible = false;
            btnSelectLegion.Text = "انتخاب شماره لژیون";
            btnSelectLegion.TextColor = Colors.White;

            WithCongressFrame = new Border
            {
                Padding = new Thickness(15.0),
                IsVisible = false,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(6.0) },
                Content = new VerticalStackLayout
                {
                    Children = { genderGrid, roleGrid, btnSelectBranch, btnSelectLegion }
                }
            };

            btnWithoutCongress = new Button { BackgroundColor = Color.FromArgb("#BBBBBB") };
            Grid.SetColumn(btnWithoutCongress, 0);
            btnWithoutCongress.Clicked += btnWithoutCongress_Clicked;
            btnWithoutCongress.Text = "عضو کنگره 60 نیستم یا کد لژیون ندارم";
            btnWithoutCongress.TextColor = Color.FromArgb("#333333");
            var withoutCongressHost = new VerticalStackLayout
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Start,
                Children = { btnWithoutCongress }
            };

            btnSecondBack = new Button
            {
                Margin = new Thickness(0.0, 0.0, 0.0, 50.0),
                BackgroundColor = Color.FromArgb("#555555")
            };
            btnSecondBack.Clicked += PrevStep_Clicked;
            btnSecondBack.Text = "مرحله قبل";
            btnSecondBack.TextColor = Colors.White;
            btnSecondBack.WidthRequest = 132.0;
            btnSecondNext = new Button { Margin = new Thickness(0.0, 0.0, 0.0, 50.0) };
            btnSecondNext.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#AAA"), Color.FromArgb("#333"));
            btnSecondNext.Clicked += NextStep_Clicked;
            btnSecondNext.IsEnabled = false;
            btnSecondNext.Text = "مرحله بعد";
            btnSecondNext.SetAppThemeColor(Button.TextColorProperty, Color.FromArgb("#FFF"), Color.FromArgb("#666"));
            btnSecondNext.WidthRequest = 131.0;
            var secondStepButtons = new HorizontalStackLayout
            {
                Margin = new Thickness(0.0, 0.0, 0.0, 10.0),
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 10.0,
                Children = { btnSecondBack, btnSecondNext }
            };

            Step2 = new VerticalStackLayout
            {
                HorizontalOptions = LayoutOptions.Fill,
                IsVisible = false,
                Opacity = 0.0,
                Spacing = 10.0,
                VerticalOptions = LayoutOptions.Start,
                Children = { detailsHeader, withCongressHost, WithCongressFrame, withoutCongressHost, secondStepButtons }
            };

            var loginTitle = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 18.0,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = "انتخاب اطلاعات ورود به اپ"
            };

            var phoneCaption = new Label
            {
                HorizontalTextAlignment = TextAlignment.End,
                Text = "شماره موبایل خود را وارد کنید :"
            };
            phoneCaption.SetAppTheme(Label.TextColorProperty, StaticResource("PrimaryDark"), StaticResource("SecondaryDark"));

            PhoneIcon = new Label { Padding = new Thickness(5.0, 0.0, 0.0, 0.0) };
            PhoneIcon.SetValue(VisualElement.StyleProperty, StaticResource("GoogleFont"));
            PhoneIcon.Text = "\uE324";
            PhoneIcon.VerticalOptions = LayoutOptions.Center;

            PhoneNumberEntry = new Entry
            {
                Margin = new Thickness(0.0, 5.0, 0.0, 0.0),
                CharacterSpacing = 2.0,
                FontSize = 15.0,
                HorizontalTextAlignment = TextAlignment.Center,
                Keyboard = Keyboard.Telephone,
                MaxLength = 11,
                Placeholder = "09121234567",
                PlaceholderColor = Color.FromArgb("#888888")
            };
            Grid.SetColumn(PhoneNumberEntry, 1);
            PhoneNumberEntry.TextChanged += PhoneNumberEntry_TextChanged;

            LoadingPhoneCheck = new Label
            {
                Margin = new Thickness(0.0, 0.0, 5.0, 0.0),
                HorizontalTextAlignment = TextAlignment.Center,
                Opacity = 0.0
            };
            Grid.SetColumn(LoadingPhoneCheck, 2);
            LoadingPhoneCheck.SetValue(VisualElement.StyleProperty, StaticResource("GoogleFont"));
            LoadingPhoneCheck.Text = "\uE41A";
            LoadingPhoneCheck.TextColor = Color.FromArgb("#8A2BE2");
            LoadingPhoneCheck.VerticalTextAlignment = TextAlignment.Center;

            PhoneBorder = new Border
            {
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(14.0) },
                StrokeThickness = 1.0,
                Content = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitionCollection(
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto)),
                    Children = { PhoneIcon, PhoneNumberEntry, LoadingPhoneCheck }
                }
            };

            var retryText = new Label
            {
                HorizontalOptions = LayoutOptions.End,
                HorizontalTextAlignment = TextAlignment.End,
                Text = "بررسی مجدد شماره"
            };
            Grid.SetColumn(retryText, 0);
            retryText.SetValue(Label.TextColorProperty, StaticResource("SecondaryDarkText"));
            var retryIcon = new Label
            {
                Margin = new Thickness(6.0, 0.0, 0.0, 0.0),
                HorizontalOptions = LayoutOptions.Start
            };
            Grid.SetColumn(retryIcon, 1);
            retryIcon.SetValue(VisualElement.StyleProperty, StaticResource("GoogleFont"));
            retryIcon.Text = "\uE86A";
            retryIcon.VerticalOptions = LayoutOptions.Center;

            var retryTap = new TapGestureRecognizer();
            retryTap.Tapped += TapGestureRecognizer_Tapped;
            PhoneRetryCheck = new Border
            {
                Margin = new Thickness(0.0, -10.0, 0.0, 0.0),
                Padding = new Thickness(15.0, 0.0, 0.0, 10.0),
                IsVisible = false,
                Opacity = 0.0,
                Stroke = Brush.Transparent,
                WidthRequest = 160.0,
                Content = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitionCollection(
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(GridLength.Star)),
                    Children = { retryText, retryIcon }
                }
            };
            PhoneRetryCheck.GestureRecognizers.Add(retryTap);

            var passwordCaption = new Label
            {
                HorizontalTextAlignment = TextAlignment.End,
                Text = "یک رمز دلخواه برای ورود وارد کنید :"
            };
            passwordCaption.SetAppTheme(Label.TextColorProperty, StaticResource("PrimaryDark"), StaticResource("SecondaryDark"));

            PasswordIcon = new Label { Padding = new Thickness(5.0, 0.0, 0.0, 0.0) };
            Grid.SetColumn(PasswordIcon, 0);
            PasswordIcon.SetValue(VisualElement.StyleProperty, StaticResource("GoogleFont"));
            PasswordIcon.Text = "\uE899";
            PasswordIcon.VerticalOptions = LayoutOptions.Center;

            PasswordEntry = new Entry
            {
                FontSize = 15.0,
                HorizontalTextAlignment = TextAlignment.Center,
                IsPassword = true,
                Placeholder = "حداقل 4 کاراکتر",
                PlaceholderColor = Color.FromArgb("#777777")
            };
            Grid.SetColumn(PasswordEntry, 1);
            PasswordEntry.TextChanged += PasswordEntry_TextChanged;

            ShowPassworIcon = new Label { Padding = new Thickness(0.0, 0.0, 5.0, 0.0) };
            Grid.SetColumn(ShowPassworIcon, 2);
            ShowPassworIcon.SetValue(VisualElement.StyleProperty, StaticResource("GoogleFont"));
            ShowPassworIcon.Text = "\uE417";
            ShowPassworIcon.TextColor = Colors.Gray;
            ShowPassworIcon.VerticalOptions = LayoutOptions.Center;
            var showPasswordTap = new TapGestureRecognizer();
            showPasswordTap.Tapped += OnShowPasswordTapped;
            ShowPassworIcon.GestureRecognizers.Add(showPasswordTap);

            PasswordBorder = new Border
            {
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(14.0) },
                StrokeThickness = 1.0,
                Content = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitionCollection(
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto)),
                    Children = { PasswordIcon, PasswordEntry, ShowPassworIcon }
                }
            };

            var credentialsCard = new Border
            {
                Padding = new Thickness(20.0),
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(14.0) },
                Content = new VerticalStackLayout
                {
                    Spacing = 15.0,
                    Children = { phoneCaption, PhoneBorder, PhoneRetryCheck, passwordCaption, PasswordBorder }
                }
            };

            btnBack = new Button { BackgroundColor = Color.FromArgb("#555555") };
            btnBack.Clicked += PrevStep_Clicked;
            btnBack.Text = "مرحله قبل";
            btnBack.TextColor = Colors.White;
            btnBack.WidthRequest = 132.0;
            btnSignup = new Button();
            btnSignup.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#AAA"), Color.FromArgb("#333"));
            btnSignup.Clicked += NextStep_Clicked;
            btnSignup.IsEnabled = false;
            btnSignup.Text = "مرحله بعد";
            btnSignup.SetAppThemeColor(Button.TextColorProperty, Color.FromArgb("#FFF"), Color.FromArgb("#666"));
            btnSignup.WidthRequest = 131.0;
            var thirdStepButtons = new HorizontalStackLayout
            {
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 10.0,
                Children = { btnBack, btnSignup }
            };

            Step3 = new VerticalStackLayout
            {
                HorizontalOptions = LayoutOptions.Fill,
                IsVisible = false,
                Opacity = 0.0,
                Spacing = 10.0,
                VerticalOptions = LayoutOptions.Start,
                Children = { loginTitle, credentialsCard, thirdStepButtons }
            };

            var verifyTitle = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 18.0,
                HorizontalOptions = LayoutOptions.Center,
                Text = "تایید شماره همراه"
            };

            var codeCaption = new Label
            {
                Margin = new Thickness(0.0, 0.0, 0.0, -11.0),
                HorizontalTextAlignment = TextAlignment.End,
                Text = "کد تایید پیامک شده :"
            };
            codeCaption.SetAppTheme(Label.TextColorProperty, StaticResource("PrimaryDark"), StaticResource("SecondaryDark"));

            var codeHint = new Label { HorizontalTextAlignment = TextAlignment.End };
            codeHint.SetValue(VisualElement.StyleProperty, StaticResource("MidGray"));
            codeHint.Text = "(جهت تایید شماره همراه شما، یک کد 4 رقمی به شماره شما پیامک می\u200Cشود)";

            HiddenOtpEntry = new Entry
            {
                HeightRequest = 1.0,
                InputTransparent = false,
                IsVisible = true,
                Keyboard = Keyboard.Numeric,
                MaxLength = 4,
                MinimumHeightRequest = 1.0,
                MinimumWidthRequest = 1.0,
                Opacity = 1.0,
                WidthRequest = 1.0
            };
            AutomationProperties.SetIsInAccessibleTree(HiddenOtpEntry, false);
            HiddenOtpEntry.TextChanged += OnOtpChanged;

            Label CreateOtpDigit() => new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 22.0,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            Border CreateOtpBox(Label digit, double strokeThickness)
            {
                var box = new Border
                {
                    HeightRequest = 56.0,
                    StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10.0) },
                    StrokeThickness = strokeThickness,
                    WidthRequest = 48.0,
                    Content = digit
                };
                var tap = new TapGestureRecognizer();
                tap.Tapped += OtpContainerTapped;
                box.GestureRecognizers.Add(tap);
                return box;
            }

            D1 = CreateOtpDigit();
            E1Border = CreateOtpBox(D1, 3.0);
            E1Border.Stroke = new SolidColorBrush(Color.FromArgb("#8A2BE2"));
            D2 = CreateOtpDigit();
            E2Border = CreateOtpBox(D2, 1.0);
            D3 = CreateOtpDigit();
            E3Border = CreateOtpBox(D3, 1.0);
            D4 = CreateOtpDigit();
            E4Border = CreateOtpBox(D4, 1.0);

            OtpEntries = new HorizontalStackLayout
            {
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 10.0,
                Children = { HiddenOtpEntry, E1Border, E2Border, E3Border, E4Border }
            };

            TimerLabel = new Label
            {
                FontSize = 15.0,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                IsEnabled = false
            };
            TimerLabel.SetValue(VisualElement.StyleProperty, StaticResource("Gray"));
            TimerLabel.Text = "ارسال مجدد کد تا 02:00";
            var timerTap = new TapGestureRecognizer();
            timerTap.Tapped += TimerLabel_Tapped;
            TimerLabel.GestureRecognizers.Add(timerTap);

            var codeCard = new Border
            {
                Padding = new Thickness(20.0),
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(14.0) },
                Content = new StackLayout
                {
                    Spacing = 10.0,
                    Children = { codeCaption, codeHint, OtpEntries, TimerLabel }
                }
            };

            btnLastBack = new Button { BackgroundColor = Color.FromArgb("#555555") };
            btnLastBack.Clicked += PrevStep_Clicked;
            btnLastBack.Text = "مرحله قبل";
            btnLastBack.TextColor = Colors.White;
            btnLastBack.WidthRequest = 132.0;

            Step4Content = new StackLayout
            {
                Spacing = 10.0,
                Children = { verifyTitle, codeCard, btnLastBack }
            };

            SuccessLottie = new SKLottieView
            {
                HeightRequest = 125.0,
                IsAnimationEnabled = true,
                IsVisible = true,
                RepeatCount = 0,
                WidthRequest = 125.0
            };
            SuccessLottie.SetValue(SKLottieView.SourceProperty,
                new SKLottieImageSourceConverter().ConvertFromInvariantString("TickAnimation.json"));

            var successText = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 18.0,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = "ثبت نام شما با موفقیت انجام شد"
            };

            LoginProgress = new ProgressBar
            {
                HeightRequest = 8.0,
                ProgressColor = Color.FromArgb("#8A2BE2"),
                ScaleY = 8.0
            };
            var loginProgressFrame = new Border
            {
                Margin = new Thickness(0.0, 3.0, 0.0, 0.0),
                Padding = new Thickness(0.0),
                Stroke = Brush.Transparent,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(5.0) },
                WidthRequest = 195.0,
                Content = LoginProgress
            };

            var redirectText = new Label
            {
                Margin = new Thickness(0.0, 5.0, 0.0, 0.0),
                FontAttributes = FontAttributes.Bold,
                FontSize = 14.0,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center
            };
            redirectText.SetValue(VisualElement.StyleProperty, StaticResource("LightColor"));
            redirectText.Text = "درحال انتقال به حساب کاربری...";

            SuccessAlert = new StackLayout
            {
                IsVisible = false,
                Spacing = 10.0,
                Children =
                {
                    new Border
                    {
                        Padding = new Thickness(20.0),
                        StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(14.0) },
                        Content = new StackLayout
                        {
                            Children = { SuccessLottie, successText, loginProgressFrame, redirectText }
                        }
                    }
                }
            };

            Step4 = new VerticalStackLayout
            {
                HorizontalOptions = LayoutOptions.Fill,
                IsVisible = false,
                Opacity = 0.0,
                Spacing = 10.0,
                VerticalOptions = LayoutOptions.Start,
                Children = { Step4Content, SuccessAlert }
            };

            var stepsHost = new Grid
            {
                Children = { TopSnackbar, Step1, Step2, Step3, Step4 }
            };
            var stepsContainer = new Grid
            {
                Padding = new Thickness(10.0, 0.0),
                VerticalOptions = LayoutOptions.Start,
                Children = { stepsHost }
            };
            Grid.SetRow(stepsContainer, 1);

            var mainStack = new VerticalStackLayout
            {
                Padding = new Thickness(0.0, 50.0),
                Children = { navBarHost, progressFrame, stepsContainer }
            };

            GaldavexLoading = new SKLottieView
            {
                HeightRequest = 200.0,
                IsAnimationEnabled = false,
                IsVisible = true,
                RepeatCount = -1,
                WidthRequest = 200.0
            };
            GaldavexLoading.SetValue(SKLottieView.SourceProperty,
                new SKLottieImageSourceConverter().ConvertFromInvariantString("GaldavexLoading.json"));

            var loadingText = new Label
            {
                FontSize = 18.0,
                HorizontalOptions = LayoutOptions.Center,
                Text = "در حال بارگذاری..."
            };
            loadingText.SetAppTheme(Label.TextColorProperty, StaticResource("Secondary"), StaticResource("Secondary"));

            var loadingCard = new Border
            {
                Background = Brush.Transparent,
                HorizontalOptions = LayoutOptions.Center,
                Stroke = Brush.Transparent,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(15.0) },
                VerticalOptions = LayoutOptions.Center,
                Content = new VerticalStackLayout
                {
                    Spacing = 10.0,
                    VerticalOptions = LayoutOptions.Center,
                    Children = { GaldavexLoading, loadingText }
                }
            };

            LoadingOverlay = new Grid { Margin = new Thickness(0.0, -46.0, 0.0, 0.0) };
            Grid.SetRow(LoadingOverlay, 0);
            Grid.SetRowSpan(LoadingOverlay, 2);
            LoadingOverlay.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#EEf2f3f7"), Color.FromArgb("#EE000000"));
            LoadingOverlay.InputTransparent = false;
            LoadingOverlay.IsVisible = false;
            LoadingOverlay.Opacity = 0.0;
            LoadingOverlay.GestureRecognizers.Add(new TapGestureRecognizer());
            LoadingOverlay.Children.Add(loadingCard);

            Content = new Grid
            {
                RowDefinitions = new RowDefinitionCollection(
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star)),
                RowSpacing = 25.0,
                Children = { headerShade, mainStack, LoadingOverlay }
            };
        }

        /// <summary>
        /// Looks up a key only in Application.Current.Resources.
        /// </summary>
        private static object StaticResource(string key)
        {
            // A null Application.Current and a missing key both fall through to the throw.
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value))
            {
                return value;
            }

            // A missing key such as "GoogleFont" aborts page construction rather than leaving a
            // style unset.
            throw new KeyNotFoundException($"StaticResource not found for key {key}");
        }
    }
}
