/*
 * Keeps the signed-in session between starts, as one JSON file, FenriVan/session.json under the
 * user's local application data folder.
 */
using System.IO;
using System.Text.Json;

namespace FenriVan.Core;

public interface ISessionStore
{
    void Save(DesktopSession session);
    DesktopSession? Load();
    void Clear();
}

public sealed class SessionStore : ISessionStore
{
    /// <summary>
    /// Read on each call, so the file follows the folder the system reports at that time.
    /// </summary>
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenriVan", "session.json");

    public void Save(DesktopSession session)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(session, JsonSerializerOptions.Web));
    }

    /// <summary>Null when no session is saved.</summary>
    public DesktopSession? Load() => File.Exists(FilePath)
        ? JsonSerializer.Deserialize<DesktopSession>(File.ReadAllText(FilePath), JsonSerializerOptions.Web)
        : null;

    public void Clear()
    {
        if (File.Exists(FilePath))
            File.Delete(FilePath);
    }
}
