using SimpleFishingTrap;
using UnityEngine;
using Xunit;

public class PlacementTests : GameTest
{
    [Fact]
    public void OnlyPlacedNextToWater()
    {
        Start();
        string shore = Run("place 0 0");
        Assert.Contains(": Valid\nPlaced.", shore);
        Assert.NotNull(Zdo);
        Assert.Null(Player.m_localPlayer.m_placementGhost.GetComponent<ZNetView>().GetZDO());
        string land = Run("place 4 0");
        Assert.Contains(": Invalid\n[Center] Must be placed within 0.25m of water\nNot placed.", land);
    }

    [Theory]
    [InlineData(4f, 5f, false)]     // 2 m above the water
    [InlineData(0.5f, 0f, false)]   // no distance: only water under the spot counts
    [InlineData(-1f, 0f, true)]     // water under the spot
    [InlineData(0.1f, 0.25f, true)] // water on the outer ring
    [InlineData(0.2f, 0.25f, false)] // water only beyond the rings
    public void NearWaterRules(float x, float distance, bool near)
    {
        Start();
        Plugin.MaxHeightAboveWater.Value = x > 1f ? 0.25f : 1.5f;
        Plugin.MaxWaterDistance.Value = distance;
        Assert.Equal(near, Placement.NearWater(new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, 0f)), 0f)));
    }
}
