using System.Windows;
using System.Threading;
using System.Linq;
using System.Runtime;
using System.Reflection;
using System.Windows.Media;
namespace Merchant.Desktop;

public partial class App : Application
{
    // شهر بسته‌بندی‌شده؛ روی هر سیستم همان یک پنل اجرا می‌شود.
    // مقدار از ویژگی AssemblyMetadata(City).
    public static string City { get; } = typeof(App).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "City")?.Value ?? "meybod";

    // پالت رنگی هر شهر: رنگ اصلی (Accent) + رنگ متن روی زمینه‌ی آن (OnAccent)
    // + رنگ متن تأکیدی (AccentText) + زمینه‌ی ملایم (AccentSoft).
    static string[] CityTint() => City switch
    {
        "yazd" =>
        [
            "#0B6B65",   // Accent
            "#FCF9F2",   // OnAccent
            "#0B6B65",   // AccentText
            "#DCEBE6",   // AccentSoft
        ],
        "ardakan" =>
        [
            "#C98A1B",   // Accent
            "#1F1B16",   // OnAccent
            "#7A4D06",   // AccentText  (طلایی تیره)
            "#F3E4C4",   // AccentSoft
        ],
        _ =>           // meybod
        [
            "#1B3A9C",   // Accent
            "#FCF9F2",   // OnAccent
            "#1B3A9C",   // AccentText
            "#E3E7F3",   // AccentSoft
        ],
    };

    // نام فارسی شهر
    public static string CityName => City switch
    {
        "yazd" => "یزد",
        "ardakan" => "اردکان",
        _ => "میبد",
    };

    // جلوگیری از بازشدن پنل همزمان دو بار در یک سیستم
    private Mutex? single;

    protected override void OnStartup(StartupEventArgs e)
    {
        // The name includes City, so builds for different cities can run side by side; only a
        // second copy of the same city is refused. The field keeps the mutex referenced for the
        // app's lifetime.
        single = new Mutex(true, "MerchantPanel-" + City, out bool first);
        if (!first)
        {
            MessageBox.Show("پنل کسب‌وکار از قبل باز است.", "پنل کسب‌وکار",
                MessageBoxButton.OK, MessageBoxImage.Information,
                MessageBoxResult.OK, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            // Return right after Shutdown so the refused copy creates no brushes or window.
            Shutdown();
            return;
        }

        // پالت رنگی چسبیده به شهر (پیش از ساخت MainWindow تا DynamicResource بند بخورد)
        var tint = CityTint();
        // The indexes follow CityTint's order, so every branch must return four entries. An
        // unknown City gets the meybod palette.
        foreach (var (res, hex) in new[]
        {
            (res: "Accent",       tint[0]),
            (res: "OnAccent",     tint[1]),
            (res: "AccentText",   tint[2]),
            (res: "AccentSoft",   tint[3]),
        })
        {
            // ConvertFromString throws on a malformed hex string, which stops startup.
            Resources[res] = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(hex));
        }

        base.OnStartup(e);
        var w = new MainWindow();
        MainWindow = w;
        w.Show();
    }
}
