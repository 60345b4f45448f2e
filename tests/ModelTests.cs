/*
 * Writes an OBJ model, an albedo image and an icon into the plugins folder before the game starts.
 * It then checks that the trap's model, collider, texture and icon come from those files in each
 * of the three wear states. When the model lacks a collider or an image can't be read, it checks
 * for a fallback box and a warning. It also checks the OBJ parser and how many fish visuals show.
 */
using System.IO;
using System.Linq;
using SimpleFishingTrap;
using UnityEngine;
using Xunit;

public class ModelTests : GameTest
{
    /// <summary>
    /// One object named Body: a unit square in the y = 0 plane as a single four-corner face with
    /// absolute indices.
    /// </summary>
    private const string Quad = "o Body\nv 0 0 0\nv 1 0 0\nv 1 0 1\nv 0 0 1\nf 1 2 3 4\n";
    /// <summary>
    /// An object named Collider whose face uses negative, relative indices; its corners span x 0 to
    /// 2, y 0 to 1 and z 0 to 3.
    /// </summary>
    private const string Box = "o Collider\nv 0 0 0\nv 2 0 0\nv 2 1 0\nv 0 1 3\nf -4 -3 -2 -1\n";

    private void Files(string obj, byte[] albedo)
    {
        Directory.CreateDirectory(PluginPath);
        File.WriteAllText(Path.Combine(PluginPath, "SimpleFishingTrap.obj"), obj);
        File.WriteAllBytes(Path.Combine(PluginPath, "SimpleFishingTrap_Albedo.png"), albedo);
        File.WriteAllBytes(Path.Combine(PluginPath, "SimpleFishingTrap_Icon.png"), Png(48, 32));
    }

    // The header of a PNG of that size.
    private static byte[] Png(int width, int height) =>
        new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, (byte)width, 0, 0, 0, (byte)height };

    private static GameObject[] WearStates(GameObject trap)
    {
        WearNTear wear = trap.GetComponent<WearNTear>();
        return new[] { wear.m_new, wear.m_worn, wear.m_broken };
    }

    [Fact]
    public void ObjModelReplacesTheChestInEachWearState()
    {
        Files(Quad + Box, Png(64, 64));
        Start();
        // Quad and Box give two objects of four vertices each.
        Assert.Contains("Loaded OBJ model (2 object(s), 8 vertices).", Log);
        Assert.Contains("Using custom trap model from " + Path.Combine(PluginPath, "SimpleFishingTrap.obj"), Log);
        GameObject trap = ZNetScene.instance.GetPrefab("SimpleFishingTrap");
        // There is one renderer and one collider per wear state across the whole prefab.
        Assert.Equal(3, trap.GetComponentsInChildren<Renderer>(true).Length);
        Assert.Equal(3, trap.GetComponentsInChildren<Collider>(true).Length);
        foreach (GameObject state in WearStates(trap))
        {
            Transform model = state.GetComponentsInChildren<Transform>(true).Single(t => t.name == "SimpleFishingTrap_Model");
            var box = (BoxCollider)model.GetComponentInChildren<Collider>(true);
            Assert.Equal("Collider", box.name);
            // The box fits the Collider object's corners with x mirrored. x 0..2 becomes -2..0,
            // giving centre -1 and size 2, while y 0..1 and z 0..3 give centres 0.5 and 1.5.
            Assert.Equal((-1f, 0.5f, 1.5f, 2f, 1f, 3f), (box.center.x, box.center.y, box.center.z, box.size.x, box.size.y, box.size.z));
            Material material = model.GetComponentInChildren<Renderer>(true).sharedMaterial;
            Assert.Equal("SimpleFishingTrap_Albedo", material.mainTexture.name);
        }
        // The icon's size comes from the icon file, 48 by 32, and not from the 64 by 64 albedo.
        Assert.Equal((48, 32), (trap.GetComponent<Piece>().m_icon.texture.width, trap.GetComponent<Piece>().m_icon.texture.height));
    }

    [Fact]
    public void ModelWithoutColliderGetsABoxAndABadImageIsSkipped()
    {
        Files(Quad, System.Text.Encoding.ASCII.GetBytes("not an image"));
        Start();
        Assert.Contains("[Warning:SimpleFishingTrap] Couldn't read image '" + Path.Combine(PluginPath, "SimpleFishingTrap_Albedo.png") + "'.", Log);
        Assert.Contains("[Warning:SimpleFishingTrap] Model has no collider; added a box collider around the first mesh.", Log);
        // With Quad alone, the added box spans the square's 1 unit in x.
        foreach (GameObject state in WearStates(ZNetScene.instance.GetPrefab("SimpleFishingTrap")))
            Assert.Equal(1f, state.GetComponentInChildren<BoxCollider>(true).size.x);
    }

    [Fact]
    public void ObjParsing()
    {
        Start();
        string path = Path.Combine(Dir, "parts.obj");
        // Five vertices with y from 0 to 4, one normal, and a single pentagon face in v//vn form
        // with relative indices.
        File.WriteAllText(path, "v 0 0 0\nv 1 1 0\nv 2 2 0\nv 1 3 0\nv 0 4 0\nvn 0 0 1\nf -5//1 -4//1 -3//1 -2//1 -1//1\n");
        Mesh mesh = ObjModel.Load(path, null, null).GetComponentInChildren<MeshFilter>().sharedMesh;
        // An object without an o line gets the name Mesh.
        Assert.Equal("Mesh", mesh.name);
        // the pentagon's fan, each triangle wound the other way: (1,3,2) (1,4,3) (1,5,4); y tells the corners apart
        Assert.Equal(new[] { 0f, 2f, 1f, 0f, 3f, 2f, 0f, 4f, 3f }, mesh.triangles.Select(i => mesh.vertices[i].y));
        // x is mirrored on load, so the corner written at (2, 2, 0) comes out at x = -2.
        Assert.Equal(-2f, mesh.vertices.Single(v => v.y == 2f).x);
        // Every normal comes from the single vn line, which points along z.
        Assert.All(mesh.normals, n => Assert.Equal(1f, n.z));
    }

    [Fact]
    public void FishVisualsShowTheTrapsShare()
    {
        string fish = string.Concat(Enumerable.Range(1, 4).Select(i => $"o FishVisual{i}\nv 0 0 0\nv 1 0 0\nv 1 1 0\nf -3 -2 -1\n"));
        Files(Quad + Box + fish, Png(64, 64));
        Start();
        Run("place 0 0");
        // The count is set straight in the ZDO, and the following frames let the trap update its
        // visuals from it.
        Zdo.Set("sft_count", 2);
        Run("wait 3");
        foreach (GameObject state in WearStates(Session.Trap))
        {
            var visuals = state.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("FishVisual")).ToList();
            Assert.Equal(4, visuals.Count);
            // Two fish in the default capacity of 10 fill a fifth of the trap, and only the first
            // of the four visuals is shown.
            Assert.Equal(new[] { "FishVisual1" }, visuals.Where(t => t.gameObject.activeSelf).Select(t => t.name));
        }
    }
}
