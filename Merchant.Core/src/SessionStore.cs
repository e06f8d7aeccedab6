using System.Net;
using System.Text.Json;

namespace Merchant.Core;

/// <summary>
/// The sign-in cookies of one server, kept between runs in the user's local application data.
/// </summary>
public static class SessionStore
{
    internal static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MerchantPanel");

    static string FilePath => Path.Combine(Folder, "session.json");

    sealed record Kept(string Base, CookieCollection Cookies);

    /// <summary>The cookies kept for apiBase; an empty jar for another base or none kept.</summary>
    public static CookieContainer Load(Uri apiBase)
    {
        var jar = new CookieContainer();
        try
        {
            var kept = JsonSerializer.Deserialize<Kept>(File.ReadAllText(FilePath), ApiClient.Json);
            if (kept?.Base == apiBase.AbsoluteUri)
                jar.Add(kept.Cookies);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or CookieException)
        {
            // Nothing usable kept: the merchant signs in again.
        }
        return jar;
    }

    public static void Save(CookieContainer cookies, Uri apiBase)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(new Kept(apiBase.AbsoluteUri, cookies.GetAllCookies()), ApiClient.Json));
    }

    public static void Clear()
    {
        if (File.Exists(FilePath))
            File.Delete(FilePath);
    }
}
