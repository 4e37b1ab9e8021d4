// The phone: boots the app with a data folder and takes commands on standard input, as a device bridge would.
using Android.App;
using Android.Media;
using DeviceHost;

var dataDir = args.Length > 0 ? args[0] : "./device-data";

Console.WriteLine(Start());

while (Console.ReadLine() is { } line)
{
    var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 0) continue;
    var rest = parts.Length > 1 ? parts[1] : "";
    var field = rest.Split(' ', 2);
    var handedOn = Phone.IsBooted ? Phone.Opened.Count : 0;
    var installed = DeviceState.InstalledPackagePath;
    try
    {
        // What the app shows and takes away within a command, and what it hands to other apps, are printed with it.
        string? screen = null;
        List<string> shown = [];
        if (parts[0] == "quit") break;
        if (parts[0] == "restart")
        {
            // Closes the app as the system would and starts it again, with the phone's switches as they are.
            Phone.Quit();
            screen = Start();
        }
        else shown = Phone.Watch(() => screen = parts[0] switch
        {
            "screen" => Phone.Screen() + Phone.Shade(),
            "type" => Phone.Type(field[0], field.Length > 1 ? field[1] : ""),
            "tap" => Phone.Tap(rest),
            "scroll" => Phone.Scroll(rest),
            "pull" => Phone.Pull(rest),
            "back" => Phone.Back(),
            "open" => Phone.OpenLink(rest),
            "sms" => Phone.DeliverSms(rest),
            "wait" => Phone.Wait(int.Parse(rest)),
            "network" => Phone.SetOnline(rest == "on"),
            "vpn" => Phone.Do(() => DeviceState.VpnActive = rest == "on"),
            "unknown-sources" => Phone.Do(() => DeviceState.UnknownSourcesAllowed = rest == "on"),
            "unplug" => Phone.Do(() => Android.App.Application.Context.SendBroadcast(new Android.Content.Intent("android.media.AUDIO_BECOMING_NOISY"))),
            "focus" => Phone.Do(() => DeviceState.RaiseAudioFocusChange(rest switch
            {
                "loss" => AudioFocus.Loss,
                "transient" => AudioFocus.LossTransient,
                "gain" => AudioFocus.Gain,
                _ => throw new FormatException("focus loss|transient|gain"),
            })),
            "press" => Phone.Press(rest),
            _ => "commands: screen, type <name> <text>, tap <name>, scroll <name>, pull <name>, back, open <url>, sms <text>, wait <ms>, "
                + "network on|off, vpn on|off, unknown-sources on|off, unplug, focus loss|transient|gain, press <action>, restart, quit\n",
        });
        shown.ForEach(Console.WriteLine);
        foreach (var uri in Phone.Opened.Skip(handedOn))
            Console.WriteLine("Other app: " + uri);
        if (DeviceState.InstalledPackagePath != installed)
            Console.WriteLine("Package installed: " + DeviceState.InstalledPackagePath);
        Console.WriteLine(screen);
    }
    catch (Exception e) when (e is InvalidOperationException or FormatException)
    {
        Console.WriteLine("! " + e.Message);
    }
}
Phone.Quit();

string Start()
{
    Phone.Boot(dataDir, typeof(MobApp.MainApplication).Assembly);
    return Phone.Screen();
}
