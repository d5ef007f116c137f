// The rules, branches and error paths that the jobs rest on.
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class RuleTests : Driver
{
    [Theory]
    [InlineData(2, 0.85f)]
    [InlineData(3, 0.75f)]
    public void MultipleBondsSettleShorterThanTheSumOfTheRadii(int order, float share)
    {
        // The carbons start 2 apart, and 300 frames let the bond settle.
        Import(new[] { "C -1 0", "C 1 0" }, $"0 1 {order}");
        Run("frames 300");
        // 1.54 × 0.85 is about 1.31 for a double bond and 1.54 × 0.75 about 1.16 for a triple,
        // each within 0.02.
        Assert.InRange(Distance(0, 1), 1.54f * share - 0.02f, 1.54f * share + 0.02f);
    }

    [Fact]
    public void CarbonDioxideGoesStraight()
    {
        // Both bonds are double, and the oxygens start at about 146 degrees around C, which must
        // straighten to at least 178.
        Import(new[] { "C 0 0", "O 1.3 0.4", "O -1.3 0.4" }, "0 1 2", "0 2 2");
        Run("frames 600");
        Assert.InRange(Angle(0, 1, 2), 178f, 180f);
    }

    [Theory]
    [InlineData("H", "1")]
    [InlineData("C", "1 2 3")]
    public void TheNewBondMenuOffersNoOrderBeyondTheFreeHands(string partner, string orders)
    {
        // With N, H caps the offer at order 1, and C at 3, N's limit.
        Import(new[] { partner + " -2 0", "N 2 0" });
        Drag(At(2, 0), At(-1.9f, 0));
        Assert.Contains($"panel new bond: orders {orders}\n", Show());
    }

    [Fact]
    public void NoBondIsOfferedWithAFullAtomAndAClickElsewhereClosesTheMenu()
    {
        // The two hydrogens are bonded to each other, so neither has a free hand.
        Import(new[] { "H -2 -0.37", "H -2 0.37", "O 2 -2", "N 2 2" }, "0 1 1");
        // O dropped next to the first H gets no bond menu.
        Drag(At(2, -2), At(-1.9f, -0.37f));
        Assert.DoesNotContain("panel", Show());
        // A press at O's new place drags an atom next to N at (2, 2), where a bond is offered.
        Drag(At(-1.9f, -0.37f), At(2, 1.9f));
        Assert.Contains("panel new bond", Show());
        // A click on empty space closes the menu.
        Click(At(-2, -3));
        Assert.DoesNotContain("panel", Show());
        // Pressing order 1 of the closed menu adds nothing: only the H–H bond remains.
        Run("press new 1");
        Assert.Contains("bonds: 1\n", Show());
    }

    [Fact]
    public void DeletingAnAtomTakesItsBondsAndRenumbersTheRest()
    {
        // Deleting H at index 1 removes bond 0-1 and moves O and the second H down to 1 and 2, so
        // bond 2-3 becomes 1-2.
        Import(new[] { "C -1 -1", "H -1 1", "O 1 -1", "H 1 1" }, "0 1 1", "2 3 1");
        Click(At(-1, 1));
        Run("call ExecuteDelete");
        Assert.Contains("atoms: 3\n  0 C", Show());
        Assert.Contains("bonds: 1\n  1-2 order 1\n", Show());
    }

    [Fact]
    public void TheEditMenuCountsTheEditedBondsOwnOrderAsFree()
    {
        // The bond's present order of 3 is counted back in, so order 3 is still offered.
        Import(new[] { "C -0.58 0", "N 0.58 0" }, "0 1 3");
        Click(At(0, 0));
        Assert.Contains("panel bond edit: C-N 結合の編集, orders 1 2 3\n", Show());
    }

    [Theory]
    [InlineData(0, 0, true)]
    [InlineData(15, 0, false)]
    [InlineData(0, 20, false)]
    public void OnlyAShortPressThatStaysPutSelects(int heldFrames, int moved, bool selects)
    {
        Import(new[] { "O -2 0", "H 2 0" });
        Vector2 at = At(2, 0);
        // One frame after the press, heldFrames more, then a move of moved pixels before release:
        // held 15 frames or moved 20 pixels, the press no longer selects.
        Run(Mouse(at), "down", "frames 1", $"frames {heldFrames}", Mouse(at + new Vector2(moved, 0)), "frames 1", "up", "frames 1");
        Assert.Equal(selects, Show().Contains("panel delete"));
        // The atom follows the pointer either way: 20 pixels are 20 / 129.6, about 0.154 units, so
        // x ends near 2.154, and unmoved it stays at 2.
        Assert.Equal(2f + moved / 129.6f, Manager.atoms[1].position.x, 3);
    }

    [Theory]
    [InlineData(100, "2040, 540")]
    [InlineData(-100, "982, 540")]
    public void ZoomStaysWithinATenthAndFive(int scroll, string pixel)
    {
        // The scale is clamped: 2040 is 960 + 216 × 5 and 982 is 960 + 216 × 0.1 rounded, so a
        // large scroll stops at 5 in and 0.1 out.
        Import(new[] { "O 1 0", "H -1 0" });
        Run($"scroll {scroll}", "frames 2");
        Assert.Equal(pixel, Pixel(0));
    }

    [Fact]
    public void TheLowResTextureIsReleasedAndDestroyedWhenTheViewComesToRest()
    {
        Import(new[] { "O 0 0" });
        // Five frames of rotation create the low-resolution texture, which still exists one frame
        // after release.
        Run("call SetRotateUp true", "frames 5", "call SetRotateUp false", "frames 1");
        var texture = (RenderTexture)Manager.lowResMaterial.mainTexture;
        Assert.True(texture.IsCreated());
        // 30 frames at rest release and destroy the texture and return to full resolution.
        Run("frames 30");
        Assert.False(texture.IsCreated());
        Assert.True(texture == null);
        Assert.Contains("render: OrbitalMaterial,", Show());
    }

    [Fact]
    public void SaveThenLoadGivesBackTheMoleculeRecentred()
    {
        Import(new[] { "O 0 0", "H 1.1 0" }, "0 1 1");
        // Import recentred O to −0.55; it is dragged to (1, 1), and the bond relaxes for 120
        // frames before saving.
        Drag(At(-0.55f, 0), At(1, 1));
        Run("frames 120", "call SaveMolecule m");
        Vector3 apart = Manager.atoms[1].position - Manager.atoms[0].position;
        // Loading is expected to recentre the pair while keeping the offset between them.
        Run("call ExecuteClearAll", "call LoadMolecule m", "frames 1");
        Assert.Contains("bonds: 1\n  0-1 order 1\n", Show());
        Assert.True((Manager.atoms[0].position + Manager.atoms[1].position).magnitude < 0.01f);
        Assert.True((Manager.atoms[1].position - Manager.atoms[0].position - apart).magnitude < 0.01f);
    }

    [Fact]
    public void InvalidJsonLeavesTheMoleculeAsItWas()
    {
        Import(new[] { "O 0 0", "H 1.1 0" }, "0 1 1");
        Directory.CreateDirectory(Path.Combine(folder, "MolData"));
        File.WriteAllText(Path.Combine(folder, "MolData", "bad.json"), "{not json");
        string before = Show();
        // Neither a MolData file that is not JSON nor nameless broken data changes the molecule;
        // only the lines from the file name on may differ.
        Run("call LoadMolecule bad", "call OnFileDataLoaded {", "frames 1");
        Assert.Equal(before.Split("file name")[0], Show().Split("file name")[0]);
    }
}
