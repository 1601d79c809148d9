/*
 * Checks how the plug-in handles its settings file: a language change renames and redescribes
 * every entry on disk, legacy sections and keys are carried into the current layout, and the
 * player cap is pushed into GameManager. Tests that change the language or rebind the config
 * restore it in a finally block, because ModConfig is static and read by the other test classes.
 */
using System.IO;
using BepInEx.Configuration;
using RepoLateJoin.Core;
using Xunit;

namespace RepoLateJoin.Tests;

public class ConfigTests : PluginTest
{
    [Fact]
    public void LanguageRekeysAndRedescribesEveryEntry()
    {
        try
        {
            // Setting the value alone rewrites the file; no save is called here, so the checks
            // below read what the language change wrote.
            ModConfig.Language.Value = "한국어";
            string saved = File.ReadAllText(ConfigPath);
            Assert.Contains("중간 참여 사용 = true", saved);
            Assert.Contains("## 진행 중인 게임에 중간 참여를 허용합니다.", saved);
            Assert.Contains("텔레포트 악용자 추방 = true", saved);
            Assert.DoesNotContain("Kick Teleporters", saved);
            Assert.DoesNotContain("Allow joining in the shop.", saved);
            Assert.True(LoggedLine("Settings language: 한국어."));
        }
        finally { ModConfig.Language.Value = "English"; }
        // Back in English, the English key names return to the file.
        Assert.Contains("Enabled = true", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void OldSettingsAreCarriedOverAndLeaveTheFile()
    {
        string path = Path.Combine(Path.GetDirectoryName(ConfigPath), "old.cfg");
        // The legacy file holds two renamed sections and an obsolete key under [LateJoin]. It is a
        // separate ConfigFile, so Plugin.Config's file is not touched.
        File.WriteAllText(path, "[Late Join / 중간 참여]\nEnabled = false\n\n[AntiTeleport]\nAuto Kick = false\n\n" +
                                "[LateJoin]\nRoomNamePrefix = [LJ]\n");
        try
        {
            // Binding migrates on the spot: old values move into the new entries, and the old
            // sections and keys are dropped from disk.
            ModConfig.Bind(new ConfigFile(path, true));
            Assert.False(ModConfig.Enabled.Value);
            Assert.False(ModConfig.KickTeleporters.Value);
            // RescueCarts had no legacy line, so it takes its default, true.
            Assert.True(ModConfig.RescueCarts.Value);
            string saved = File.ReadAllText(path);
            Assert.Contains("[AntiCheat]", saved);
            Assert.Contains("Kick Teleporters = false", saved);
            Assert.DoesNotContain("Late Join / 중간 참여", saved);
            Assert.DoesNotContain("Auto Kick", saved);
            Assert.DoesNotContain("RoomNamePrefix", saved);
        }
        finally { ModConfig.Bind(Plugin.Config); }
        // Rebinding Plugin.Config brings back that file's value, true.
        Assert.True(ModConfig.Enabled.Value);
    }

    [Fact]
    public void MaxPlayersFollowsMorePlayer()
    {
        ModConfig.MaxPlayersEnabled.Value = true;
        ModConfig.MaxPlayers.Value = 10;
        var game = Make<GameManager>();
        // A GameManager created while the cap is on starts with the configured cap, and later
        // changes reach the existing instance.
        Assert.Equal(10, game.maxPlayers);
        ModConfig.MaxPlayers.Value = 12;
        Assert.Equal(12, game.maxPlayers);

        ModConfig.MaxPlayersEnabled.Value = false;
        game.SetMaxPlayers(6);
        ModConfig.MaxPlayers.Value = 14;
        // With the cap off, a new GameManager is left at 0, and config changes no longer overwrite
        // the 6 set through SetMaxPlayers.
        Assert.Equal(0, Make<GameManager>().maxPlayers);
        Assert.Equal(6, game.maxPlayers);
    }
}
