/*
 * Drives a placed trap through the session's commands and reads its ZDO keys sft_count and
 * sft_progress. The tests cover catching over time, the hover text, collecting into the inventory,
 * catching up over time away, capping at capacity, and dropping fish the inventory can't hold.
 */
using System.Linq;
using SimpleFishingTrap;
using Xunit;

public class CatchTests : GameTest
{
    [Fact]
    public void CatchesShowsAndHandsOverFish()
    {
        Start();
        string look = Run("place 0 0", "wait 400", "look");
        Assert.Contains("Raw Fish: 2/10\n<color=#a0a0a0>Next fish in ~2:", look);
        Assert.Contains("[<color=yellow><b>E</b></color>] Collect", look);
        Assert.Contains("[TopLeft] Collected Raw Fish x2", Run("use"));
        Assert.Contains("Raw Fish x2\n", Run("inventory"));
        Assert.Contains("[Center] The trap is empty", Run("use"));
        Assert.DoesNotContain("Collect", Run("look"));
    }

    [Fact]
    public void CatchArithmetic()
    {
        Start();
        Plugin.SecondsPerFish.Value = 60f;
        Plugin.MaxFish.Value = 5;
        Run("place 0 0", "wait 3");
        Zdo.Set("sft_progress", 50f);
        Run("away 138", "wait 2"); // 140 s and 50 carried: 3 fish and about 10 s towards the next
        Assert.Equal(3, Zdo.GetInt("sft_count"));
        Assert.InRange(Zdo.GetFloat("sft_progress"), 7f, 11f);
        Run("away 300", "wait 2"); // room for 2 of 5: capped, and the progress starts again
        Assert.Equal(5, Zdo.GetInt("sft_count"));
        Assert.Equal(0f, Zdo.GetFloat("sft_progress"));
        Zdo.Set("sft_progress", 30f);
        // On a full trap, progress set by hand is wiped within the next frames, and the hover text
        // asks the player to empty the trap.
        Assert.Contains("Raw Fish: 5/5\n<color=orange>Full — empty it to keep catching</color>", Run("wait 2", "look"));
        Assert.Equal(0f, Zdo.GetFloat("sft_progress"));
    }

    [Fact]
    public void CatchesUpAfterTimeAwayOnlyWhenSet()
    {
        Start();
        Assert.Contains("Raw Fish: 10/10", Run("place 0 0", "wait 3", "away 3600", "wait 2", "look"));
        Run("use");
        Plugin.CatchUpWhileAway.Value = false;
        // With catch-up off, an hour away adds no fish; progress only moves with the few seconds
        // of frames actually run.
        Run("away 3600", "wait 2");
        Assert.Equal(0, Zdo.GetInt("sft_count"));
        Assert.InRange(Zdo.GetFloat("sft_progress"), 0f, 14f);
    }

    [Fact]
    public void FishThatDontFitDropAtThePlayersFeet()
    {
        Start();
        Plugin.MaxFish.Value = 100;
        Plugin.SecondsPerFish.Value = 10f;
        Run("place 0 0", "wait 3");
        // At 10 s a fish, each 2000 s away is capped at 100 fish. Six rounds fill 30 of the 32
        // slots at 20 Raw Fish a stack, so the seventh fits only 40 and the other 60 are dropped.
        for (int round = 0; round < 6; round++) Run("away 2000", "wait 2", "use");
        Assert.DoesNotContain("Inventory full", Log);
        Assert.Contains("[Center] Inventory full — some fish dropped at your feet", Run("away 2000", "wait 2", "use"));
        Assert.Equal(32, Player.m_localPlayer.GetInventory().GetAllItems().Count);
        Assert.Equal(60, UnityEngine.Object.FindObjectsOfType<ItemDrop>().Sum(d => d.m_itemData.m_stack));
    }
}
