// The engine's part for OrbitalManager: the objects that the scene holds, the player loop, the
// mouse and the scene's buttons, driven by text commands; `show` prints what the screen shows.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Scene
{
    /// <summary>
    /// The script under test sits on the camera's GameObject, so manager.transform is the camera's
    /// transform, and Show inspects its children.
    /// </summary>
    public readonly OrbitalManager manager;
    public readonly Camera camera;
    readonly TextWriter _out;
    /// <summary>
    /// This is the left-button state handed to Input at the start of each later frame, so `down`
    /// and `up` take effect only at the next Frames call.
    /// </summary>
    bool _held;
    /// <summary>
    /// The wheel amount applies to one frame only, because Frames passes it to Input and then
    /// zeroes it: `scroll 1` then `frames 3` scrolls in the first frame alone.
    /// </summary>
    float _scroll;

    // The MolData folder is made in folder.
    public Scene(string folder, TextWriter output)
    {
        _out = output;
        Application.dataPath = Path.Combine(folder, "Assets");
        Application.isPlaying = true;
        Time.time = 0f;
        Input.mousePosition = Vector3.zero;
        // Twice, so that no press of an earlier scene carries over.
        Input.BeginFrame(false, 0f);
        // The first call moves any earlier held state into Input's _wasHeld, and this one clears
        // that too, so the first frame reports neither a button-down nor a button-up.
        Input.BeginFrame(false, 0f);

        var cameraObject = new GameObject("Main Camera");
        cameraObject.transform.position = new Vector3(0, 0, -10f);
        camera = cameraObject.AddComponent<Camera>();
        manager = cameraObject.AddComponent<OrbitalManager>();
        manager.orbitalMaterial = new Material { name = "OrbitalMaterial" };
        manager.lowResMaterial = new Material { name = "LowResMaterial" };
        manager.labelPrefab = new GameObject("Label");
        manager.labelPrefab.AddComponent<TextMeshPro>();
        manager.linePrefab = new GameObject("BondLine");
        manager.linePrefab.AddComponent<LineRenderer>();
        manager.guideLinePrefab = new GameObject("GuideLine");
        manager.guideLinePrefab.AddComponent<LineRenderer>();
        manager.fileButtonPrefab = new GameObject("FileButton");
        manager.fileButtonPrefab.AddComponent<Button>();
        // FileEntry finds an entry by the text found on this Name child, and Press looks up the
        // child named DeleteButton, so both names must stay as they are.
        Child<TextMeshProUGUI>(manager.fileButtonPrefab, "Name");
        Child<Button>(manager.fileButtonPrefab, "DeleteButton");

        // The sliders have no parent, and their values are in place before OnEnable is sent at the
        // end of the constructor.
        manager.multiplierSlider = Child<Slider>(null, "MultiplierSlider");
        manager.multiplierSlider.value = 47.4f;
        manager.alphaSlider = Child<Slider>(null, "AlphaSlider");
        manager.alphaSlider.value = 4f;
        manager.stepCountSlider = Child<Slider>(null, "StepCountSlider");
        manager.stepCountSlider.value = 200f;
        manager.resolutionSlider = Child<Slider>(null, "ResolutionSlider");
        manager.resolutionSlider.value = 0.25f;

        manager.deleteConfirmPanel = Panel("DeleteConfirmPanel");
        manager.deleteConfirmText = Child<TextMeshProUGUI>(manager.deleteConfirmPanel, "Text");
        manager.clearConfirmPanel = Panel("ClearConfirmPanel");
        manager.bondSelectPanel = Panel("BondSelectPanel");
        manager.newBondOrderButtons = OrderButtons(manager.bondSelectPanel);
        for (int i = 0; i < 3; i++)
        {
            // Each pass gets a fresh local. A lambda that captured i itself would share the one
            // loop variable, which ends at 3, so every button would call SelectBondOrder(4).
            int order = i + 1;
            manager.newBondOrderButtons[i].onClick.AddListener(() => manager.SelectBondOrder(order));
        }
        manager.bondEditPanel = Panel("BondEditPanel");
        manager.bondEditText = Child<TextMeshProUGUI>(manager.bondEditPanel, "Text");
        manager.editBondOrderButtons = OrderButtons(manager.bondEditPanel);
        manager.loadPanel = Panel("LoadPanel");
        manager.fileListParent = Child<Transform>(manager.loadPanel, "FileList");
        manager.fileDeleteConfirmPanel = Panel("FileDeleteConfirmPanel");
        manager.saveFileNameInput = Child<TMP_InputField>(null, "FileNameInput");
        manager.saveStatusText = Child<TextMeshProUGUI>(null, "SaveStatusText");
        manager.saveStatusText.gameObject.SetActive(false);
        manager.fileNameDisplayText = Child<TextMeshProUGUI>(null, "FileNameText");

        Send("OnEnable");
    }

    /// <summary>
    /// For T = Transform the new object already holds one from the GameObject constructor, so that
    /// one is returned rather than a second being added; any other T is added.
    /// </summary>
    static T Child<T>(GameObject parent, string name) where T : Component, new()
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent.transform);
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    /// <summary>
    /// Panels start hidden, and Click refuses any button whose panel is hidden, so a panel's
    /// buttons work only once the script shows it.
    /// </summary>
    static GameObject Panel(string name)
    {
        var panel = new GameObject(name);
        panel.SetActive(false);
        return panel;
    }

    static Button[] OrderButtons(GameObject panel)
    {
        // The buttons are named Order1 to Order3, with order n at index n - 1. Orders strips the
        // five letters of Order to print the digit, and Press subtracts 1 from its argument.
        return new[] { 1, 2, 3 }.Select(o => Child<Button>(panel, "Order" + o)).ToArray();
    }

    // As the engine does, an exception that the script throws is reported and the run goes on.
    void Run(Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            // MethodInfo.Invoke wraps the script's exception in a TargetInvocationException, so
            // the inner exception carries the script's own message. An exception with no inner one
            // is printed as it is.
            _out.WriteLine("error: " + (e.InnerException ?? e).Message);
        }
    }

    // Calls a method of the script as the engine or SendMessage does.
    void Send(string method, params object[] args)
    {
        // NonPublic lets private message methods such as Update be found. An unknown name gives
        // null, and the resulting NullReferenceException becomes an error line through Run.
        Run(() => typeof(OrbitalManager).GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(manager, args));
    }

    void Click(GameObject panel, Button button)
    {
        // A null button comes from an order index out of range or from a file name with no entry.
        // Only the panel's own active flag and the button's are checked, not those of other
        // ancestors.
        if (button == null || !panel.activeSelf || !button.gameObject.activeSelf) _out.WriteLine("refused: that button is not shown");
        else Run(button.onClick.Invoke);
    }

    // The player loop: time, the frame's mouse, Update, then the coroutines that are due.
    public void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            // With this fixed step, 60 frames advance Time.time by about one second. A
            // WaitForSeconds(1) started at time t resumes in the first later frame whose Time.time
            // reaches t + 1.
            Time.deltaTime = 1f / 60f;
            Time.time += Time.deltaTime;
            // Input advances before Update, so a down or up command shows as GetMouseButtonDown or
            // GetMouseButtonUp in exactly the next frame.
            Input.BeginFrame(_held, _scroll);
            _scroll = 0f;
            Send("Update");
            manager.ResumeCoroutines();
        }
    }

    public void Execute(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return;
        // The line splits into at most three words, with empty ones dropped, so the third word
        // holds the rest of the line. For example, `mouse 1 2 3` gives words[2] = "2 3", which
        // Number cannot parse, and the command prints cannot read.
        string[] words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string last = words.Length > 2 ? words[2] : "";
        try
        {
            switch (words[0])
            {
                case "frames": Frames(int.Parse(words[1])); break;
                case "mouse": Input.mousePosition = new Vector3(Number(words[1]), Number(words[2]), 0f); break;
                case "down": _held = true; break;
                case "up": _held = false; break;
                case "scroll": _scroll = Number(words[1]); break;
                case "call": Call(words[1], last); break;
                case "slider": Slider(words[1]).value = Number(words[2]); break;
                // The text is cut from the line itself after the four letters of type, so spaces
                // inside the name survive: `type  my file` sets the input text to "my file".
                case "type": manager.saveFileNameInput.text = line.Substring(4).Trim(); break;
                case "press": Press(words[1], last); break;
                case "show": Show(); break;
                default: _out.WriteLine("unknown command: " + words[0]); break;
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException)
        {
            // A missing word, a number that does not parse, or an unknown slider or press target
            // ends here. Other exceptions leave Execute.
            _out.WriteLine("cannot read: " + line);
        }
    }

    static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

    void Call(string name, string argument)
    {
        // DeclaredOnly limits this to OrbitalManager's own public instance methods, so inherited
        // ones such as StartCoroutine cannot be called.
        MethodInfo method = typeof(OrbitalManager).GetMethod(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
        if (method == null)
        {
            _out.WriteLine("no such method: " + name);
            return;
        }
        // Every parameter receives the same argument text converted to its type. With no argument
        // the text is empty, which suits a method with no parameters but fails for a number, so
        // `call SelectBondOrder` prints cannot read.
        object[] args = method.GetParameters().Select(p => Convert.ChangeType(argument, p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
        Run(() => method.Invoke(manager, args));
    }

    Slider Slider(string name)
    {
        switch (name)
        {
            case "multiplier": return manager.multiplierSlider;
            case "alpha": return manager.alphaSlider;
            case "stepCount": return manager.stepCountSlider;
            case "resolution": return manager.resolutionSlider;
            default: throw new ArgumentException(name);
        }
    }

    void Press(string what, string argument)
    {
        switch (what)
        {
            // ElementAtOrDefault gives null for any index outside 0 to 2, so `press new 4` or
            // `press new 0` is refused by Click instead of throwing.
            case "new": Click(manager.bondSelectPanel, manager.newBondOrderButtons.ElementAtOrDefault(int.Parse(argument) - 1)); break;
            case "edit": Click(manager.bondEditPanel, manager.editBondOrderButtons.ElementAtOrDefault(int.Parse(argument) - 1)); break;
            case "file": Click(manager.loadPanel, FileEntry(argument)?.GetComponent<Button>()); break;
            case "delete-file": Click(manager.loadPanel, FileEntry(argument)?.transform.Find("DeleteButton").GetComponent<Button>()); break;
            default: throw new ArgumentException(what);
        }
    }

    GameObject FileEntry(string name)
    {
        // This returns the first entry whose first text, searched depth first, equals the name
        // exactly. With duplicate names the earlier entry wins; with none the result is null,
        // which Click refuses.
        return manager.fileListParent.Cast<Transform>().Select(t => t.gameObject).FirstOrDefault(e => e.GetComponentInChildren<TMP_Text>().text == name);
    }

    /// <summary>
    /// Values print with up to two decimals and no trailing zeros: 1.256 prints 1.26, 1.50 prints
    /// 1.5 and 2 prints 2.
    /// </summary>
    static string Format(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    static string Orders(Button[] buttons) => string.Join(" ", buttons.Where(b => b.gameObject.activeSelf).Select(b => b.gameObject.name.Substring(5)));

    void Show()
    {
        var children = manager.transform.Cast<Transform>().Select(t => t.gameObject).ToList();
        // Labels pair with atoms by position: the i-th Label(Clone) child goes with atom i, and
        // atoms past the label count print without label details.
        var labels = children.Where(c => c.name == "Label(Clone)").Select(c => c.GetComponent<TextMeshPro>()).ToList();
        _out.WriteLine("atoms: " + manager.atoms.Count);
        for (int i = 0; i < manager.atoms.Count; i++)
        {
            Vector3 p = manager.atoms[i].position;
            string text = $"  {i} {manager.elements[manager.atoms[i].elementIndex].name} at ({Format(p.x)}, {Format(p.y)}, {Format(p.z)})";
            if (i < labels.Count)
            {
                Vector3 s = camera.WorldToScreenPoint(labels[i].transform.position);
                text += $", label {labels[i].text} at pixel ({s.x:0}, {s.y:0}) {(labels[i].gameObject.activeSelf ? "shown" : "hidden")} {(labels[i].color.r == 1f ? "white" : "black")}";
            }
            _out.WriteLine(text);
        }
        _out.WriteLine("bonds: " + manager.bonds.Count);
        foreach (var b in manager.bonds) _out.WriteLine($"  {b.atomAIndex}-{b.atomBIndex} order {b.bondOrder}");
        // Only enabled line renderers count, so lines that are switched off but still children are
        // left out.
        int bondLines = children.Count(c => c.name == "BondLine(Clone)" && c.GetComponent<LineRenderer>().enabled);
        int guideLines = children.Count(c => c.name == "GuideLine(Clone)" && c.GetComponent<LineRenderer>().enabled);
        _out.WriteLine($"lines drawn: {bondLines} bond, {guideLines} guide");
        if (manager.deleteConfirmPanel.activeSelf) _out.WriteLine("panel delete: " + manager.deleteConfirmText.text);
        if (manager.bondSelectPanel.activeSelf) _out.WriteLine("panel new bond: orders " + Orders(manager.newBondOrderButtons));
        if (manager.bondEditPanel.activeSelf) _out.WriteLine($"panel bond edit: {manager.bondEditText.text}, orders {Orders(manager.editBondOrderButtons)}");
        if (manager.clearConfirmPanel.activeSelf) _out.WriteLine("panel clear all");
        if (manager.loadPanel.activeSelf) _out.WriteLine("panel load: " + string.Join(", ", manager.fileListParent.Cast<Transform>().Select(t => t.gameObject.GetComponentInChildren<TMP_Text>().text)));
        if (manager.fileDeleteConfirmPanel.activeSelf) _out.WriteLine("panel file delete");
        if (manager.saveStatusText.gameObject.activeSelf) _out.WriteLine("status: " + manager.saveStatusText.text);
        _out.WriteLine("file name: " + manager.fileNameDisplayText.text);
        Material quad = manager.transform.Find("DisplayQuad").GetComponent<MeshRenderer>().sharedMaterial;
        Material orbital = manager.orbitalMaterial;
        // The texture size is printed only while the quad shows the low-resolution material, whose
        // main texture is read as a RenderTexture.
        string lowRes = quad == manager.lowResMaterial ? $" {((RenderTexture)quad.mainTexture).width}x{((RenderTexture)quad.mainTexture).height}" : "";
        // The shader values are always read from orbitalMaterial, even while the quad shows the
        // low-resolution material.
        _out.WriteLine($"render: {quad.name}{lowRes}, _AtomCount {Format(orbital.GetFloat("_AtomCount"))}, _SelectedAtomIdx {Format(orbital.GetFloat("_SelectedAtomIdx"))}, _IsSolidMode {orbital.GetInt("_IsSolidMode")}, _Multiplier {Format(orbital.GetFloat("_Multiplier"))}, _Alpha {Format(orbital.GetFloat("_Alpha"))}, _StepCount {Format(orbital.GetFloat("_StepCount"))}");
    }
}
