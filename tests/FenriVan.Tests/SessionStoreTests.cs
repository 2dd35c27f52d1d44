/*
 * SessionStore with the local application data folder moved to a temporary folder.
 */
using FenriVan.Core;
using Xunit;

namespace FenriVan.Tests;

public class SessionStoreTests
{
    [Fact]
    public void SavesLoadsAndClearsWithoutLeavingAFile()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        var store = new SessionStore();
        var session = new DesktopSession("jeton", new DesktopUser("a@example.com", "Alice", "Premium"), DateTimeOffset.Parse("2030-01-01T00:00:00Z"));

        Assert.Null(store.Load());
        store.Save(session);
        Assert.Equal(session, new SessionStore().Load());
        store.Clear();

        Assert.Null(store.Load());
        Assert.False(File.Exists(Path.Combine(folder, "FenriVan", "session.json")));
        Directory.Delete(folder, true);
    }
}
