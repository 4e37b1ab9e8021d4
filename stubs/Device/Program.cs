// The phone: boots the app with a data folder and takes commands on standard input, as a device bridge would.
using DeviceHost;

var dataDir = args.Length > 0 ? args[0] : "./device-data";
Phone.Boot(dataDir, typeof(MobApp.MainApplication).Assembly);
Console.WriteLine(Phone.Screen());

while (Console.ReadLine() is { } line)
{
    var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 0) continue;
    var rest = parts.Length > 1 ? parts[1] : "";
    try
    {
        switch (parts[0])
        {
            case "screen": Console.WriteLine(Phone.Screen()); break;
            case "type":
                var field = rest.Split(' ', 2);
                Console.WriteLine(Phone.Type(field[0], field.Length > 1 ? field[1] : ""));
                break;
            case "tap": Console.WriteLine(Phone.Tap(rest)); break;
            case "scroll": Console.WriteLine(Phone.Scroll(rest)); break;
            case "pull": Console.WriteLine(Phone.Pull(rest)); break;
            case "back": Console.WriteLine(Phone.Back()); break;
            case "open": Console.WriteLine(Phone.OpenLink(rest)); break;
            case "sms": Console.WriteLine(Phone.DeliverSms(rest)); break;
            case "wait": Console.WriteLine(Phone.Wait(int.Parse(rest))); break;
            case "quit": Phone.Quit(); return;
            default: Console.WriteLine("commands: screen, type <name> <text>, tap <name>, scroll <name>, pull <name>, back, open <url>, sms <text>, wait <ms>, quit"); break;
        }
    }
    catch (Exception e) when (e is InvalidOperationException or FormatException)
    {
        Console.WriteLine("! " + e.Message);
    }
}
Phone.Quit();
