// Drives the example's scene through its own commands, in a folder of its own.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// The engine's state (time, input, screen) is static, so scenes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class Driver : IDisposable
{
    protected readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly StringWriter _output = new StringWriter();
    protected readonly Scene scene;

    protected Driver()
    {
        Directory.CreateDirectory(folder);
        scene = new Scene(folder, _output);
        Run("frames 1");
    }

    public void Dispose() => Directory.Delete(folder, true);

    protected OrbitalManager Manager => scene.manager;

    // Runs the commands and returns what they printed.
    protected string Run(params string[] lines)
    {
        _output.GetStringBuilder().Clear();
        foreach (var line in lines) scene.Execute(line);
        return _output.ToString();
    }

    protected string Show() => Run("show");

    // Loads a molecule as the browser's file picker does: atoms as "O x y", bonds as "a b order".
    protected void Import(string[] atoms, params string[] bonds)
    {
        var names = Manager.elements.Select(e => e.name).ToList();
        var atomJson = atoms.Select(a => a.Split(' ')).Select(a => $"{{\"position\":{{\"x\":{a[1]},\"y\":{a[2]},\"z\":0}},\"elementIndex\":{names.IndexOf(a[0])}}}");
        var bondJson = bonds.Select(b => b.Split(' ')).Select(b => $"{{\"atomAIndex\":{b[0]},\"atomBIndex\":{b[1]},\"bondOrder\":{b[2]}}}");
        Run($"call OnFileDataLoaded m.json|{{\"savedAtoms\":[{string.Join(",", atomJson)}],\"savedBonds\":[{string.Join(",", bondJson)}]}}", "frames 1");
    }

    // The pixel of an atom's label, as `show` prints it.
    protected string Pixel(int atom) => Regex.Match(Show(), $@"^  {atom} .* at pixel \((.*?)\)", RegexOptions.Multiline).Groups[1].Value;

    // Model x, y to pixels at the start's view: 0.6 model scale, 216 pixels a world unit.
    protected static Vector2 At(float x, float y) => new Vector2(960f + x * 129.6f, 540f + y * 129.6f);

    protected static string Mouse(Vector2 at) => FormattableString.Invariant($"mouse {at.x} {at.y}");

    protected void Click(Vector2 at) => Run(Mouse(at), "down", "frames 1", "up", "frames 1");

    // Presses on from, moves to to and holds there, then releases.
    protected void Drag(Vector2 from, Vector2 to) => Run(Mouse(from), "down", "frames 1", Mouse(to), "frames 10", "up", "frames 1");

    protected float Distance(int a, int b) => Vector3.Distance(Manager.atoms[a].position, Manager.atoms[b].position);

    // The angle at atom centre between two neighbours, in degrees.
    protected float Angle(int centre, int a, int b)
    {
        Vector3 d1 = Manager.atoms[a].position - Manager.atoms[centre].position;
        Vector3 d2 = Manager.atoms[b].position - Manager.atoms[centre].position;
        return Mathf.Acos(Vector3.Dot(d1.normalized, d2.normalized)) / Mathf.Deg2Rad;
    }
}
