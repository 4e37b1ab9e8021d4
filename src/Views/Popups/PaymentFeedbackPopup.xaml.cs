/*
 * Shows a payment result popup: the constructor picks the success or failure animation and
 * theme-dependent colors, and on load it plays the animation, fills a progress bar and closes
 * itself; callers await WaitForCloseAsync to resume after closing.
 */
using System.Threading.Tasks;
using CommunityToolkit.Maui.Views;
namespace MobApp.Views.Popups;
public partial class PaymentFeedbackPopup : Popup
{
/// <summary>
/// Continuations run asynchronously, so awaiting callers do not resume inline inside OnLoaded.
/// </summary>
readonly TaskCompletionSource _closedTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
public PaymentFeedbackPopup(bool isSuccess, string message)
{
InitializeComponent();
MessageLabel.Text = message;
SuccessLottie.IsVisible = isSuccess;
FailureLottie.IsVisible = !isSuccess;
if (isSuccess)
{
MessageLabel.TextColor = Application.Current.RequestedTheme == AppTheme.Dark
    ? (Color)Application.Current.Resources["Primary"]
    : (Color)Application.Current.Resources["SecondaryDarkText"];
CloseProgress.ProgressColor = Color.FromArgb("#8A2BE2");
}
else
{
MessageLabel.TextColor = Application.Current.RequestedTheme == AppTheme.Dark
    ? (Color)Application.Current.Resources["DarkRed"]
    : (Color)Application.Current.Resources["Red"];
CloseProgress.ProgressColor = Application.Current.RequestedTheme == AppTheme.Dark
    ? (Color)Application.Current.Resources["DarkRed"]
    : (Color)Application.Current.Resources["Red"];
}
Loaded += OnLoaded;
}
public Task WaitForCloseAsync() => _closedTcs.Task;
async void OnLoaded(object? sender, EventArgs e)
{
var animationTask = GuiUtils.PlayAnimationAsync(
    SuccessLottie.IsVisible ? SuccessLottie : FailureLottie);
var delayTask = Task.Delay(TimeSpan.FromSeconds(1));
// Keeps the message up at least one second even if the animation ends sooner.
await Task.WhenAll(animationTask, delayTask);
await CloseProgress.ProgressTo(1d, 2500, Easing.Linear);
await CloseAsync();
// Completes only after CloseAsync returns.
_closedTcs.TrySetResult();
}
}
