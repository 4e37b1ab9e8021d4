namespace MobApp.Views.Components;

public partial class TopSnackbar : ContentView
{
    private CancellationTokenSource _cts;

    public TopSnackbar()
    {
        InitializeComponent();
    }
    
    public async Task Show(string text, int ShowTime, LayoutOptions VerticalAlign)
    {
        // Cancelling the previous token makes an earlier Show skip its fade-out and hide, so a new
        // message keeps the banner visible instead of being hidden mid-display.
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();

        MessageLabel.Text = text;
        
        IsVisible = true;
        Border.VerticalOptions = VerticalAlign;

        await this.FadeTo(1, 250);

        try
        {
            // ShowTime is in milliseconds; a new Show cancels this wait, throwing
            // TaskCanceledException, which is swallowed. This call's own token is read, so a Show
            // made during the fade-in cancels it too.
            await Task.Delay(ShowTime, cts.Token);
            await this.FadeTo(0, 250);
            // A Show made during the fade-out keeps the banner for its own message.
            if (!cts.IsCancellationRequested)
                IsVisible = false;
        }
        catch (TaskCanceledException) { }
    }
}
