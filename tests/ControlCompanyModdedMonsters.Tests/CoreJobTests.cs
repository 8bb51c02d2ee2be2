using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ControlCompanyModdedMonsters.Tests;

[Collection("World")]
public class CoreJobTests
{
    private readonly WorldFixture _world;

    public CoreJobTests(WorldFixture world) => _world = world;

    [Fact]
    public void J1_WithoutControlCompanyTypes_LogsTheBridgeErrorAndPatchesNothing()
    {
        Assert.Contains("[Error  :ControlCompanyModdedMonsters] ControlCompanyBridge initialization failed.", _world.FailedLoadLog);
        Assert.False(_world.PatchedAfterFailedLoad);
    }

    [Fact]
    public void J2_SettingsFileHoldsEveryEntryAndAnEditedValueIsReadOnTheNextLoad()
    {
        string text = File.ReadAllText(_world.ConfigPath);
        Assert.Equal(22, Regex.Matches(text, @"^\w+ = ", RegexOptions.Multiline).Count);
        Assert.Contains("## Walking speed when controlling The Thing.", text);

        File.WriteAllText(_world.ConfigPath, text.Replace("BruceRunSpeed = 13.5", "BruceRunSpeed = 20.25"));
        PluginConfig.Bind(new BepInEx.Configuration.ConfigFile(_world.ConfigPath, true));
        Assert.Equal(20.25f, PluginConfig.BruceRunSpeed.Value);
    }
}
