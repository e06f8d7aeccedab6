using System.Text.Json;

namespace Merchant.Core;

/// <summary>
/// What the panel remembers between runs, in a file beside the session's.
/// </summary>
public sealed class AppSettings
{
    public string Server { get; set; } = "";
    public bool Sound { get; set; } = true;
    public string? Place { get; set; }

    static string FilePath => Path.Combine(SessionStore.Folder, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), ApiClient.Json) ?? new AppSettings();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AppSettings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(SessionStore.Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, ApiClient.Json));
    }
}
