/*
 * Round-trips MonsterSettings through MonsterSettingsStore and through a record with-copy. The
 * settings object used has every writable property moved off its default, and a missing or
 * truncated file must load as defaults. Each test instance works in its own temporary folder,
 * which Dispose deletes along with its contents.
 */
using TheIsleOverlay.App;
using Xunit;

namespace TheIsleOverlay.Tests;

public sealed class MonsterSettingsStoreTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "settings-store-" + Guid.NewGuid().ToString("N"));
    private string SettingsPath => Path.Combine(_directory, "settings.json");

    public void Dispose()
    {
        if (Directory.Exists(_directory)) Directory.Delete(_directory, true);
    }

    /// <summary>Every property moved off its default, so a property that is lost anywhere shows.</summary>
    private static MonsterSettings Changed()
    {
        var settings = new MonsterSettings();
        foreach (var property in typeof(MonsterSettings).GetProperties().Where(property => property.CanWrite))
        {
            // Strings get a suffix, bools flip, ints gain 1 and doubles gain 1.5. A null value
            // becomes 42.0, which fits only nullable numeric properties. Any other type throws, so
            // a newly added property type makes this helper fail until it is handled.
            object? value = property.GetValue(settings) switch
            {
                string text => text + "-changed",
                bool flag => !flag,
                int number => number + 1,
                double number => number + 1.5,
                null => 42.0,
                var other => throw new InvalidOperationException("unhandled setting type " + other.GetType()),
            };
            property.SetValue(settings, value);
        }
        return settings;
    }

    [Fact]
    public void SaveThenLoadKeepsEveryProperty()
    {
        var settings = Changed();
        var store = new MonsterSettingsStore(SettingsPath);

        // Save reports success. Load then has to reproduce every changed property for the record
        // equality to hold.
        Assert.True(store.Save(settings));

        Assert.Equal(settings, store.Load());
        // The folder holds exactly the settings file afterwards, with no temporary or backup file
        // left beside it.
        Assert.Equal(new[] { SettingsPath }, Directory.GetFiles(_directory));
    }

    [Fact]
    public void WithCopyKeepsEveryProperty()
    {
        var settings = Changed();

        // An empty with-expression must copy every property, or record equality with the original
        // fails.
        Assert.Equal(settings, settings with { });
    }

    [Fact]
    public void MissingOrCorruptFileGivesDefaults()
    {
        var store = new MonsterSettingsStore(SettingsPath);
        // The folder does not exist yet at this point, so Load must cope with a missing directory
        // as well as a missing file.
        Assert.Equal(new MonsterSettings(), store.Load());

        Directory.CreateDirectory(_directory);
        // The JSON is cut off after the first property, and that must also give defaults rather
        // than a partly read object.
        File.WriteAllText(SettingsPath, "{\"Language\": \"en\", ");
        Assert.Equal(new MonsterSettings(), store.Load());
    }
}
