/*
 * Checks how the plug-in adds its trap piece. Loading must log success with no lookup or patch
 * failures, and the trap must join the hammer's build pieces. The tests also check how the recipe
 * and crafting-station settings show in the build menu, and that a config file saved on disk takes
 * effect while the game runs.
 */
using System.IO;
using SimpleFishingTrap;
using Xunit;

public class BuildTests : GameTest
{
    [Fact]
    public void LoadRegistersTheTrapInTheBuildMenu()
    {
        Start();
        Assert.Contains("[Info:SimpleFishingTrap] SimpleFishingTrap 0.1.0 loaded.", Log);
        Assert.DoesNotContain("Could not find", Log);
        Assert.DoesNotContain("Failed to patch", Log);
        UnityEngine.GameObject trap = ZNetScene.instance.GetPrefab("SimpleFishingTrap");
        Assert.Contains(trap, ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
        Assert.Null(trap.GetComponentInChildren<Container>(true));
        Assert.NotNull(trap.GetComponent<FishTrap>());
        Assert.Equal("Simple Fishing Trap", trap.GetComponent<Piece>().m_name);
        Assert.Contains("Simple Fishing Trap: Wood x6, LeatherScraps x10 at piece_workbench", Run("menu"));
        string config = File.ReadAllText(ConfigPath);
        Assert.Contains("## Build cost as ItemPrefab:Amount pairs, comma-separated.\n# Default value: Wood:6, LeatherScraps:10\nRecipe = Wood:6, LeatherScraps:10", config);
        Assert.Contains("# Acceptable value range: From 1 to 100\nTrap Capacity = 10", config);
    }

    /// <summary>
    /// Each row traces one rule. A ';' also separates pairs, and a missing or non-numeric amount
    /// counts as 1. An amount of 0 drops the item, and an unknown item is dropped with a warning. A
    /// blank station gives none, and an unknown one gives none plus a warning. A recipe left with
    /// no items falls back to the default.
    /// </summary>
    [Theory]
    [InlineData("Wood:3; LeatherScraps", "piece_workbench", "Wood x3, LeatherScraps x1 at piece_workbench", null)]
    [InlineData("Wood:lots", " ", "Wood x1 (no crafting station)", null)]
    [InlineData("Wood:0, LeatherScraps:2", "forge", "LeatherScraps x2 (no crafting station)", "Crafting station 'forge' not found")]
    [InlineData("Stone:4, Wood:2", "piece_workbench", "Wood x2 at piece_workbench", "Recipe item 'Stone' not found")]
    [InlineData("Nothing:0", "piece_workbench", "Wood x6, LeatherScraps x10 at piece_workbench", "Recipe is empty or invalid — falling back to Wood:6, LeatherScraps:10")]
    public void RecipeRules(string recipe, string station, string menu, string warning)
    {
        Start();
        Plugin.Recipe.Value = recipe;
        Plugin.CraftingStationName.Value = station;
        Assert.Contains("Simple Fishing Trap: " + menu + "\n", Run("menu"));
        if (warning != null) Assert.Contains("[Warning:SimpleFishingTrap] " + warning, Log);
    }

    [Fact]
    public void ASavedConfigAppliesLive()
    {
        Start();
        // Capacity 0 is raised to the range's low end of 1. Stone is not among the prefabs, so
        // only Wood:3 remains, and the empty station gives none.
        File.WriteAllText(ConfigPath, "[1 - Catching]\nTrap Capacity = 0\n[3 - Building]\nRecipe = Wood:3; Stone\nCrafting Station =\n");
        // The file changes outside the game, so frames run in real time until the plug-in reports
        // the reload.
        WaitFor("Config reloaded from disk.");
        Assert.Contains("Simple Fishing Trap: Wood x3 (no crafting station)", Run("menu"));
        Assert.Equal(1, Plugin.MaxFish.Value);
    }
}
