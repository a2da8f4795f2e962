/*
 * Tests how BoothConfigurationStore keeps settings in its file. One test changes settings through
 * Update, then checks what a fresh store reads. It also checks how AI-only mode is normalised,
 * that Reload drops unsaved edits, and how many ConfigurationChanged events were raised. The other
 * test checks that an unreadable file gives defaults and is written back.
 */
using SelnoTia.Core.Data;

namespace SelnoTia.Tests;

public class ConfigurationTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test starts with no config file.
    /// </summary>
    public ConfigurationTests() => File.Delete(BoothConfigurationStore.ConfigFilePath());

    [Fact]
    public void UpdateSavesNormalizedSettingsThatReloadAndANewStoreRead()
    {
        var store = new BoothConfigurationStore();
        // The BoothId is taken before the update to show that it survives both the save and a
        // reload by a new store.
        var boothId = store.Configuration.Account.BoothId;
        var changes = 0;
        store.ConfigurationChanged += () => changes++;

        store.Update(c =>
        {
            c.Timing.CountdownSeconds = 7;
            c.AI.IsAIModeEnabled = false;
            c.AI.IsAIOnlyMode = true;
        });

        var reopened = new BoothConfigurationStore().Configuration;
        Assert.Equal(7, reopened.Timing.CountdownSeconds);
        // AI-only forces AI on, and that is what was saved.
        Assert.True(reopened.AI.IsAIModeEnabled);
        Assert.Equal(boothId, reopened.Account.BoothId);
        // This edit skips Update, so Reload must return the saved 7.
        store.Configuration.Timing.CountdownSeconds = 2;
        Assert.Equal(7, store.Reload().Timing.CountdownSeconds);
        // One event from Update and one from Reload.
        Assert.Equal(2, changes);
    }

    [Fact]
    public void BrokenFileYieldsDefaultsAndIsRewritten()
    {
        File.WriteAllText(BoothConfigurationStore.ConfigFilePath(), "{ broken");

        var store = new BoothConfigurationStore();

        Assert.Equal(3, store.Configuration.Timing.CountdownSeconds);
        // A second store reads the same BoothId, which shows the defaults were written to disk and
        // not only held in memory.
        var saved = new BoothConfigurationStore().Configuration;
        Assert.Equal(store.Configuration.Account.BoothId, saved.Account.BoothId);
    }
}
