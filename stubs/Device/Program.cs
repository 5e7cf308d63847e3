// The start: plays Android's part for the app. Usage: dotnet run --project stubs/Device -- [server URL, default http://127.0.0.1:5080]
using Stubs.Device;

var home = Environment.GetEnvironmentVariable("DEVICE_HOME") ?? Path.Combine(Path.GetTempPath(), "lordebex-device");
Environment.SetEnvironmentVariable("HOME", home);
Directory.CreateDirectory(Path.Combine(home, "Documents"));
Environment.SetEnvironmentVariable("STUB_SERVER_URL", args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("STUB_SERVER_URL") ?? "http://127.0.0.1:5080");
Java.Lang.JavaSystem.Exited += code => Environment.Exit(code);
Phone.Install();
Phone.OpenedChanged += what => Console.WriteLine($"(the phone opens {what})");
Android.App.NotificationManager.Posted += (_, n) => Console.WriteLine($"(notification: {n.Title}: {n.Text})");
Launch.Drawn += screen => Console.Write(screen + "> ");
await Launch.Start();

string line;
while ((line = Console.ReadLine()) != null && await Screen.Touch(line))
{
    await Task.Delay(500);
}
