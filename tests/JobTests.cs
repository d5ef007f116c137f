// One test a job of OrbitalManager, through the example's commands.
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class JobTests : Driver
{
    [Fact]
    public void StartRegistersTheTenElementsAndShowsTheOrbitalMaterial()
    {
        // The order is asserted, so each element's position in this list is the elementIndex that
        // imported data uses; Driver's Import and the ammonia test below rely on it, with N at 2.
        Assert.Equal(new[] { "H", "C", "N", "O", "Cl", "B", "F", "Si", "P", "S" }, Manager.elements.Select(e => e.name));
        // With nothing loaded, the full-resolution material is shown with _AtomCount 0.
        Assert.Contains("render: OrbitalMaterial, _AtomCount 0,", Show());
    }

    [Fact]
    public void AddAtomPutsItUpperRightWithItsSymbol()
    {
        // 4 is Cl's index in the list asserted above.
        Run("call AddAtom 4", "frames 1");
        // The pixel follows Driver.At: 1584 is 960 + 4.81 × 129.6 and 891 is 540 + 2.71 × 129.6,
        // rounded, so screen y grows upwards and the new atom lands right of and above the centre;
        // an unselected label is expected black.
        Assert.Contains("  0 Cl at (4.81, 2.71, 0), label Cl at pixel (1584, 891) shown black", Show());
    }

    [Fact]
    public void DraggingMovesTheAtomUnderThePointer()
    {
        Run("call AddAtom 3", "frames 1");
        // Index 3 is O; dragging from its pixel to the screen centre should carry it to the model
        // origin.
        Drag(new Vector2(1584, 891), new Vector2(960, 540));
        Assert.True(Manager.atoms[0].position.magnitude < 0.01f);
        Assert.Equal("960, 540", Pixel(0));
    }

    [Fact]
    public void DraggingOneAtomOverAnotherOffersABondThatTheMenuAdds()
    {
        Import(new[] { "O -2 0", "N 2 0" });
        // N starts at 2 and is dropped at -1.9, a tenth of a unit from O, which is expected to
        // offer a bond rather than only move it.
        Drag(At(2, 0), At(-1.9f, 0));
        // Only orders 1 and 2 are expected, since the rule tests assert that no order goes past
        // the lower free count of the pair.
        Assert.Contains("panel new bond: orders 1 2\n", Show());
        Run("press new 2");
        // The dragged atom, N at index 1, is listed first in the new bond.
        Assert.Contains("bonds: 1\n  1-0 order 2\n", Show());
        Assert.DoesNotContain("panel", Show());
    }

    [Fact]
    public void WaterRelaxesToItsBondLengthsAndABentShape()
    {
        Import(new[] { "O 0 0", "H 1.5 0.2", "H -1.4 0.3" }, "0 1 1", "0 2 1");
        // 600 frames let the bonds settle from unequal starting lengths of 1.5 and about 1.43.
        Run("frames 600");
        Assert.InRange(Distance(0, 1), 1.05f, 1.15f);
        Assert.InRange(Distance(0, 2), 1.05f, 1.15f);
        Assert.InRange(Angle(0, 1, 2), 104f, 116f);
    }

    [Fact]
    public void ClickingAnAtomAsksToDeleteItThenDeletesOrKeepsIt()
    {
        Import(new[] { "O -2 0", "H 2 0" });
        // O stays at -2 because the pair's midpoint is already the origin, so import's recentring
        // moves nothing.
        Click(At(-2, 0));
        string shown = Show();
        Assert.Contains("panel delete: O原子を削除しますか？", shown);
        // 701 is 960 − 2 × 129.6 rounded; the selected atom's label is now expected white rather
        // than black.
        Assert.Contains("  0 O at (-2, 0, 0), label O at pixel (701, 540) shown white", shown);
        // Cancelling closes the panel and keeps both atoms.
        Run("call CancelDelete");
        Assert.DoesNotContain("panel", Show());
        Assert.Equal(2, Manager.atoms.Count);
        Click(At(-2, 0));
        Run("call ExecuteDelete", "frames 1");
        // H is renumbered to 0 and keeps its place, so deletion does not recentre.
        Assert.Contains("atoms: 1\n  0 H at (2, 0, 0)", Show());
    }

    [Fact]
    public void ClickingABondOpensItsEditMenuToChangeOrDeleteIt()
    {
        Import(new[] { "C -0.75 0", "O 0.75 0" }, "0 1 1");
        // At(0, 0) is the bond's midpoint, away from both atoms, so the click lands on the bond.
        Click(At(0, 0));
        Assert.Contains("panel bond edit: C-O 結合の編集, orders 1 2\n", Show());
        // Choosing order 2 changes the bond and closes the panel.
        Run("press edit 2");
        Assert.Contains("  0-1 order 2\n", Show());
        Assert.DoesNotContain("panel", Show());
        // The menu is reopened before each step because cancelling or choosing closes it.
        Click(At(0, 0));
        Run("call CancelBondEdit");
        Assert.DoesNotContain("panel", Show());
        Click(At(0, 0));
        Run("call ExecuteBondDelete");
        Assert.Contains("bonds: 0\n", Show());
    }

    [Fact]
    public void TheRotateButtonsTurnTheViewAtLowResolution()
    {
        Import(new[] { "O 1 1", "H -1 -1" });
        // Each direction is held for 20 frames, during which the low-resolution path draws; after
        // release, atom 0's pixel must differ from before.
        foreach (string method in new[] { "SetRotateLeft", "SetRotateRight", "SetRotateUp", "SetRotateDown" })
        {
            string before = Pixel(0);
            Run($"call {method} true", "frames 20");
            // 480x270 is a quarter of the 1920x1080 screen whose centre Driver.At puts at 960,
            // 540, the same size that resolution 0.25 gives in the slider test below.
            Assert.Contains("render: LowResMaterial 480x270,", Show());
            Run($"call {method} false", "frames 1");
            Assert.NotEqual(before, Pixel(0));
        }
    }

    [Fact]
    public void TheWheelZoomsIn()
    {
        Import(new[] { "O 1 0", "H -1 0" });
        Run("scroll 1", "frames 2");
        // 1133 is 960 + 0.8 × 216 rounded, so one wheel step is expected to raise the model scale
        // from 0.6 to 0.8.
        Assert.Equal("1133, 540", Pixel(0));
    }

    [Fact]
    public void VibrationShakesTheMoleculeUntilStopped()
    {
        Import(new[] { "O 0 0", "H 1.1 0" }, "0 1 1");
        // 60 frames first let the bond settle, so later movement comes from the vibration.
        Run("frames 60");
        Vector3 before = Manager.atoms[1].position;
        // While vibrating, the view is drawn at low resolution; 30 frames after stopping, it is
        // back at full resolution.
        Run("call StartVibration", "frames 30");
        Assert.NotEqual(before, Manager.atoms[1].position);
        Assert.Contains("render: LowResMaterial", Show());
        Run("call StopVibration", "frames 30");
        Assert.Contains("render: OrbitalMaterial", Show());
    }

    [Fact]
    public void TogglesSwitchSolidModeLabelsAndLines()
    {
        Import(new[] { "O 0 0", "H 1.1 0" }, "0 1 1");
        // O bonded once to H has one free hand left, which gets one guide line.
        Assert.Contains("lines drawn: 1 bond, 1 guide", Show());
        // One frame is run after the three toggles so that their changes are drawn.
        Run("call ToggleSolidMode", "call ToggleLabels", "call ToggleBonds", "frames 1");
        string shown = Show();
        Assert.Contains("_IsSolidMode 0,", shown);
        // 889 is 960 − 0.55 × 129.6 rounded: import recentred the pair on their midpoint 0.55, so
        // O sits at −0.55.
        Assert.Contains("label O at pixel (889, 540) hidden", shown);
        Assert.Contains("lines drawn: 0 bond, 0 guide", shown);
    }

    [Fact]
    public void GuideLinesStandAtTheFreeHands()
    {
        Import(new[] { "N 0 0" });
        Assert.Contains("lines drawn: 0 bond, 3 guide", Show());
        // A lone N gets one guide line for each of its three free hands; the next import replaces
        // it, leaving one guide.
        Import(new[] { "O 0 0", "H 1.1 0" }, "0 1 1");
        Assert.Contains("lines drawn: 1 bond, 1 guide", Show());
    }

    [Fact]
    public void CenterMoleculeRecentresTheAtomsAndResetsTheView()
    {
        Import(new[] { "O -2 0", "H 2 0" });
        // Moving H to (2, 2) shifts the molecule's centre to (0, 1).
        Drag(At(2, 0), At(2, 2));
        // The scroll and rotation change the view so that its reset can be checked.
        Run("scroll 1", "call SetRotateLeft true", "frames 20", "call SetRotateLeft false", "call CenterMolecule", "frames 1");
        Assert.True((Manager.atoms[0].position + Manager.atoms[1].position).magnitude < 0.001f);
        // Recentred, O is at (−2, −1), which at the start's view is 960 − 259.2 and 540 − 129.6,
        // rounded 701 and 410, so scale and rotation must be back to the start's.
        Assert.Equal("701, 410", Pixel(0));
    }

    [Fact]
    public void ClearAllAsksFirstThenEmptiesTheMolecule()
    {
        Import(new[] { "O 0 0" });
        // RequestClearAll only opens the confirmation; CancelClear keeps the atom.
        Run("call RequestClearAll");
        Assert.Contains("panel clear all", Show());
        Run("call CancelClear");
        Assert.Contains("atoms: 1", Show());
        Assert.DoesNotContain("panel", Show());
        Run("call RequestClearAll", "call ExecuteClearAll", "frames 1");
        string shown = Show();
        Assert.Contains("atoms: 0\nbonds: 0\n", shown);
        // The shown file name is emptied along with the molecule.
        Assert.Contains("file name: \n", shown);
        Assert.DoesNotContain("panel", shown);
    }

    [Fact]
    public void SavingWritesTheFileAndSaysSoForASecondAndAHalf()
    {
        Import(new[] { "O 0 0" });
        // The status is expected still shown after 80 frames and gone by 100.
        Run("call SaveMolecule water", "frames 80");
        Assert.True(File.Exists(Path.Combine(folder, "MolData", "water.json")));
        string shown = Show();
        Assert.Contains("status: 保存しました", shown);
        Assert.Contains("file name: water", shown);
        Run("frames 20");
        Assert.DoesNotContain("status", Show());
        // Each of these prints nothing; of the names used, only ice ends up among MolData's files,
        // and no out.json appears beside the folder.
        Assert.Equal("", Run("type ice", "call SaveMoleculeFromUI", "call SaveMolecule", "call SaveMoleculeFromUI", "call SaveMolecule ../out", "type sub/dir", "call SaveMoleculeFromUI"));
        Assert.False(File.Exists(Path.Combine(folder, "out.json")));
        Assert.Equal(new[] { "ice.json", "water.json" }, Directory.GetFiles(Path.Combine(folder, "MolData")).Select(Path.GetFileName).OrderBy(f => f));
        // The input field is expected to be empty at the end.
        Assert.Equal("", Manager.saveFileNameInput.text);
    }

    [Fact]
    public void LoadingReadsASavedFileByNameAndIgnoresAMissingOne()
    {
        Import(new[] { "O 0 0" });
        // Saving, clearing and loading by name restores the atom.
        Run("call SaveMolecule one", "call ExecuteClearAll", "call LoadMolecule one", "frames 1");
        Assert.Contains("atoms: 1\n  0 O", Show());
        // A typed name loads through LoadMoleculeFromUI, and loading the missing file none leaves
        // that molecule in place.
        Run("call ExecuteClearAll", "type one", "call LoadMoleculeFromUI", "call LoadMolecule none", "frames 1");
        string shown = Show();
        Assert.Contains("atoms: 1\n  0 O", shown);
        Assert.Contains("file name: one", shown);
        // A copy placed outside MolData is not reached through ../, so the scene stays empty.
        File.Copy(Path.Combine(folder, "MolData", "one.json"), Path.Combine(folder, "outside.json"));
        Run("call ExecuteClearAll", "call LoadMolecule ../outside", "frames 1");
        Assert.Contains("atoms: 0\n", Show());
    }

    [Fact]
    public void TheLoadPanelListsTheFilesNewestFirstAndLoadsOne()
    {
        Import(new[] { "O 0 0" });
        Run("call SaveMolecule older", "call SaveMolecule newer");
        // Write times are set apart so the newest-first order does not depend on how fast the
        // saves ran.
        File.SetLastWriteTime(Path.Combine(folder, "MolData", "older.json"), System.DateTime.Now.AddMinutes(-2));
        File.SetLastWriteTime(Path.Combine(folder, "MolData", "newer.json"), System.DateTime.Now.AddMinutes(-1));
        Run("call ToggleLoadPanel");
        Assert.Contains("panel load: newer, older\n", Show());
        // Toggling again closes the panel; a file saved while it is closed is listed first on
        // reopening, its write time being now.
        Run("call ToggleLoadPanel", "call SaveMolecule newest");
        Assert.DoesNotContain("panel load", Show());
        Run("call OpenLoadPanel");
        Assert.Contains("panel load: newest, newer, older\n", Show());
        Run("call CloseLoadPanel");
        Assert.DoesNotContain("panel load", Show());
        // Pressing a listed file loads it, takes its name and closes the panel.
        Run("call OpenLoadPanel", "call ExecuteClearAll", "press file older", "frames 1");
        string shown = Show();
        Assert.Contains("atoms: 1", shown);
        Assert.Contains("file name: older", shown);
        Assert.DoesNotContain("panel load", shown);
    }

    [Fact]
    public void ASavedFileIsDeletedFromTheListOnlyOnceConfirmed()
    {
        Import(new[] { "O 0 0" });
        // Pressing a file's delete button only asks first; the file stays until ExecuteFileDelete.
        Run("call SaveMolecule a", "call SaveMolecule b", "call OpenLoadPanel", "press delete-file a");
        Assert.Contains("panel file delete", Show());
        Run("call CancelFileDelete");
        Assert.DoesNotContain("panel file delete", Show());
        Assert.True(File.Exists(Path.Combine(folder, "MolData", "a.json")));
        Run("press delete-file a", "call ExecuteFileDelete");
        Assert.False(File.Exists(Path.Combine(folder, "MolData", "a.json")));
        // After deletion, the open list shows only b.
        Assert.Contains("panel load: b\n", Show());
    }

    [Fact]
    public void ImportedDataIsNamedAfterItsFileOrImported()
    {
        // elementIndex 2 is N in the order asserted at the start.
        const string json = "{\"savedAtoms\":[{\"position\":{\"x\":1,\"y\":0,\"z\":0},\"elementIndex\":2}],\"savedBonds\":[]}";
        Run("call OnFileDataLoaded ammonia.json|" + json, "frames 1");
        string shown = Show();
        // The single atom is recentred from (1, 0, 0) to the origin.
        Assert.Contains("  0 N at (0, 0, 0)", shown);
        Assert.Contains("status: 読み込み完了", shown);
        Assert.Contains("file name: ammonia", shown);
        // Without a name and | before the data, the file name falls back to Imported.
        Run("call OnFileDataLoaded " + json);
        Assert.Contains("file name: Imported", Show());
    }

    [Fact]
    public void TheSlidersFeedTheOrbitalMaterialAtFullAndLowResolution()
    {
        Import(new[] { "O 0 0" });
        // The slider values are expected verbatim among the material's properties.
        Run("slider multiplier 100", "slider alpha 2", "slider stepCount 50", "slider resolution 0.5", "frames 1");
        Assert.Contains("render: OrbitalMaterial, _AtomCount 1, _SelectedAtomIdx -1, _IsSolidMode 1, _Multiplier 100, _Alpha 2, _StepCount 50", Show());
        // Pressing the atom and holding for 20 frames switches to the low-resolution material,
        // 960x540 being half of 1920x1080 at resolution 0.5.
        Run(Mouse(At(0, 0)), "down", "frames 20");
        Assert.Contains("render: LowResMaterial 960x540, _AtomCount 1, _SelectedAtomIdx -1, _IsSolidMode 1, _Multiplier 100, _Alpha 2, _StepCount 50", Show());
        var texture = (RenderTexture)Manager.lowResMaterial.mainTexture;
        // Changing the resolution destroys the old texture, which then compares equal to null, and
        // a 480x270 one takes its place.
        Run("slider resolution 0.25", "frames 1");
        Assert.True(texture == null);
        Assert.Contains("render: LowResMaterial 480x270,", Show());
    }
}
