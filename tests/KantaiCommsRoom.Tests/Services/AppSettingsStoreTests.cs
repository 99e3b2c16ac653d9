using KantaiCommsRoom.Windows.Services;

namespace KantaiCommsRoom.Tests.Services;

public sealed class AppSettingsStoreTests : IDisposable
{
    private readonly string directory = Path.Combine(Path.GetTempPath(), "kcr-settings-" + Guid.NewGuid().ToString("N"));
    private readonly AppSettingsStore store;

    /// <summary>
    /// The variable is set before the store is built, so SettingsPath lands in this test's own
    /// folder.
    /// </summary>
    public AppSettingsStoreTests()
    {
        Environment.SetEnvironmentVariable(AppSettingsStore.SettingsDirectoryEnvironmentVariable, directory);
        store = new AppSettingsStore();
    }

    public void Dispose()
    {
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    [Fact]
    public async Task SavedSettingsLoadBackWithTheirFilters()
    {
        var saved = AppSettings.Default with
        {
            ZoomFactor = 1.25,
            NotifyRepair = false,
            ShipListFilter = new ShipListFilterState { Search = "長良", LockedOnly = true, SallyAreas = [2, 5], Types = ["軽巡洋艦"] },
        };

        await store.SaveAsync(saved);
        var loaded = await store.LoadAsync();

        Assert.Equal(Path.Combine(directory, "settings.json"), store.SettingsPath);
        Assert.Equal((1.25, false), (loaded.ZoomFactor, loaded.NotifyRepair));
        Assert.Equal("長良", loaded.ShipListFilter.Search);
        Assert.Equal(new[] { 2, 5 }, loaded.ShipListFilter.SallyAreas);
        Assert.Equal(new[] { "軽巡洋艦" }, loaded.ShipListFilter.Types);
    }

    [Fact]
    public async Task CorruptSettingsFallBackToTheBackupAndAreKeptAside()
    {
        await store.SaveAsync(AppSettings.Default with { FontScale = 1.5 });
        // Truncated JSON overwrites the saved file; the earlier save must still be recoverable as
        // 1.5.
        await File.WriteAllTextAsync(store.SettingsPath, "{ \"FontScale\": ");

        var loaded = await store.LoadAsync();

        Assert.Equal(1.5, loaded.FontScale);
        Assert.Equal("{ \"FontScale\": ", await File.ReadAllTextAsync(store.SettingsPath + ".corrupt"));
        // After the corrupt text is moved to .corrupt, a second load still gives 1.5.
        Assert.Equal(1.5, (await store.LoadAsync()).FontScale);
    }

    [Fact]
    public async Task WithoutAnyFileTheDefaultsAreUsed()
    {
        // Same, not Equal: with no file at all, the shared Default instance itself comes back.
        Assert.Same(AppSettings.Default, await store.LoadAsync());
    }
}
