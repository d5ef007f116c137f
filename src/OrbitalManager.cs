/*
 * Runs an interactive molecule builder on a camera object: atoms and bonds live in two lists, a
 * small force model relaxes their positions, and the orbital picture comes from a material drawn
 * on a screen-filling quad in front of the camera. Each Update fixes the camera, applies button
 * rotation and slider values, rebuilds _modelMatrix, steps the physics (throttled by default), and
 * renders either through a downscaled render texture while the user is operating or at full
 * resolution otherwise. It then handles mouse input, labels, bond lines and guide lines.
 * _modelMatrix maps model-space atom positions to world space and is shared by picking, drawing,
 * labels and the material parameters. Bonds, labels and material arrays all refer to atoms by list
 * index, so any removal must reindex bonds. _isShowingDialog locks rotation, physics and selection
 * while a panel is open, and molecules are saved as JSON files in a MolData folder beside the
 * project data path.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.UI;
using UnityEngine.EventSystems; // v0.15.14 追加

/// <summary>
/// Runs OnEnable and Update in edit mode as well as play mode, which is why object removal
/// throughout picks Destroy or DestroyImmediate by Application.isPlaying.
/// </summary>
[ExecuteAlways]
public class OrbitalManager : MonoBehaviour
{
    /// <summary>
    /// One entry per element; AtomData.elementIndex indexes this list. covalentRadius drives bond
    /// rest lengths, pick radii, line trimming and the radius sent to the material. maxBonds caps
    /// the sum of bond orders on an atom, and lonePairs feeds the steric number used for ideal
    /// angles and guide directions.
    /// </summary>
    [System.Serializable]
    public class ElementData
    {
        public string name;
        public Color color;
        public float covalentRadius;
        public int maxBonds;
        public int lonePairs; // 孤立電子対の数
    }

    [Header("Repulsion Settings (v0.18.3)")]
    [Range(0f, 500f)] public float repulsionStrength = 100f; // 絶対値を大幅に引き上げ
    [Range(0.5f, 3f)] public float repulsionDistanceScale = 2.5f; // 反発が効く閾値距離を大幅に拡大
    [Range(10f, 100f)] public float maxRepulsionForce = 50f; // 1フレームあたりの最大力を制限
    [Range(1f, 10f)] public float repulsionCutoff = 5f; // 判定範囲を広げる
    /// <summary>
    /// Local z of the display quad. Bond lines sit 0.15 and labels 0.2 nearer the camera than this
    /// plane so they draw over the orbital image, and the value is also sent as _FocusDist.
    /// </summary>
    public float quadDist = 5f;
    // --- 表示設定 ---
    [Header("Orbital Appearance")]
    public Color baseColor = new Color(1.0f, 0.4f, 0.0f);
    /// <summary>
    /// multiplier, sharpness and stepCount are passed straight to the material; sliders overwrite
    /// multiplier and stepCount every frame while no dialog is open.
    /// </summary>
    [Range(5f, 200f)] public float multiplier = 47.4f;
    [Range(1f, 50f)]  public float sharpness = 25f;
    [Range(10, 400)]  public int stepCount = 200;

    // --- シミュレーション設定 ---
    [Header("Simulation Parameters")]
    [Range(0.5f, 10f)] public float alpha = 4.0f;
    [Range(0.01f, 0.1f)] public float stepSize = 0.05f;

    [Header("Optimization")]
    public bool enablePhysicsThrottling = true;
    /// <summary>
    /// With throttling on, physics runs at most once per frame with a fixed step of 1 /
    /// targetPhysicsFPS, e.g. 30 gives about 0.0333 s.
    /// </summary>
    [Range(10, 60)] public int targetPhysicsFPS = 30;

    // --- ダウンスケーリング設定 ---
    [Header("Downsampling Settings")]
    [Range(0.1f, 1.0f)] public float downscaleFactor = 0.25f; // Range updated for v0.18.3

    // --- 元素・原子データ ---
    [Header("Atom Data")]
    public List<ElementData> elements = new List<ElementData>();
    /// <summary>
    /// An atom's position in this list is its identity: bonds store these indices, _labels[i]
    /// belongs to atoms[i], and the first 64 entries fill the material arrays.
    /// </summary>
    public List<AtomData> atoms = new List<AtomData>();

    // --- 結合データ ---
    [System.Serializable]
    public class BondData
    {
        /// <summary>
        /// Indices into atoms, in either order. Each bond's bondOrder counts toward both atoms'
        /// maxBonds and sets how many parallel lines are drawn, with layouts for 1 to 3.
        /// </summary>
        public int atomAIndex;
        public int atomBIndex;
        public int bondOrder;
        public BondData(int a, int b, int order) { atomAIndex = a; atomBIndex = b; bondOrder = order; }
    }
    [Header("Bond Data")]
    public List<BondData> bonds = new List<BondData>();
    
    [Header("Material Settings")]
    public Material orbitalMaterial;
    /// <summary>
    /// Accumulates frame time for throttled physics; Update subtracts one interval per step.
    /// </summary>
    private float _physicsTimer = 0f;
    /// <summary>
    /// Created by RenderLowRes at the current downscaled size and released by RenderFullRes when
    /// full resolution returns.
    /// </summary>
    private RenderTexture _lowResRT;

    [System.Serializable]
    public class AtomData
    {
        /// <summary>
        /// Model space: the world position is _modelMatrix applied to this, so rotation and zoom
        /// never change the stored value.
        /// </summary>
        public Vector3 position;
        public int elementIndex;
        /// <summary>
        /// Integrated by ApplyEquilibrium with unit mass; zeroed whenever an atom is grabbed,
        /// dragged or re-centred.
        /// </summary>
        public Vector3 velocity;
    }

    /// <summary>
    /// Fixed 64 slots reused every frame for the material; only min(atoms.Count, 64) entries are
    /// refreshed, and _AtomCount carries that count.
    /// </summary>
    private Vector4[] _atomPosArray = new Vector4[64];
    private Vector4[] _atomColorArray = new Vector4[64];

    // 物理定数
    [Header("Physical Constraints")]
    public float targetBondDistance = 0.74f;
    public float hardLimit = 0.5f;
    public float interactionRange = 1.0f;
    public float snapSpeed = 10.0f;
    /// <summary>
    /// Scales the random acceleration added to each atom per physics sub-step while vibrating.
    /// </summary>
    public float vibrationStrength = 10.0f;
    // 表示設定
    
    [Header("View Settings")]
    public float buttonRotationSpeed = 100f; // ボタン回転用の速度
    /// <summary>
    /// Scroll input adds scroll × zoomSpeed × 0.1 to _modelScale, clamped to 0.1..5.
    /// </summary>
    public float zoomSpeed = 2.0f;
    public float labelDist = 0.5f;
    [Header("Label Settings")]
    public GameObject labelPrefab;
    
    [Header("UI References")]
    public Slider multiplierSlider;
    public Slider alphaSlider;
    public Slider stepCountSlider;
    public Slider resolutionSlider;

    // ラベル管理
    private List<TextMeshPro> _labels = new List<TextMeshPro>();
    /// <summary>
    /// Sent to the material as _IsSolidMode, 1 or 0.
    /// </summary>
    public bool isSolidMode = true;

    // --- v0.14.7: Atom Delete UI Settings ---
    [Header("Atom Delete UI")]
    public GameObject deleteConfirmPanel;
    public TextMeshProUGUI deleteConfirmText;
    /// <summary>
    /// Atom index awaiting delete confirmation, -1 when none; ExecuteDelete checks it against
    /// atoms.Count before use.
    /// </summary>
    private int _targetDeleteIndex = -1;
    // モーダル（対話）状態管理
    private bool _isShowingDialog = false;
    // v0.15.8: 全削除用UI
    [Header("Clear UI References")]
    public GameObject clearConfirmPanel;
    // v0.15.5: 結合生成用UI
    [Header("New Bond UI")]
    public GameObject bondSelectPanel;
    /// <summary>
    /// Button o stands for bond order o + 1; ShowBondUI needs at least three and hides those above
    /// the allowed order.
    /// </summary>
    public Button[] newBondOrderButtons;
    /// <summary>
    /// Atom chosen by CheckPotentialBond as the new bond's partner, -1 when none; read by
    /// SelectBondOrder.
    /// </summary>
    private int _potentialPartnerIndex = -1;
    // 線表示オブジェクト管理
    [Header("Bond Visuals")]
    public GameObject linePrefab; // LineRenderer付きのプレハブ
    /// <summary>
    /// Grows to the total of all bond orders and is never shrunk, so UpdateBondLines disables every
    /// entry before re-enabling the ones it needs.
    /// </summary>
    private List<LineRenderer> _linePool = new List<LineRenderer>();
    
    [Header("Bond Edit UI (v0.17.1)")]
    public GameObject bondEditPanel;
    public TextMeshProUGUI bondEditText;
    /// <summary>
    /// Button i sets the selected bond to order i + 1; listeners are rebuilt each time
    /// ShowBondEditUI opens.
    /// </summary>
    public Button[] editBondOrderButtons; // v0.17.3
    private bool _showBonds = true; // 結合表示のON/OFF状態
    /// <summary>
    /// True while the new-bond menu is open: ApplyEquilibrium does nothing, and the next mouse
    /// press only closes the menu.
    /// </summary>
    private bool _isBondGuiActive = false; 

    // v0.16.3: 結合ガイド表示用
    [Header("Guidance Visuals")]
    public GameObject guideLinePrefab;
    private List<LineRenderer> _guideLinePool = new List<LineRenderer>();
    /// <summary>
    /// Follows _showBonds through ToggleBonds.
    /// </summary>
    private bool _showGuides = true;

    // Save/Load Settings
    [Header("Save/Load UI")]
    public TMP_InputField saveFileNameInput;
    public Button saveButton;
    public Button loadButton;
    public TextMeshProUGUI saveStatusText; // メッセージ表示用
    
    // v0.14.x: 読み込みUI
    [Header("Load Panel UI")]
    public GameObject loadPanel;
    /// <summary>
    /// Each instantiated entry needs a TMP_Text in its children and a Button on its root; a child
    /// named DeleteButton is optional.
    /// </summary>
    public GameObject fileButtonPrefab;
    public Transform fileListParent;
    
    // v0.16.20: Rendering Pipeline
    [Header("v0.16.20 Settings")]
    public Material lowResMaterial; // v0.16.23: Transparent material    
    // v0.16.31: File Management
    public GameObject fileDeleteConfirmPanel;
    /// <summary>
    /// Name without extension awaiting delete confirmation; null when no file delete is pending.
    /// </summary>
    private string _targetDeleteFileName;
    
    [Header("File Name Display (v0.18.1)")]
    public TextMeshProUGUI fileNameDisplayText;
    /// <summary>
    /// Shown by UpdateFileNameDisplay; emptied by ExecuteClearAll.
    /// </summary>
    private string _currentFileName = ""; 

    /// <summary>
    /// Atom under the mouse while the button is held, -1 otherwise. While set, physics pauses and
    /// low-resolution rendering stays on.
    /// </summary>
    private int _draggingIndex = -1;
    /// <summary>
    /// Kept after release so SelectBondOrder can still name the dragged atom once the mouse is up
    /// and an order button is clicked.
    /// </summary>
    private int _lastDraggedIndex = -1;

    // v0.14.8: 選択状態管理
    private int _selectedAtomIndex = -1;
    /// <summary>
    /// The selected bond is drawn white; the selected atom's label turns white and its index goes
    /// to the material.
    /// </summary>
    private int _selectedBondIndex = -1;

    // v0.14.3/4: 操作用の独立回転クォータニオン
    private Quaternion _currentRotation = Quaternion.identity;
    private GameObject _displayQuad;
    private Camera _cam;
    private MeshRenderer _quadRenderer;
    /// <summary>
    /// Uniform scale in _modelMatrix; zoom clamps it to 0.1..5 and CenterMolecule resets it to 0.6.
    /// </summary>
    private float _modelScale = 0.6f; // 現在の縮小率
    /// <summary>
    /// Physics runs only while this is true. Drag end, bond edits, adding, centring, loading and
    /// vibration set it; starting a drag, deleting an atom and clearing reset it.
    /// </summary>
    private bool _isEquilibrating = false;

    // v0.14.15/16: クリック判定用
    private float _clickStartTime;
    private Vector3 _clickStartPosition;
    private const float _clickThresholdTime = 0.2f;
    /// <summary>
    /// A press counts as a click only if it is released within 0.2 s and within 10 pixels of where
    /// it started; otherwise it is a drag.
    /// </summary>
    private const float _clickThresholdDistance = 10f;

    // ボタンによる回転状態
    private bool _isRotatingLeft;
    private bool _isRotatingRight;
    private bool _isRotatingUp;
    private bool _isRotatingDown;
    
    // v0.17.12: モデル変換行列のキャッシュ（行列積の最適化）
    private Matrix4x4 _modelMatrix = Matrix4x4.identity;

    // v0.17.15: Smooth Resolution
    private bool _isOperating = false;
    private float _resolutionTimer = 0f;
    /// <summary>
    /// Low-resolution rendering continues for 0.3 s after the last rotation, drag or vibration
    /// frame.
    /// </summary>
    private const float _restoreDelay = 0.3f;
    /// <summary>
    /// Set by StartVibration and cleared by StopVibration; switches physics to one sub-step with
    /// random kicks.
    /// </summary>
    private bool _isVibrating = false; // v0.17.22: Tracks vibration state

    /// <summary>
    /// Seeds the ten-element table only when the list is empty, so an edited inspector list
    /// survives. elementIndex values passed to AddAtom and stored in saved files index into this
    /// list, so reordering it changes which element old data refers to. Then caches the Camera and
    /// builds or finds the quad.
    /// </summary>
    void OnEnable()
    {
        // v0.15.2: H, C, N, O, Cl, B, F, Si, P, S の10元素を登録
        if (elements == null || elements.Count == 0)
        {
            elements = new List<ElementData> {
                new ElementData { name = "H",  color = new Color(0.5f, 1.0f, 1.0f), covalentRadius = 0.37f, maxBonds = 1, lonePairs = 0 },
                new ElementData { name = "C",  color = Color.gray, covalentRadius = 0.77f, maxBonds = 4, lonePairs = 0 },
                new ElementData { name = "N",  color = Color.green, covalentRadius = 0.75f, maxBonds = 3, lonePairs = 1 },
                new ElementData { name = "O",  color = Color.red, covalentRadius = 0.73f, maxBonds = 2, lonePairs = 2 },
                new ElementData { name = "Cl", color = new Color(0.7f, 1.0f, 0.0f), covalentRadius = 0.99f, maxBonds = 1, lonePairs = 3 },
                new ElementData { name = "B",  color = new Color(1.0f, 0.5f, 0.5f), covalentRadius = 0.82f, maxBonds = 3, lonePairs = 0 },
                new ElementData { name = "F",  color = new Color(1.0f, 0.6f, 0.0f), covalentRadius = 0.71f, maxBonds = 1, lonePairs = 3 },
                new ElementData { name = "Si", color = new Color(0.3f, 0.3f, 0.3f), covalentRadius = 1.11f, maxBonds = 4, lonePairs = 0 },
                new ElementData { name = "P",  color = new Color(0.6f, 0.3f, 0.8f), covalentRadius = 1.06f, maxBonds = 5, lonePairs = 1 },
                new ElementData { name = "S",  color = Color.yellow, covalentRadius = 1.02f, maxBonds = 6, lonePairs = 2 }
            };
        }
        // The Camera must sit on this same GameObject.
        _cam = GetComponent<Camera>();
        // v0.15.4:起動時に最初のクアッドを登録されたマテリアルで即座にセットアップ（白板防止）
        SetupQuad();
        // v0.15.5: 表示倍率スライダーの初期値を同期
        if (multiplierSlider != null)
        {
            // Takes the slider's starting value so the first frame matches the UI.
            multiplier = multiplierSlider.value;
        }
    }
    /// <summary>
    /// Per-frame order matters: _modelMatrix is rebuilt (when no dialog is open) before physics,
    /// rendering and input read it, and rendering runs even while a dialog blocks everything else.
    /// </summary>
    void Update()
    {
        // Recreates or re-finds the quad whenever the reference has been lost.
        if (_displayQuad == null)
        {
            SetupQuad();
        }

        float dt = Time.deltaTime;
        
        // v0.17.22: Check vibration state first to clear VRAM when active
        if (_isRotatingLeft || _isRotatingRight || _isRotatingUp || _isRotatingDown || _draggingIndex != -1 || _isVibrating)
        {
            // Any held rotation button, active drag or vibration refreshes a 0.3 s countdown; once
            // it reaches zero _isOperating clears and full-resolution rendering resumes. At 60 fps
            // that is about 18 extra low-resolution frames after the user stops.
            _isOperating = true;
            _resolutionTimer = _restoreDelay;
        }
        else if (_resolutionTimer > 0)
        {
            _resolutionTimer -= dt;
        }
        else
        {
            _isOperating = false;
        }

        // カメラと描画面の固定
        transform.position = new Vector3(0, 0, -10f);
        // Camera pose and projection are forced every frame. The model is rotated only through
        // _modelMatrix, and the picking and drag math assumes forward is +z and the orthographic
        // size is 2.5.
        transform.rotation = Quaternion.identity;
        _cam.orthographic = true;
        _cam.orthographicSize = 2.5f;

        // v0.14.7/v0.15.8: ダイアログ表示中は全操作をロック
        if (!_isShowingDialog)
        {
            // ボタンによる回転処理
            float rotSpeed = buttonRotationSpeed * dt;
            // Multiplying on the left rotates about fixed screen axes, not the model's own axes;
            // rotSpeed is the angle in degrees for this frame, e.g. 100 × 0.016 ≈ 1.6°.
            if (_isRotatingRight) _currentRotation = Quaternion.AngleAxis( -rotSpeed, Vector3.up) * _currentRotation;
            if (_isRotatingLeft)  _currentRotation = Quaternion.AngleAxis( rotSpeed, Vector3.up) * _currentRotation;
            if (_isRotatingUp)    _currentRotation = Quaternion.AngleAxis( rotSpeed, Vector3.right) * _currentRotation;
            if (_isRotatingDown)  _currentRotation = Quaternion.AngleAxis(-rotSpeed, Vector3.right) * _currentRotation;

            // v0.17.12: スクリプト実行時にTRS行列を一度だけ構築
            _modelMatrix = Matrix4x4.TRS(Vector3.zero, _currentRotation, Vector3.one * _modelScale);
            // スライダー値の反映
            if (multiplierSlider != null) multiplier = multiplierSlider.value;
            // Slider values overwrite the inspector fields every unlocked frame; stepCount is
            // truncated to an integer.
            if (alphaSlider != null) alpha = alphaSlider.value;
            if (stepCountSlider != null) stepCount = (int)stepCountSlider.value;
            if (resolutionSlider != null) downscaleFactor = resolutionSlider.value;

            // v0.18.4: Physics Throttling with Clamp
            if (enablePhysicsThrottling)
            {
                // Example: 30 gives an interval of about 0.0333 s. At most one step runs per
                // frame, whatever the backlog.
                float physicsInterval = 1.0f / targetPhysicsFPS;
                _physicsTimer += dt;
                if (_physicsTimer >= physicsInterval)
                {
                    ApplyEquilibrium(physicsInterval);
                    
                    // v0.18.4: Clamp timer to prevent accumulation during lag (Prevents "activity after slow" burst)
                    if (_physicsTimer > physicsInterval * 2f)
                    {
                        // After a stall the timer may hold many intervals. With interval 0.0333
                        // and timer 0.2, it is set to 0.0333 and the next line brings it to 0, so
                        // the backlog is dropped instead of firing a step on every later frame.
                        _physicsTimer = physicsInterval; // Keep remainder but cap it
                    }
                    _physicsTimer -= physicsInterval;
                }
            }
            else
            {
                // Uses raw frame time; ApplyEquilibrium caps any step at 0.05 s anyway.
                ApplyEquilibrium(dt);
                _physicsTimer = 0f;
            }
        }

        // レンダリングはダイアログ中も継続（フリーズ防止）
        if (_isOperating)
        {
            // Runs even while a dialog is open so the picture keeps updating.
            RenderLowRes();
        }
        else
        {
            RenderFullRes();
        }

        // v0.14.21/22: UI判定とズーム
        bool isPointerOverUI = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
        // Example: one notch of 0.1 with zoomSpeed 2 adds 0.02 to _modelScale.
        float scroll = Input.GetAxis("Mouse ScrollWheel");
        if (Mathf.Abs(scroll) > 0.001f && !isPointerOverUI && !_isShowingDialog)
        {
            _modelScale = Mathf.Clamp(_modelScale + scroll * zoomSpeed * 0.1f, 0.1f, 5.0f);
        }

        // v0.14.7: ダイアログ表示中はマウスによる操作をロック
        if (!isPointerOverUI || _draggingIndex != -1)
        {
            // Skipped while the pointer is over UI so button clicks do not also pick atoms, but a
            // drag already in progress keeps receiving input as the cursor crosses a panel.
            HandleMouseInput();
        }

        // Drawn after input so labels and lines use this frame's positions and selection.
        UpdateLabels();
        // v0.15.0: 結合線を毎フレーム更新
        UpdateBondLines();
        UpdateGuidanceLines();
    }

    // --- v0.15.2: ボタン制御用プロパティ ---
    public void SetRotateLeft(bool active) => _isRotatingLeft = active;
    /// <summary>
    /// Each setter stores a flag that Update applies every frame until it is set false; while any
    /// flag is true, physics pauses and low-resolution rendering stays on.
    /// </summary>
    public void SetRotateRight(bool active) => _isRotatingRight = active;
    public void SetRotateUp(bool active) => _isRotatingUp = active;
    public void SetRotateDown(bool active) => _isRotatingDown = active;

    /// <summary>
    /// A press picks the nearest atom under the cursor. A hold moves it once the press no longer
    /// looks like a click and looks for a bond partner. A release either selects or ends the drag
    /// and restarts physics.
    /// </summary>
    void HandleMouseInput()
    {
        if (_cam == null || atoms == null) return;

        Vector2 mousePos = Input.mousePosition;
        // Screen pixels per world unit for the fixed orthographic size 2.5: a 1080-pixel-high
        // screen gives 1080 / 5 = 216.
        float pixelsPerUnit = Screen.height / (2.0f * _cam.orthographicSize);

        // --- マウス押下：ドラッグ開始判定 ---
        if (Input.GetMouseButtonDown(0))
        {
            // v0.15.9: メニュー表示中の外部クリックで閉じる
            if (_isBondGuiActive)
            {
                // A press while the new-bond menu is open only closes it; nothing is picked or
                // dragged.
                HideBondUI();
                return; // メニューを閉じるクリックでは他の判定（回転開始など）をしない
            }

            // Recorded before the dialog check so the release can still classify the gesture.
            _clickStartTime = Time.time;
            _clickStartPosition = mousePos;
            _draggingIndex = -1;
            
            // v0.14.7: ダイアログ表示中は選択・ドラッグを無効化
            if (_isShowingDialog) return;

            // Finds the nearest atom whose centre lies within 0.8 of its scaled radius on screen;
            // for C at scale 0.6 and 216 px per unit that is 0.77 × 0.6 × 0.8 × 216 ≈ 80 px.
            float minDist = float.MaxValue;
            for (int i = 0; i < atoms.Count; i++)
            {
                Vector3 worldPos = _modelMatrix.MultiplyPoint3x4(atoms[i].position);
                Vector3 screenPos = _cam.WorldToScreenPoint(worldPos);
                // Negative depth means the atom is behind the camera.
                if (screenPos.z < 0) continue;

                float d = Vector2.Distance(mousePos, screenPos);
                float hitR = elements[atoms[i].elementIndex].covalentRadius * _modelScale * 0.8f * pixelsPerUnit;
                if (d < hitR && d < minDist)
                {
                    minDist = d;
                    _draggingIndex = i;
                }
            }

            if (_draggingIndex != -1)
            {
                // Physics stops and the atom's velocity is zeroed so it does not drift under the
                // cursor.
                _isEquilibrating = false;
                atoms[_draggingIndex].velocity = Vector3.zero;
                HideBondUI(); // v0.15.5: 新規ドラッグ開始時にUIを隠す
            }
        }

        // --- マウス保持：ドラッグ中 ---
        if (Input.GetMouseButton(0) && _draggingIndex != -1)
        {
            // Movement is applied only after the press outlasts 0.2 s or moves 10 px, so a quick
            // click never nudges the atom.
            float clickDuration = Time.time - _clickStartTime;
            float dragDist = Vector2.Distance(mousePos, _clickStartPosition);

            // ドラッグ条件を満たしている場合のみ移動を反映（v0.15.2判定復元）
            if (clickDuration >= _clickThresholdTime || dragDist >= _clickThresholdDistance)
            {
                // ドラッグ中の原子移動：マウス位置の奥行きを維持（v0.15.8 修正完了済）
                float distToCam = Vector3.Dot(_modelMatrix.MultiplyPoint3x4(atoms[_draggingIndex].position) - _cam.transform.position, _cam.transform.forward);
                // The atom keeps its current depth along the camera's forward axis, so it moves
                // only in the screen plane; the inverse model matrix turns the world point back
                // into model space.
                Vector3 worldPosInModel = _cam.ScreenToWorldPoint(new Vector3(mousePos.x, mousePos.y, distToCam));
                atoms[_draggingIndex].position = _modelMatrix.inverse.MultiplyPoint3x4(worldPosInModel);
                atoms[_draggingIndex].velocity = Vector3.zero;
                
                // v0.15.8: 絶対座標に基づくボンド判定へ変更
                CheckPotentialBond(_draggingIndex);
            }
        }

        // --- マウス離し ---
        if (Input.GetMouseButtonUp(0))
        {
            float clickDuration = Time.time - _clickStartTime;
            // Both operands become Vector3 with z 0, so this equals the 2D pixel distance.
            float finalDragDist = Vector3.Distance(mousePos, _clickStartPosition);

            // A short, small press is a selection click; otherwise a finished drag restarts
            // physics and remembers the atom for SelectBondOrder.
            if (clickDuration < _clickThresholdTime && finalDragDist < _clickThresholdDistance)
            {
                // クリック（タップ）判定
                ProcessSelection(mousePos);
            } 
            else if (_draggingIndex != -1)
            {
                // v0.15.8: ドラッグ終了時はIDに関わらず確定リセットを行う（最優先防御）
                _isEquilibrating = true;
                _lastDraggedIndex = _draggingIndex;
            }
            // The drag always ends on release, including after a click.
            _draggingIndex = -1;
        }
    }

    // v0.14.5: マウスクリック位置から最寄りの原子を特定
    void ProcessSelection(Vector2 mousePos)
    {
        // Clears any selection first, then prefers an atom within half its scaled radius on
        // screen. Only when none is hit does it look for a bond, so atoms shadow bonds that pass
        // under them.
        if (_cam == null) return;

        ClearSelection(); // v0.14.10: 他の選択をクリア
        float pixelsPerUnit = Screen.height / (2.0f * _cam.orthographicSize);

        // 原子の選択判定
        int nearestAtomIdx = -1;
        float minDistanceAtom = float.MaxValue;

        for (int i = 0; i < atoms.Count; i++)
        {
            Vector3 worldPos = _modelMatrix.MultiplyPoint3x4(atoms[i].position);
            Vector3 screenPos = _cam.WorldToScreenPoint(worldPos); 
            if (screenPos.z < 0) continue;

            float distance = Vector2.Distance(mousePos, screenPos);
            float selectionRadius = elements[atoms[i].elementIndex].covalentRadius * _modelScale * 0.5f * pixelsPerUnit;

            if (distance < selectionRadius && distance < minDistanceAtom)
            {
                minDistanceAtom = distance;
                nearestAtomIdx = i;
            }
        }

        // v0.14.10: 原子があった場合は結合を判定しない
        int nearestBondIdx = -1;
        if (nearestAtomIdx == -1)
        {
            // Example: 0.06 × 0.6 × 4 × 216 ≈ 31 px from the bond's screen segment at scale 0.6.
            float pixelThreshold = 0.06f * _modelScale * 4.0f * pixelsPerUnit;
            nearestBondIdx = GetBondAtMouse(mousePos, pixelThreshold);
        }

        if (nearestAtomIdx != -1)
        {
            _selectedAtomIndex = nearestAtomIdx;
            _selectedBondIndex = -1;
            ShowSelectionUI(true, false);
        }
        else if (nearestBondIdx != -1)
        {
            _selectedAtomIndex = -1;
            _selectedBondIndex = nearestBondIdx;
            ShowSelectionUI(false, true);
        }
    }

    // v0.14.10: ToggleSelectionを廃止しClearSelectionに変更
    public void ClearSelection()
    {
        // Resets both selections and any pending atom delete, drops the dialog lock, and hides the
        // delete, bond edit, clear and file delete panels; the new-bond and load panels are left
        // as they are.
        _selectedAtomIndex = -1;
        _selectedBondIndex = -1;
        _targetDeleteIndex = -1;
        _isShowingDialog = false;
        
        if (deleteConfirmPanel != null) deleteConfirmPanel.SetActive(false);
        if (bondEditPanel != null) bondEditPanel.SetActive(false);
        if (clearConfirmPanel != null) clearConfirmPanel.SetActive(false);
        // v0.15.8: ファイル削除ダイアログも閉じるように変更
        if (fileDeleteConfirmPanel != null) fileDeleteConfirmPanel.SetActive(false);
    }

    /// <summary>
    /// Opens the delete prompt for an atom or the order editor for a bond; both then hold the
    /// dialog lock.
    /// </summary>
    private void ShowSelectionUI(bool isAtom, bool isBond)
    {
        if (isAtom && _selectedAtomIndex != -1)
        {
            ShowDeleteConfirmation(_selectedAtomIndex);
        }
        else if (isBond && _selectedBondIndex != -1)
        {
            ShowBondEditUI(_selectedBondIndex);
        }
    }

    // v0.15.7: マウス位置に最も近い結合を特定（スクリーン空間での線分距離）
    int GetBondAtMouse(Vector2 screenPos, float pixelThreshold)
    {
        // Squared distances are compared against the squared threshold to avoid square roots.
        // Bonds with either end behind the camera are skipped, and ties keep the earlier bond.
        int foundIdx = -1;
        float minDistSq = float.MaxValue;

        for (int i = 0; i < bonds.Count; i++)
        {
            Vector3 pA = _modelMatrix.MultiplyPoint3x4(atoms[bonds[i].atomAIndex].position);
            Vector3 pB = _modelMatrix.MultiplyPoint3x4(atoms[bonds[i].atomBIndex].position);
            Vector3 sA = _cam.WorldToScreenPoint(pA);
            Vector3 sB = _cam.WorldToScreenPoint(pB);

            if (sA.z < 0 || sB.z < 0) continue;

            float distSq = SqrDistanceToSegment(screenPos, sA, sB);
            if (distSq < pixelThreshold * pixelThreshold && distSq < minDistSq)
            {
                minDistSq = distSq;
                foundIdx = i;
            }
        }
        return foundIdx;
    }

    /// <summary>
    /// Projects p onto segment ab and clamps t to 0..1, so points past an end measure to that end.
    /// Example: a (0,0), b (10,0), p (15,3) gives t = 150/100 clamped to 1, projection (10,0),
    /// result 25 + 9 = 34. A zero-length segment returns the distance to a.
    /// </summary>
    private float SqrDistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        Vector2 ap = p - a;
        float len2 = ab.sqrMagnitude;
        if (len2 == 0f) return ap.sqrMagnitude;
        float t = Mathf.Clamp01(Vector2.Dot(ap, ab) / len2);
        Vector2 projection = a + t * ab;
        return (p - projection).sqrMagnitude;
    }

    /// <summary>
    /// Draws one LineRenderer per unit of bond order from a shared pool, flattened onto a plane
    /// just in front of the quad so lines overlay the orbital image.
    /// </summary>
    void UpdateBondLines()
    {
        if (linePrefab == null || !_showBonds)
        {
            foreach (var line in _linePool) if (line != null) line.enabled = false;
            return;
        }

        int requiredSegments = 0;
        // Example: one single, one double and one triple bond need 1 + 2 + 3 = 6 lines.
        foreach (var b in bonds) requiredSegments += b.bondOrder;

        while (_linePool.Count < requiredSegments)
        {
            var obj = Instantiate(linePrefab, transform);
            _linePool.Add(obj.GetComponent<LineRenderer>());
        }

        foreach (var l in _linePool) if (l != null) l.enabled = false;

        int segmentIndex = 0;
        float lineOffsetDist = 0.07f * _modelScale;
        // Camera z -10 plus quadDist 5 minus 0.15 gives -5.15, just nearer the camera than the
        // quad at -5.
        float bondZ = transform.position.z + quadDist - 0.15f;

        for (int i = 0; i < bonds.Count; i++)
        {
            var b = bonds[i];
            Vector3 posAModel = _modelMatrix.MultiplyPoint3x4(atoms[b.atomAIndex].position);
            Vector3 posBModel = _modelMatrix.MultiplyPoint3x4(atoms[b.atomBIndex].position);
            Vector3 wA = new Vector3(posAModel.x, posAModel.y, bondZ);
            Vector3 wB = new Vector3(posBModel.x, posBModel.y, bondZ);
            float rA = elements[atoms[b.atomAIndex].elementIndex].covalentRadius * _modelScale;
            float rB = elements[atoms[b.atomBIndex].elementIndex].covalentRadius * _modelScale;
            Vector3 dir = (wB - wA).normalized;
            // Each end is pulled in by half the atom's scaled covalent radius so lines start
            // outside the atom centre.
            Vector3 startBase = wA + dir * rA * 0.5f;
            Vector3 endBase = wB - dir * rB * 0.5f;
            // Perpendicular to the bond within the screen plane. Double lines sit at ± this
            // offset; triple lines sit at 0 and ±, with the first triple line on the axis.
            Vector3 offsetDir = new Vector3(-dir.y, dir.x, 0).normalized * lineOffsetDist;
            Color lineColor = (_selectedBondIndex == i) ? new Color(1f, 1f, 1f, 1f) : new Color(0f, 0f, 0f, 1f);

            for (int j = 0; j < b.bondOrder; j++)
            {
                // Guard only; the pool was grown to the needed count above.
                if (segmentIndex >= _linePool.Count) break;
                var line = _linePool[segmentIndex];
                line.enabled = true;
                line.startColor = line.endColor = lineColor;
                Vector3 currentOffset = Vector3.zero;
                if (b.bondOrder == 2) currentOffset = (j == 0) ? offsetDir : -offsetDir;
                else if (b.bondOrder == 3) { if (j == 1) currentOffset = offsetDir; else if (j == 2) currentOffset = -offsetDir; }
                line.SetPosition(0, startBase + currentOffset);
                line.SetPosition(1, endBase + currentOffset);
                // Width scales with zoom, e.g. 0.04 × 0.6 = 0.024.
                line.startWidth = line.endWidth = 0.04f * _modelScale;
                segmentIndex++;
            }
        }
    }

    // v0.17.16: FFXIV Style Shader Sync (Matrix & Scale Integrated)
    void UpdateShaderParameters()
    {
        // Writes into the quad's shared material, which RenderFullRes has just set to
        // orbitalMaterial; returns quietly when either is missing.
        if (_quadRenderer == null || orbitalMaterial == null) return;
        Material mat = _quadRenderer.sharedMaterial;
        // Step size is 20 / stepCount, so their product stays 20: 200 steps give 0.1 and 10 steps
        // give 2.0; Max guards against a zero count.
        float stableStepSize = 20.0f / Mathf.Max(stepCount, 1);
        mat.SetFloat("_StepCount", stepCount);
        mat.SetFloat("_StepSize", stableStepSize);
        // v0.17.15: The shader must calculate the offset from the model center (0,0,0), 
        // NOT from the camera world position. This aligns the ray origin perfectly with the wireframe model.
        mat.SetMatrix("_WorldToLocal", _modelMatrix.inverse);
        // Camera axes are sent every frame; with the rotation fixed in Update they are the world
        // axes.
        mat.SetVector("_CamForward", transform.forward);
        mat.SetVector("_CamUp", transform.up);
        mat.SetVector("_CamRight", transform.right);
        mat.SetFloat("_AspectRatio", _cam.aspect);
        mat.SetColor("_BaseColor", baseColor);
        mat.SetFloat("_Multiplier", multiplier);
        mat.SetFloat("_Sharpness", sharpness);
        mat.SetFloat("_Alpha", alpha);
        mat.SetInt("_IsSolidMode", isSolidMode ? 1 : 0);
        // Sent as a float, -1 when no atom is selected.
        mat.SetFloat("_SelectedAtomIdx", _selectedAtomIndex);

        // v0.17.2: Headlight Configuration (Screen-Relative)
        // Light direction is fixed relative to the screen and converted into model space.
        Vector3 observerDir = new Vector3(1, 1, -1).normalized; 
        // The fixed screen-space vector (1,1,-1) is turned into model space, so the light stays
        // put on screen while the model rotates.
        Vector3 lightDirLocal = _modelMatrix.inverse.MultiplyVector(observerDir).normalized;
        mat.SetVector("_LightDir", lightDirLocal);

        int count = Mathf.Min(atoms.Count, _atomPosArray.Length);
        for (int i = 0; i < count; i++)
        {
            // w carries the covalent radius next to the model-space position.
            _atomPosArray[i] = new Vector4(atoms[i].position.x, atoms[i].position.y, atoms[i].position.z, elements[atoms[i].elementIndex].covalentRadius);
            _atomColorArray[i] = elements[atoms[i].elementIndex].color;
        }
        mat.SetVectorArray("_AtomPosArray", _atomPosArray);
        mat.SetVectorArray("_AtomColorArray", _atomColorArray);
        mat.SetFloat("_AtomCount", count);
        // カメラ位置をビューワー位置として固定
        mat.SetVector("_CamPos", transform.position);
        mat.SetFloat("_OrthoSize", _cam.orthographicSize);
        mat.SetInt("_IsOrtho", _cam.orthographic ? 1 : 0);
        mat.SetFloat("_FocusDist", quadDist);
    }

    /// <summary>
    /// Bonds touching the atom go first, then every index above it drops by one to match RemoveAt.
    /// Example: deleting atom 2 turns a bond (3,4) into (2,3), while a bond (1,2) has already been
    /// removed.
    /// </summary>
    public void ExecuteDelete()
    {
        if (_targetDeleteIndex != -1 && _targetDeleteIndex < atoms.Count)
        {
            // 結合削除
            bonds.RemoveAll(b => b.atomAIndex == _targetDeleteIndex || b.atomBIndex == _targetDeleteIndex);
            // インデックス調整
            foreach (var b in bonds)
            {
                if (b.atomAIndex > _targetDeleteIndex) b.atomAIndex--;
                if (b.atomBIndex > _targetDeleteIndex) b.atomBIndex--;
            }
            atoms.RemoveAt(_targetDeleteIndex);
            
            // v0.15.10: 削除が必要な原子が正しく削除されるようにする
            _isEquilibrating = false; // v0.17.13: Fix atom removal physics trigger
            // Drag and last-drag indices may now point at shifted atoms, so both are cleared.
            _draggingIndex = -1;
            _lastDraggedIndex = -1; // 直前のインデックスを無効化
            ClearSelection();
        }
        // Runs even when the index was invalid, so the dialog always closes.
        CloseDeleteDialog();
    }
    // v0.15.10: 決定的な結合削除
    public void ExecuteBondDelete()
    {
        // Removing from the list shifts later bond indices, so the selection is cleared
        // afterwards. Physics restarts so the freed atoms move under repulsion.
        if (_selectedBondIndex != -1 && _selectedBondIndex < bonds.Count)
        {
            bonds.RemoveAt(_selectedBondIndex);
            _isEquilibrating = true; // 物理演算を有効化（v0.16.1 修正）
            ClearSelection();
        }
    }
    /// <summary>
    /// Clears the selection and closes the dialog without changing any atoms.
    /// </summary>
    public void CancelDelete()
    {
        ClearSelection();
        CloseDeleteDialog();
    }

    public void CancelBondEdit()
    {
        ClearSelection();
    }

    /// <summary>
    /// Places the panel 70 pixels above the atom's screen point; if the atom is behind the camera,
    /// the panel stays where it was.
    /// </summary>
    private void ShowDeleteConfirmation(int index)
    {
        _targetDeleteIndex = index;
        if (deleteConfirmText != null)
        {
            string name = elements[atoms[index].elementIndex].name;
            deleteConfirmText.text = $"{name}原子を削除しますか？";
        }

        _isShowingDialog = true;
        if (deleteConfirmPanel != null)
        {
            deleteConfirmPanel.SetActive(true);
            // 原子の位置にUIを追従させる
            Vector3 worldPos = _modelMatrix.MultiplyPoint3x4(atoms[index].position);
            Vector3 screenPos = _cam.WorldToScreenPoint(worldPos);
            if (screenPos.z > 0)
            {
                deleteConfirmPanel.transform.position = new Vector3(screenPos.x, screenPos.y + 70, 0);
            }
        }
    }

    private void CloseDeleteDialog()
    {
        _isShowingDialog = false;
        _targetDeleteIndex = -1;
        if (deleteConfirmPanel != null) deleteConfirmPanel.SetActive(false);
    }
    
    /// <summary>
    /// Offers only the orders both atoms can still hold once this bond is excluded. Example: a C
    /// with this double bond plus two single bonds has 4 − 2 = 2 bond orders elsewhere and 4 − 2 =
    /// 2 free; an O with only this bond has 2 − 0 = 2 free, so orders 1 and 2 are shown.
    /// </summary>
    void ShowBondEditUI(int index)
    {
        if (bondEditPanel == null || editBondOrderButtons == null) return;
        
        var b = bonds[index];
        string nameA = elements[atoms[b.atomAIndex].elementIndex].name;
        string nameB = elements[atoms[b.atomBIndex].elementIndex].name;
        if (bondEditText != null) bondEditText.text = $"{nameA}-{nameB} 結合の編集";

        // 選択中の結合を除いた空き結合手を計算
        int otherBondsA = GetCurrentBondCount(b.atomAIndex) - b.bondOrder;
        int otherBondsB = GetCurrentBondCount(b.atomBIndex) - b.bondOrder;
        int freeA = elements[atoms[b.atomAIndex].elementIndex].maxBonds - otherBondsA;
        int freeB = elements[atoms[b.atomBIndex].elementIndex].maxBonds - otherBondsB;
        int maxPossibleOrder = Mathf.Min(3, Mathf.Min(freeA, freeB));

        for (int i = 0; i < editBondOrderButtons.Length; i++)
        {
            if (editBondOrderButtons[i] != null)
            {
                int order = i + 1;
                bool shouldShow = order <= maxPossibleOrder;
                editBondOrderButtons[i].gameObject.SetActive(shouldShow);
                if (shouldShow)
                {
                    // Old listeners are removed so reopening does not stack handlers. order is a
                    // fresh local on each pass, so each closure keeps its own value.
                    editBondOrderButtons[i].onClick.RemoveAllListeners();
                    editBondOrderButtons[i].onClick.AddListener(() => ChangeBondOrder(order));
                }
            }
        }

        _isShowingDialog = true;
        bondEditPanel.SetActive(true);
        
        // Takes the midpoint in model space and then transforms it, which equals the midpoint of
        // the transformed ends.
        Vector3 worldCenter = (atoms[b.atomAIndex].position + atoms[b.atomBIndex].position) * 0.5f;
        Vector3 screenPos = _cam.WorldToScreenPoint(_modelMatrix.MultiplyPoint3x4(worldCenter));
        if (screenPos.z > 0)
        {
            bondEditPanel.transform.position = new Vector3(screenPos.x, screenPos.y + 70, 0);
        }
    }

    // v0.14.9/12: 結合次数を変更
    public void ChangeBondOrder(int newOrder)
    {
        // The allowed orders come from which buttons ShowBondEditUI left visible; this method only
        // checks that the selection is still in range.
        if (_selectedBondIndex != -1 && _selectedBondIndex < bonds.Count)
        {
            bonds[_selectedBondIndex].bondOrder = newOrder;
            _isEquilibrating = true; // v0.14.13: 変更後に物理演算を再開
        }
        ClearSelection();
    }

    /// <summary>
    /// v0.14.2から継承：到達距離に配置された原子にラベルを追従させる。
    /// 配置後はQuadの回転を無視し、画面向きに固定する (v0.14.3/4)
    /// </summary>
    void UpdateLabels()
    {
        // Keeps one label per atom, matched by index. Missing labels are instantiated and surplus
        // ones destroyed from the end, so after a delete the labels simply take on the texts of
        // the shifted atoms.
        if (_cam == null || atoms == null || labelPrefab == null) return;

        // 不足分追加
        while (_labels.Count < atoms.Count)
        {
            var go = Instantiate(labelPrefab, transform);
            _labels.Add(go.GetComponent<TextMeshPro>());
        }
        // v0.14.4: 超過分削除 (削除後はDestroyImmediateで同期削除)
        while (_labels.Count > atoms.Count)
        {
            var go = _labels[_labels.Count - 1].gameObject;
            if (Application.isPlaying) Destroy(go); else DestroyImmediate(go);
            _labels.RemoveAt(_labels.Count - 1);
        }

        for (int i = 0; i < atoms.Count; i++)
        {
            if (_labels[i] == null) continue;
            _labels[i].text = elements[atoms[i].elementIndex].name;
            // v0.16.15: 文字色の動的反転 
            _labels[i].color = (i == _selectedAtomIndex) ? new Color(1, 1, 1, 1) : new Color(0, 0, 0, 1);
            Vector3 worldPos = _modelMatrix.MultiplyPoint3x4(atoms[i].position);
            // At quadDist − 0.2, labels sit 0.05 nearer the camera than bond lines, so text draws
            // over lines.
            _labels[i].transform.position = new Vector3(worldPos.x, worldPos.y, transform.position.z + quadDist - 0.2f);
            
            // 表示の向きをカメラ正面に固定 (Quadの回転を相殺)
            _labels[i].transform.localScale = Vector3.one * (_cam.orthographicSize * 0.2f * _modelScale);
            // Scale tracks zoom: 2.5 × 0.2 × 0.6 = 0.3 at the default scale.
            _labels[i].transform.rotation = Quaternion.identity;
        }
    }

    /// <summary>
    /// Relaxes the molecule with a force model. It applies bond springs, per-atom angle and
    /// planarity terms, repulsion between unbonded pairs and twist on multiple bonds, then damping,
    /// removal of drift and spin, and integration. It does nothing with fewer than two atoms,
    /// during a drag or button rotation, while the new-bond menu is open, or until something sets
    /// _isEquilibrating.
    /// </summary>
    void ApplyEquilibrium(float timeStep)
    {
        bool isButtonRotating = _isRotatingLeft || _isRotatingRight || _isRotatingUp || _isRotatingDown;
        if (atoms.Count < 2 || _draggingIndex != -1 || _isEquilibrating == false || isButtonRotating || _isBondGuiActive)
            return;

        // v0.18.4: Adaptive Sub-stepping for Smoothness
        int subSteps = _isVibrating ? 1 : 4;
        // Example: a 0.0333 s step splits into four sub-steps of about 0.0083 s, while vibrating
        // uses one sub-step of 0.0333 s. Steps longer than 0.05 s are cut to 0.05.
        float subDT = Mathf.Min(timeStep, 0.05f) / subSteps;

        for (int subStep = 0; subStep < subSteps; subStep++)
        {
            // Forces and adjacency are rebuilt every sub-step because positions have moved.
            Vector3[] forces = new Vector3[atoms.Count];
            List<int>[] connected = new List<int>[atoms.Count];
            int bondedAtomCount = 0;

            for (int i = 0; i < atoms.Count; i++)
            {
                connected[i] = GetConnectedAtomIndices(i);
                if (connected[i].Count > 0) bondedAtomCount++;

                if (connected[i].Count > 0)
                {
                    AtomData atomA = atoms[i];
                    ElementData dataA = elements[atomA.elementIndex];
                    int bondsA = GetCurrentBondCount(i);
                    int extraBondsA = Mathf.Max(0, bondsA - dataA.maxBonds);
                    // Hypervalent atoms: every two bonds beyond maxBonds consume one lone pair,
                    // e.g. S at 8 bonds vs maxBonds 6 has 2 extra, using (2+1)/2 = 1 lone pair.
                    int usedLonePairsA = (extraBondsA + 1) / 2;
                    int mobileLonePairsA = Mathf.Max(0, dataA.lonePairs - usedLonePairsA);
                    // Counts neighbours plus the lone pairs not used up. Example: O with two
                    // single bonds has 2 + 2 = 4, so its pair angle aims at the tetrahedral value.
                    int stericNumberA = connected[i].Count + mobileLonePairsA;

                    foreach (int nIdx in connected[i])
                    {
                        // Each bond is handled once, from its higher-index atom, with equal and
                        // opposite forces.
                        if (i > nIdx)
                        {
                            Vector3 vec = atoms[nIdx].position - atoms[i].position;
                            // A floor of 0.1 keeps the spring term bounded when atoms nearly
                            // coincide.
                            float dist = Mathf.Max(vec.magnitude, 0.1f);
                            float chemicalBondDist = dataA.covalentRadius + elements[atoms[nIdx].elementIndex].covalentRadius;
                            BondData b = bonds.Find(x => (x.atomAIndex == i && x.atomBIndex == nIdx) || (x.atomBIndex == i && x.atomAIndex == nIdx));
                            // Double bonds rest at 85% and triple bonds at 75% of the summed
                            // radii. Example C=O: (0.77 + 0.73) × 0.85 = 1.275.
                            float targetDist = chemicalBondDist * (b.bondOrder == 2 ? 0.85f : (b.bondOrder == 3 ? 0.75f : 1.0f));
                            // Stiffness is 200. When dist exceeds targetDist the factor turns
                            // negative and the force on nIdx points back toward atom i, pulling
                            // the two together.
                            Vector3 bondForce = vec.normalized * (targetDist - dist) * 200f;
                            forces[nIdx] += bondForce;
                            forces[i] -= bondForce;
                        }
                    }

                    if (connected[i].Count >= 2)
                    {
                        // Atoms with five or more domains get a softer angle term.
                        float rigidity = (stericNumberA >= 5) ? 40f : 80f;
                        for (int n1 = 0; n1 < connected[i].Count; n1++)
                        {
                            for (int n2 = n1 + 1; n2 < connected[i].Count; n2++)
                            {
                                int v1 = connected[i][n1];
                                int v2 = connected[i][n2];
                                Vector3 d1 = (atoms[v1].position - atoms[i].position).normalized;
                                Vector3 d2 = (atoms[v2].position - atoms[i].position).normalized;
                                // Holds the cosine of the angle, clamped for Acos; it is compared
                                // to -0.8 below before conversion.
                                float currentAngle = Mathf.Clamp(Vector3.Dot(d1, d2), -1f, 1f);
                                float idealAngle;
                                // Ideal angles in radians: 2 domains give π (180°), 3 give
                                // 2.0943952 (120°) and 4 give 1.9111356 (about 109.47°). Five or
                                // more aim at 180° for pairs already nearly opposite (cosine below
                                // -0.8) and 90° otherwise.
                                if (stericNumberA == 2) idealAngle = Mathf.PI;
                                else if (stericNumberA == 3) idealAngle = 2.0943952f;
                                else if (stericNumberA == 4) idealAngle = 1.9111356f;
                                else if (stericNumberA >= 5) idealAngle = currentAngle < -0.8f ? Mathf.PI : Mathf.PI/2f;
                                else idealAngle = 1.9111356f;
                                float angleDiff = Mathf.Acos(currentAngle) - idealAngle;
                                if (Mathf.Abs(angleDiff) < 0.5f * Mathf.Deg2Rad) continue;
                                // Normal to the plane of the two bonds; when they are collinear
                                // the cross product vanishes and world up is used instead.
                                Vector3 rotAxis = Vector3.Cross(d1, d2).normalized;
                                if (rotAxis.sqrMagnitude < 0.001f) rotAxis = Vector3.up;
                                // Cross(axis, d1) points from d1 toward d2 and Cross(d2, axis)
                                // points from d2 toward d1. A negative angleDiff (angle too small)
                                // therefore pushes the neighbours apart, and a positive one draws
                                // them together. Each push is capped at 35, and the centre atom
                                // gets no reaction here.
                                forces[v1] += Vector3.ClampMagnitude(Vector3.Cross(rotAxis, d1).normalized * angleDiff * rigidity, 35f);
                                forces[v2] += Vector3.ClampMagnitude(Vector3.Cross(d2, rotAxis).normalized * angleDiff * rigidity, 35f);
                            }
                        }

                        // With exactly three neighbours and no free lone pair, the centre is
                        // pulled into the plane of its neighbours with stiffness 120, and each
                        // neighbour takes a third of the opposite force.
                        if (connected[i].Count == 3 && stericNumberA == 3)
                        {
                            int b1 = connected[i][0];
                            int b2 = connected[i][1];
                            int b3 = connected[i][2];
                            Vector3 p1 = atoms[b1].position;
                            Vector3 p2 = atoms[b2].position;
                            Vector3 p3 = atoms[b3].position;
                            Vector3 centerPos = atoms[i].position;
                            Vector3 normal = Vector3.Cross((p2 - p1).normalized, (p3 - p1).normalized);
                            if (normal.sqrMagnitude > 0.001f)
                            {
                                normal.Normalize();
                                // Signed distance of the centre from the neighbours' plane;
                                // offsets under 0.005 are left alone.
                                float offset = Vector3.Dot(centerPos - p1, normal);
                                if (Mathf.Abs(offset) > 0.005f)
                                {
                                    Vector3 restoringForce = -normal * offset * 120f;
                                    forces[i] += Vector3.ClampMagnitude(restoringForce, 35f);
                                    Vector3 invForce = -restoringForce / 3.0f;
                                    forces[b1] += Vector3.ClampMagnitude(invForce, 35f);
                                    forces[b2] += Vector3.ClampMagnitude(invForce, 35f);
                                    forces[b3] += Vector3.ClampMagnitude(invForce, 35f);
                                }
                            }
                        }
                    }
                }

                // Repulsion covers every unbonded pair once (j > i), including atoms with no bonds
                // at all, and scans the bond list for each pair.
                for (int j = i + 1; j < atoms.Count; j++)
                {
                    if (!IsBonded(i, j))
                    {
                        Vector3 diff = atoms[i].position - atoms[j].position;
                        float dist = diff.magnitude;
                        // The 0.001 floor avoids normalising a zero vector when two atoms
                        // coincide.
                        if (dist < repulsionCutoff && dist > 0.001f)
                        {
                            float safeDist = (elements[atoms[i].elementIndex].covalentRadius + elements[atoms[j].elementIndex].covalentRadius) * repulsionDistanceScale;
                            if (dist < safeDist)
                            {
                                float strength = Mathf.Min(repulsionStrength * (safeDist - dist), maxRepulsionForce);
                                Vector3 pushForce = diff.normalized * strength;
                                forces[i] += pushForce;
                                forces[j] -= pushForce;
                            }
                        }
                    }
                }
            }

            // For double and triple bonds, turns the two ends so the planes of their first other
            // neighbours line up. This is skipped only when both ends pass IsInSixMemberedRing.
            foreach (var b in bonds)
            {
                if (b.bondOrder >= 2)
                {
                    int cIdx = b.atomAIndex, xIdx = b.atomBIndex;
                    if (!IsInSixMemberedRing(cIdx) || !IsInSixMemberedRing(xIdx))
                    {
                        List<int> connC = connected[cIdx].FindAll(idx => idx != xIdx);
                        List<int> connX = connected[xIdx].FindAll(idx => idx != cIdx);
                        if (connC.Count > 0 && connX.Count > 0)
                        {
                            Vector3 bondAxis = (atoms[xIdx].position - atoms[cIdx].position).normalized;
                            // Each normal is perpendicular to the bond axis and to the end's first
                            // other neighbour; a degenerate normal skips the pair.
                            Vector3 normalA = Vector3.Cross(bondAxis, (atoms[connC[0]].position - atoms[cIdx].position).normalized).normalized;
                            Vector3 normalB = Vector3.Cross(bondAxis, (atoms[connX[0]].position - atoms[xIdx].position).normalized).normalized;
                            if (normalA.sqrMagnitude > 0.001f && normalB.sqrMagnitude > 0.001f)
                            {
                                // Normals are compared up to sign, so both cis and trans layouts
                                // count as aligned.
                                if (Vector3.Dot(normalA, normalB) < 0f) normalB = -normalB;
                                // The cross product's length is the sine of the angle between the
                                // planes, so the twist fades as they align; at 30° the torque
                                // length is 100 × 0.5 = 50.
                                Vector3 twistAxis = Vector3.Cross(normalA, normalB);
                                float twistStrength = 100.0f;
                                Vector3 torqueVector = twistAxis * twistStrength;
                                foreach (int idx in connC)
                                {
                                    Vector3 r = atoms[idx].position - atoms[cIdx].position;
                                    Vector3 force = Vector3.Cross(torqueVector, r);
                                    // Each neighbour is pushed around the bond axis with the
                                    // torque's magnitude, capped at 20; the other end gets the
                                    // opposite turn.
                                    if (force.sqrMagnitude > 0.0001f) forces[idx] += Vector3.ClampMagnitude(force.normalized * torqueVector.magnitude, 20.0f);
                                }
                                foreach (int idx in connX)
                                {
                                    Vector3 r = atoms[idx].position - atoms[xIdx].position;
                                    Vector3 force = Vector3.Cross(-torqueVector, r);
                                    if (force.sqrMagnitude > 0.0001f) forces[idx] += Vector3.ClampMagnitude(force.normalized * torqueVector.magnitude, 20.0f);
                                }
                            }
                        }
                    }
                }
            }

            Vector3 centerPosSum = Vector3.zero, centerVelSum = Vector3.zero;
            for (int i = 0; i < atoms.Count; i++)
            {
                // The domain count here uses the element's full lonePairs, not the mobile ones.
                // Example at a 0.0083 s sub-step: exp(-25 × 0.0083) ≈ 0.81, while a slow atom
                // below 0.15 gets exp(-50 × 0.0083) ≈ 0.66, so nearly settled atoms stop faster.
                float dampingExp = (connected[i].Count + elements[atoms[i].elementIndex].lonePairs >= 5) ? -35.0f : -25.0f;
                if (!_isVibrating && atoms[i].velocity.magnitude < 0.15f) dampingExp -= 25.0f;
                atoms[i].velocity *= Mathf.Exp(dampingExp * subDT);
                // Forces act as accelerations on unit masses; speed is then capped at 6.
                atoms[i].velocity += forces[i] * subDT;
                atoms[i].velocity = Vector3.ClampMagnitude(atoms[i].velocity, 6.0f);
                // Only bonded atoms contribute to the centre of mass and its velocity.
                if (connected[i].Count > 0) { centerPosSum += atoms[i].position; centerVelSum += atoms[i].velocity; }
            }

            // Removes the bonded atoms' net drift and net spin, so internal forces reshape the
            // molecule without moving or turning it as a whole.
            if (bondedAtomCount > 0)
            {
                Vector3 centerPosition = centerPosSum / bondedAtomCount;
                Vector3 centerVelocity = centerVelSum / bondedAtomCount;
                Vector3 angularMomentum = Vector3.zero;
                Matrix4x4 inertiaTensor = Matrix4x4.zero;
                for (int i = 0; i < atoms.Count; i++)
                {
                    if (connected[i].Count == 0) continue;
                    Vector3 r = atoms[i].position - centerPosition;
                    angularMomentum += Vector3.Cross(r, atoms[i].velocity);
                    // Inertia tensor about the centre, with unit masses.
                    inertiaTensor[0, 0] += r.y * r.y + r.z * r.z;
                    inertiaTensor[1, 1] += r.x * r.x + r.z * r.z;
                    inertiaTensor[2, 2] += r.x * r.x + r.y * r.y;
                    inertiaTensor[0, 1] -= r.x * r.y; inertiaTensor[1, 0] -= r.x * r.y;
                    inertiaTensor[0, 2] -= r.x * r.z; inertiaTensor[2, 0] -= r.x * r.z;
                    inertiaTensor[1, 2] -= r.y * r.z; inertiaTensor[2, 1] -= r.y * r.z;
                }
                // A 1 in the spare corner makes the 4×4 determinant and inverse act on the 3×3
                // block.
                inertiaTensor[3, 3] = 1.0f;
                // Computes ω = I⁻¹L. It is skipped for a single atom or a singular tensor; for
                // example, atoms all on one line along x leave the x row at zero.
                Vector3 rotationalVelocity = bondedAtomCount > 1 && Mathf.Abs(inertiaTensor.determinant) > 0.000001f ? inertiaTensor.inverse.MultiplyVector(angularMomentum) : Vector3.zero;
                for (int i = 0; i < atoms.Count; i++)
                {
                    if (connected[i].Count > 0)
                    {
                        atoms[i].velocity -= centerVelocity;
                        // Subtracts the rigid-body velocity ω × r at each bonded atom.
                        if (rotationalVelocity != Vector3.zero) atoms[i].velocity -= Vector3.Cross(rotationalVelocity, atoms[i].position - centerPosition);
                    }
                }
            }

            // Unbonded atoms are frozen unless vibrating, and vibration adds a random kick and
            // moves every atom. Otherwise speeds under 0.01 snap to zero and the rest move by
            // velocity × subDT, using the velocity already updated above.
            for (int i = 0; i < atoms.Count; i++)
            {
                if (connected[i].Count == 0 && _draggingIndex != i && !_isVibrating) atoms[i].velocity = Vector3.zero;
                else if (_isVibrating)
                {
                    atoms[i].velocity += UnityEngine.Random.insideUnitSphere * vibrationStrength * subDT;
                    atoms[i].position += atoms[i].velocity * subDT;
                }
                else if (atoms[i].velocity.sqrMagnitude < 0.0001f) atoms[i].velocity = Vector3.zero;
                else atoms[i].position += atoms[i].velocity * subDT;
            }
        }
    }

    /// <summary>
    /// Walks six bonds out from startIdx, skipping at each step the atom visited two steps earlier,
    /// and returns true as soon as the sixth neighbour list contains startIdx. Each level rescans
    /// the bond list, so the cost multiplies by the neighbour count at every level.
    /// </summary>
    bool IsInSixMemberedRing(int startIdx)
    {
        var n1 = GetConnectedAtomIndices(startIdx);
        foreach (var i in n1) {
            var n2 = GetConnectedAtomIndices(i);
            foreach (var j in n2) {
                if (j != startIdx) {
                    var n3 = GetConnectedAtomIndices(j);
                    foreach (var k in n3) {
                        if (k != i) {
                            var n4 = GetConnectedAtomIndices(k);
                            foreach (var l in n4) {
                                if (l != j) {
                                    var n5 = GetConnectedAtomIndices(l);
                                    foreach (var m in n5) {
                                        if (m != k) {
                                            var n6 = GetConnectedAtomIndices(m);
                                            foreach (var o in n6) {
                                                if (o == startIdx) return true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Linear scan of bonds that accepts either atom order.
    /// </summary>
    bool IsBonded(int atomA, int atomB)
    {
        foreach (var b in bonds)
        {
            if ((b.atomAIndex == atomA && b.atomBIndex == atomB) ||
                (b.atomBIndex == atomA && b.atomAIndex == atomB))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Stretches the quad over the whole orthographic view: height 2 × 2.5 = 5 and width 5 × aspect
    /// (about 8.89 at 16:9), placed quadDist ahead of the camera.
    /// </summary>
    void UpdateQuadTransform()
    {
        if (_displayQuad == null) return;
        float height = _cam.orthographicSize * 2.0f;
        float width = height * _cam.aspect;
        _displayQuad.transform.localScale = new Vector3(width, height, 1f);
        _displayQuad.transform.localPosition = new Vector3(0, 0, quadDist);
    }

    /// <summary>
    /// Reuses an existing child named DisplayQuad so re-enabling does not stack quads, and a new
    /// quad loses its MeshCollider. The renderer's shared material is reset to orbitalMaterial.
    /// </summary>
    void SetupQuad()
    {
        Transform existingQuad = transform.Find("DisplayQuad");
        if (existingQuad != null)
        {
            _displayQuad = existingQuad.gameObject;
        }
        else
        {
            _displayQuad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            _displayQuad.name = "DisplayQuad";
            _displayQuad.transform.SetParent(transform);
            if (Application.isPlaying) Destroy(_displayQuad.GetComponent<MeshCollider>());
            else DestroyImmediate(_displayQuad.GetComponent<MeshCollider>());
        }
        _quadRenderer = _displayQuad.GetComponent<MeshRenderer>();
        // v0.16.20: HybridレンダリングのためスワップではなくsharedMaterialを更新
        _quadRenderer.sharedMaterial = orbitalMaterial;
    }

    /// <summary>
    /// Places the atom 65% of the way toward the view's top-right corner, mapped back through the
    /// inverse model matrix so it appears there whatever the rotation or zoom. Example: size 2.5
    /// and aspect 16:9 give world (2.89, 1.63, 0). idx must be a valid index into elements.
    /// </summary>
    public void AddAtom(int idx)
    {
        Vector3 center = _modelMatrix.inverse.MultiplyPoint3x4(new Vector3(_cam.orthographicSize * _cam.aspect * 0.65f, _cam.orthographicSize * 0.65f, 0f));
        atoms.Add(new AtomData { position = center, elementIndex = idx, velocity = Vector3.zero });
        _isEquilibrating = true;
    }
    public void ToggleSolidMode()
    {
        isSolidMode = !isSolidMode;
    }

    /// <summary>
    /// The first label's active state decides the new state for all labels, so mixed states become
    /// uniform.
    /// </summary>
    public void ToggleLabels()
    {
        if (_labels.Count > 0) // 既存のラベルが1つでもあれば判定
        {
            // 最初のラベルの状態を反転させて全体に適用
            bool nextState = !_labels[0].gameObject.activeSelf;
            foreach (var label in _labels)
            {
                label.gameObject.SetActive(nextState);
            }
        }
    }
    // v0.16.9: 視点をリセットし、重心を(0,0,0)に戻す
    public void CenterMolecule()
    {
        // 座標原点へのリセット
        _currentRotation = Quaternion.identity;
        // The view reset happens even with no atoms. The plain average of the positions is then
        // moved to the origin: atoms at (0,0,0) and (2,0,0) end at (-1,0,0) and (1,0,0).
        _modelScale = 0.6f;

        if (atoms == null || atoms.Count == 0) return;

        // 1. 重心を計算
        Vector3 comSum = Vector3.zero;
        foreach (var atom in atoms) comSum += atom.position;
        Vector3 comAverage = comSum / atoms.Count;
        
        // 2. 全原子の座標を重心が(0,0,0)になるように移動
        for (int i = 0; i < atoms.Count; i++)
        {
            atoms[i].position -= comAverage;
            atoms[i].velocity = Vector3.zero; 
        }

        _isEquilibrating = true;
    }

    /// <summary>
    /// Locks interaction only when the confirm panel exists; without it nothing happens.
    /// </summary>
    public void RequestClearAll()
    {
        if (clearConfirmPanel != null)
        {
            _isShowingDialog = true;
            clearConfirmPanel.SetActive(true);
        }
    }

    /// <summary>
    /// Order matters. Data and indices are reset first; CenterMolecule then resets rotation and
    /// zoom and returns early on the empty list, leaving physics off; CancelClear finally releases
    /// the dialog lock. UpdateLabels removes the labels on the next frame.
    /// </summary>
    public void ExecuteClearAll()
    {
        atoms.Clear();
        bonds.Clear();
        foreach (var line in _linePool) line.enabled = false;
        HideBondUI();
        _potentialPartnerIndex = -1;
        _isEquilibrating = false; // v0.17.13: Clear state
        _draggingIndex = -1;
        _lastDraggedIndex = -1;
        _targetDeleteIndex = -1;
        _currentFileName = ""; 
        UpdateFileNameDisplay(); 
        CenterMolecule(); // v0.17.13: Re-center for template utility
        CancelClear();
    }

    public void CancelClear()
    {
        _isShowingDialog = false;
        if (clearConfirmPanel != null) clearConfirmPanel.SetActive(false);
    }

    /// <summary>
    /// Bonds and guides share one switch; lines are hidden at once rather than on the next frame.
    /// </summary>
    public void ToggleBonds()
    {
        _showBonds = !_showBonds; // 共通フラグを反転
        _showGuides = _showBonds; // v0.18.2: 共通フラグに結合線とガイド線の表示を同期
        
        if (!_showBonds)
        {
            foreach (var line in _linePool) line.enabled = false;
            foreach (var line in _guideLinePool) line.enabled = false; // v0.18.2: ガイド線も即座に消去
        }
    }

    // v0.16.3: 結合ガイド線の更新
    void UpdateGuidanceLines()
    {
        // Draws short stubs for unused valence. For each atom with free capacity, it picks the
        // ideal direction set for neighbours + lone pairs + free capacity and draws up to
        // freeHands stubs along directions that no existing bond is near. Example: C with one
        // single bond has 3 free and 1 + 0 + 3 = 4 tetrahedral directions, giving up to three
        // stubs.
        if (guideLinePrefab == null || !_showGuides)
        {
            foreach (var line in _guideLinePool) if (line != null) line.enabled = false;
            return;
        }

        int segmentCount = 0;
        for (int i = 0; i < atoms.Count; i++)
        {
            // Free capacity counts bond orders, while connectedCount counts neighbours: C with one
            // double bond has 2 free and 1 neighbour, giving 3 trigonal directions.
            int freeHands = elements[atoms[i].elementIndex].maxBonds - GetCurrentBondCount(i);
            if (freeHands <= 0) continue;

            int connectedCount = GetConnectedAtomIndices(i).Count;
            int lonePairs = elements[atoms[i].elementIndex].lonePairs;
            int totalCount = connectedCount + lonePairs + freeHands;

            // Counts of 7 or above 8 get an empty set and draw nothing.
            Vector3[] vectors = GetSymmetryVectors(totalCount);
            
            Vector3 wA = _modelMatrix.MultiplyPoint3x4(atoms[i].position);
            float r = elements[atoms[i].elementIndex].covalentRadius * _modelScale;

            int drawnHands = 0;
            foreach (var localVec in vectors)
            {
                if (drawnHands >= freeHands) break;
                // Directions are fixed in model space, not fitted to existing bonds, so a stub is
                // skipped only when a bond already lies close to it.
                if (!IsDirectionOccupied(i, localVec, wA))
                {
                    if (segmentCount >= _guideLinePool.Count)
                    {
                        var obj = Instantiate(guideLinePrefab, transform);
                        _guideLinePool.Add(obj.GetComponent<LineRenderer>());
                    }
                    var line = _guideLinePool[segmentCount];
                    line.enabled = true;
                    Vector3 worldDir = _modelMatrix.MultiplyVector(localVec).normalized;
                    // Each stub runs from 0.6 of the scaled radius out to 0.4 × scale past the
                    // radius.
                    line.SetPosition(0, wA + worldDir * (r * 0.6f));
                    line.SetPosition(1, wA + worldDir * (r + (0.4f * _modelScale)));
                    line.startWidth = line.endWidth = 0.04f * _modelScale;
                    segmentCount++; 
                    drawnHands++;
                }
            }
        }

        // Pool entries beyond this frame's count are turned off.
        for (int i = segmentCount; i < _guideLinePool.Count; i++)
        {
            if (_guideLinePool[i] != null) _guideLinePool[i].enabled = false;
        }
    }

    /// <summary>
    /// Sums bond orders, not neighbours: C with one double and two single bonds gives 4.
    /// </summary>
    int GetCurrentBondCount(int idx)
    {
        int count = 0;
        foreach (var b in bonds)
        {
            if (b.atomAIndex == idx || b.atomBIndex == idx) count += b.bondOrder;
        }
        return count;
    }

    /// <summary>
    /// A dot product above 0.8 means within about 36.9° of an existing bond. Both directions pass
    /// through the same matrix, and normalising removes the uniform scale.
    /// </summary>
    bool IsDirectionOccupied(int idx, Vector3 lDir, Vector3 wAPos)
    {
        foreach (var b in bonds)
        {
            int other = (b.atomAIndex == idx) ? b.atomBIndex : (b.atomBIndex == idx) ? b.atomAIndex : -1;
            if (other != -1)
            {
                Vector3 actualBondDir = (_modelMatrix.MultiplyPoint3x4(atoms[other].position) - wAPos).normalized;
                Vector3 targetHandDir = _modelMatrix.MultiplyVector(lDir).normalized;
                if (Vector3.Dot(actualBondDir, targetHandDir) > 0.8f) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Fixed model-space sets by count: one direction, an opposite pair, three in the xy plane 120°
    /// apart, a tetrahedron, a trigonal bipyramid, an octahedron, and cube corners for 8. Any other
    /// count returns an empty array.
    /// </summary>
    Vector3[] GetSymmetryVectors(int c)
    {
        if (c == 1) return new Vector3[] { Vector3.right };
        if (c == 2) return new Vector3[] { Vector3.up, Vector3.down };
        if (c == 3) return new Vector3[] { new Vector3(0, 1, 0), new Vector3(0.866f, -0.5f, 0), new Vector3(-0.866f, -0.5f, 0) };
        if (c == 4) return new Vector3[] { new Vector3(0, 1, 0), new Vector3(0.943f, -0.333f, 0), new Vector3(-0.471f, -0.333f, 0.816f), new Vector3(-0.471f, -0.333f, -0.816f) };
        if (c == 5) return new Vector3[] { new Vector3(0,1,0), new Vector3(0,-1,0), new Vector3(1,0,0), new Vector3(-0.5f,0,0.866f), new Vector3(-0.5f,0,-0.866f) };
        if (c == 6) return new Vector3[] { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
        if (c == 8) return new Vector3[] { new Vector3(1, 1, 1).normalized, new Vector3(-1, 1, 1).normalized, new Vector3(1, -1, 1).normalized, new Vector3(-1, -1, 1).normalized, new Vector3(1, 1, -1).normalized, new Vector3(-1, 1, -1).normalized, new Vector3(1, -1, -1).normalized, new Vector3(-1, -1, -1).normalized };
        return new Vector3[0];
    }

    /// <summary>
    /// Looks for an atom lying along the camera ray through the dragged atom, i.e. one the dragged
    /// atom is placed over on screen. A cosine above 0.995 puts the candidate within about a tenth
    /// of its distance from the ray origin. Both atoms need spare capacity and must not already be
    /// bonded; the best-aligned candidate wins, and the menu is shown or hidden on every held
    /// frame.
    /// </summary>
    void CheckPotentialBond(int dIdx)
    {
        _potentialPartnerIndex = -1;
        float bestAlignment = -1.0f;
        Vector3 worldPos = _modelMatrix.MultiplyPoint3x4(atoms[dIdx].position);
        Vector3 screenPos = _cam.WorldToScreenPoint(worldPos);
        Ray cameraRay = _cam.ScreenPointToRay(screenPos);

        for (int i = 0; i < atoms.Count; i++)
        {
            if (i == dIdx) continue;
            float alignment = Vector3.Dot(cameraRay.direction, (_modelMatrix.MultiplyPoint3x4(atoms[i].position) - cameraRay.origin).normalized);
            if (alignment > 0.995f)
            {
                bool alreadyBonded = bonds.Exists(b => (b.atomAIndex == dIdx && b.atomBIndex == i) || (b.atomAIndex == i && b.atomBIndex == dIdx));
                if (!alreadyBonded && GetCurrentBondCount(dIdx) < elements[atoms[dIdx].elementIndex].maxBonds && GetCurrentBondCount(i) < elements[atoms[i].elementIndex].maxBonds)
                {
                    if (alignment > bestAlignment) { bestAlignment = alignment; _potentialPartnerIndex = i; }
                }
            }
        }
        if (_potentialPartnerIndex != -1) ShowBondUI(dIdx, _potentialPartnerIndex);
        else HideBondUI();
    }

    /// <summary>
    /// Freezes both atoms, sets the dialog lock and the bond-menu flag, and shows orders up to
    /// min(3, free capacity of either atom); the panel sits at the bond midpoint on screen. With
    /// fewer than three buttons the menu is not shown.
    /// </summary>
    void ShowBondUI(int a, int b)
    {
        if (bondSelectPanel == null || newBondOrderButtons == null || newBondOrderButtons.Length < 3) return;
        atoms[a].velocity = Vector3.zero; atoms[b].velocity = Vector3.zero;
        _isShowingDialog = true;
        int maxAllowedOrder = Mathf.Min(3, Mathf.Min(elements[atoms[a].elementIndex].maxBonds - GetCurrentBondCount(a), elements[atoms[b].elementIndex].maxBonds - GetCurrentBondCount(b)));
        for (int o = 0; o < newBondOrderButtons.Length; o++)
        {
            if (newBondOrderButtons[o] != null)
            {
                bool isShow = (o + 1 <= maxAllowedOrder);
                newBondOrderButtons[o].gameObject.SetActive(isShow);
            }
        }
        _isBondGuiActive = true; // v0.15.9: フラグ設定
        bondSelectPanel.SetActive(true);
        Vector3 mid = (atoms[a].position + atoms[b].position) * 0.5f;
        Vector3 screenPos = _cam.WorldToScreenPoint(_modelMatrix.MultiplyPoint3x4(mid));
        if (screenPos.z > 0) bondSelectPanel.transform.position = new Vector3(screenPos.x, screenPos.y, 0);
    }

    /// <summary>
    /// After release, the dragged atom comes from _lastDraggedIndex; the order o is whichever
    /// button was pressed among those ShowBondUI left visible.
    /// </summary>
    public void SelectBondOrder(int o)
    {
        if ((_draggingIndex != -1 || _lastDraggedIndex != -1) && _potentialPartnerIndex != -1) // v0.15.11: 修正
        {
            int atomA = (_draggingIndex != -1) ? _draggingIndex : _lastDraggedIndex;
            if (atomA != -1)
            {
                bonds.Add(new BondData(atomA, _potentialPartnerIndex, o));
            }
        }
        HideBondUI();
    }

    /// <summary>
    /// Also releases the shared dialog lock.
    /// </summary>
    public void HideBondUI()
    {
        _isBondGuiActive = false;
        _isShowingDialog = false;
        if (bondSelectPanel != null) bondSelectPanel.SetActive(false);
    }

    // v0.17.22: Enhanced Vibration Control
    public void StartVibration()
    {
        // Forces physics on with one sub-step and random kicks; Update keeps low-resolution
        // rendering while this is set.
        _isVibrating = true;
        _isEquilibrating = true; // Force physics wakeup
    }

    public void StopVibration()
    {
        // Physics stays enabled, so the molecule settles after the shaking stops.
        _isVibrating = false;
    }

    // v0.15.3/13: FFXIVスタイルのレンダリング最適化 (v0.16.20: ハイブリッド最適化)
    void RenderLowRes()
    {
        // Width and height are the screen size times downscaleFactor, at least 1 pixel each. The
        // texture is rebuilt only when that size changes, as half-float ARGB with a 16-bit depth
        // buffer and bilinear filtering for the upscale.
        int width = Mathf.Max(1, (int)(Screen.width * downscaleFactor));
        int height = Mathf.Max(1, (int)(Screen.height * downscaleFactor));

        if (_lowResRT == null || _lowResRT.width != width || _lowResRT.height != height)
        {
            if (_lowResRT != null)
            {
                _lowResRT.Release();
                if (Application.isPlaying) Destroy(_lowResRT); else DestroyImmediate(_lowResRT);
            }
            _lowResRT = new RenderTexture(width, height, 16, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
            _lowResRT.filterMode = FilterMode.Bilinear; // v0.16.24: Point to Bilinear (FFXIV-style smoothness)
            _lowResRT.Create();
        }

        // v0.16.20: 描画時のみ透明マテリアルに切り替え
        if (lowResMaterial != null)
        {
            // Sets lowResMaterial to a transparent surface with One / OneMinusSrcAlpha blending,
            // no depth writes and the transparent queue, then shows the render texture as its main
            // texture on the quad.
            lowResMaterial.SetFloat("_Surface", 1); 
            lowResMaterial.SetFloat("_Blend", 1); // Alpha blend
            lowResMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            lowResMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            lowResMaterial.SetInt("_ZWrite", 0);
            lowResMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            
            _quadRenderer.sharedMaterial = lowResMaterial;
            lowResMaterial.mainTexture = _lowResRT;
        }

        // Parameters go to orbitalMaterial itself because the Blit below draws with it, so they
        // must be set before it.
        UpdateShaderParametersForRT(_lowResRT);

        RenderTexture.active = _lowResRT;
        // Clears colour and depth to transparent black so the previous frame does not show
        // through.
        GL.Clear(true, true, new Color(0,0,0,0));
        RenderTexture.active = null;

        // With a null source, pass 0 of the material fills the whole low-resolution texture, which
        // the quad then stretches over the view.
        Graphics.Blit(null, _lowResRT, orbitalMaterial, 0);
        UpdateQuadTransform();
    }

    void RenderFullRes()
    {
        // Ensure main material is active when not in low-res mode
        if (_quadRenderer.sharedMaterial != orbitalMaterial)
        {
            // Swapping back frees the render texture, and the next low-resolution frame builds a
            // new one. The swap must come before UpdateShaderParameters, which writes to the
            // quad's shared material.
            _quadRenderer.sharedMaterial = orbitalMaterial;
            if (_lowResRT != null)
            {
                _lowResRT.Release();
                if (Application.isPlaying) Destroy(_lowResRT); else DestroyImmediate(_lowResRT);
                _lowResRT = null;
            }
        }
        UpdateShaderParameters();
        UpdateQuadTransform();
    }

    // v0.15.3: 低解像度RTへのBlit用にシェーダーパラメータを設定
    void UpdateShaderParametersForRT(RenderTexture rt)
    {
        // Mirrors UpdateShaderParameters but always writes to orbitalMaterial, so a property added
        // to one must be added to the other. rt is only checked for null.
        if (_quadRenderer == null || orbitalMaterial == null || rt == null) return;
        Material mat = orbitalMaterial;
        
        float stableStepSize = 20.0f / Mathf.Max(stepCount, 1);
        mat.SetFloat("_StepCount", stepCount);
        mat.SetFloat("_StepSize", stableStepSize);

        // Shader side optimization: use shared variables
        mat.SetMatrix("_WorldToLocal", _modelMatrix.inverse);
        mat.SetVector("_CamForward", transform.forward);
        mat.SetVector("_CamUp", transform.up);
        mat.SetVector("_CamRight", transform.right);
        mat.SetFloat("_AspectRatio", _cam.aspect);
        mat.SetColor("_BaseColor", baseColor);
        mat.SetFloat("_Multiplier", multiplier);
        mat.SetFloat("_Sharpness", sharpness);
        mat.SetFloat("_Alpha", alpha);
        mat.SetInt("_IsSolidMode", isSolidMode ? 1 : 0);
        mat.SetFloat("_SelectedAtomIdx", _selectedAtomIndex);

        Vector3 observerDir = new Vector3(1, 1, -1).normalized; 
        Vector3 lightDirLocal = _modelMatrix.inverse.MultiplyVector(observerDir).normalized;
        mat.SetVector("_LightDir", lightDirLocal);
        
        int count = Mathf.Min(atoms.Count, _atomPosArray.Length);
        for (int i = 0; i < count; i++)
        {
            _atomPosArray[i] = new Vector4(atoms[i].position.x, atoms[i].position.y, atoms[i].position.z, elements[atoms[i].elementIndex].covalentRadius);
            _atomColorArray[i] = elements[atoms[i].elementIndex].color;
        }
        mat.SetVectorArray("_AtomPosArray", _atomPosArray);
        mat.SetVectorArray("_AtomColorArray", _atomColorArray);
        mat.SetFloat("_AtomCount", count);
        mat.SetVector("_CamPos", transform.position);
        mat.SetFloat("_OrthoSize", _cam.orthographicSize);
        mat.SetInt("_IsOrtho", _cam.orthographic ? 1 : 0);
        mat.SetFloat("_FocusDist", quadDist);
    }

    /// <summary>
    /// Builds a new list on each call by scanning all bonds; a pair bonded twice would appear
    /// twice.
    /// </summary>
    private List<int> GetConnectedAtomIndices(int atomIdx)
    {
        List<int> connected = new List<int>();
        foreach (var b in bonds)
        {
            if (b.atomAIndex == atomIdx) connected.Add(b.atomBIndex);
            else if (b.atomBIndex == atomIdx) connected.Add(b.atomAIndex);
        }
        return connected;
    }

    /// <summary>
    /// The parent of Application.dataPath plus MolData; in the editor that parent is the project
    /// folder.
    /// </summary>
    private string SaveDirectoryPath => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.dataPath), "MolData");

    public void SaveMolecule(string fileName)
    {
        // A name with folder parts or characters that no file name may hold is not saved.
        if (string.IsNullOrEmpty(fileName) || fileName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0) return;
        // JsonUtility cannot write a bare list, so atoms and bonds go into a container; true
        // requests indented output.
        MoleculeContainer container = new MoleculeContainer { savedAtoms = new List<AtomData>(atoms), savedBonds = new List<BondData>(bonds) };
        string json = JsonUtility.ToJson(container, true);
        if (!System.IO.Directory.Exists(SaveDirectoryPath)) System.IO.Directory.CreateDirectory(SaveDirectoryPath);
        // WriteAllText replaces any file of the same name without asking.
        System.IO.File.WriteAllText(System.IO.Path.Combine(SaveDirectoryPath, fileName + ".json"), json);
        _currentFileName = fileName; 
        UpdateFileNameDisplay(); 
        ShowSaveFeedback("保存しました");
    }

    public void LoadMolecule(string fileName)
    {
        // Only files in the save folder are read.
        if (fileName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0) return;
        // A missing file returns before anything changes; otherwise the name and display update
        // before the data is applied.
        string path = System.IO.Path.Combine(SaveDirectoryPath, fileName + ".json");
        if (!System.IO.File.Exists(path)) return;
        _currentFileName = fileName;
        UpdateFileNameDisplay(); 
        ApplyLoadedData(System.IO.File.ReadAllText(path));
    }

    public void SaveMoleculeFromUI()
    {
        // Empty input does nothing; the field is cleared after the call.
        if (saveFileNameInput != null && !string.IsNullOrEmpty(saveFileNameInput.text))
        {
            SaveMolecule(saveFileNameInput.text);
            saveFileNameInput.text = ""; // 保存終了後に空にする
        }
    }

    public void LoadMoleculeFromUI() {
        if (saveFileNameInput != null) LoadMolecule(saveFileNameInput.text);
    }

    public void ToggleLoadPanel()
    {
        if (loadPanel == null) return;
        // The list is rebuilt only when the panel opens.
        bool isTransitioningToOpen = !loadPanel.activeSelf;
        loadPanel.SetActive(isTransitioningToOpen);
        if (isTransitioningToOpen) RefreshFileList();
    }

    public void OpenLoadPanel()
    {
        if (loadPanel != null)
        {
            loadPanel.SetActive(true);
            RefreshFileList();
        }
    }

    private void RefreshFileList()
    {
        // Destroy takes effect at the end of the frame, so old entries remain until then. Files
        // are listed newest first by write time.
        foreach (Transform child in fileListParent) Destroy(child.gameObject);
        if (!System.IO.Directory.Exists(SaveDirectoryPath)) return;
        var dir = new System.IO.DirectoryInfo(SaveDirectoryPath);
        foreach (var file in dir.GetFiles("*.json").OrderByDescending(f => f.LastWriteTime))
        {
            string name = System.IO.Path.GetFileNameWithoutExtension(file.Name);
            GameObject entry = Instantiate(fileButtonPrefab, fileListParent);
            entry.GetComponentInChildren<TMPro.TMP_Text>().text = name;
            // name is declared inside the loop, so each closure loads its own file; loading also
            // closes the panel.
            entry.GetComponent<Button>().onClick.AddListener(() => { LoadMolecule(name); loadPanel.SetActive(false); });
            Button deleteBtn = entry.transform.Find("DeleteButton")?.GetComponent<Button>();
            if (deleteBtn != null) deleteBtn.onClick.AddListener(() => ShowFileDeleteConfirmation(name));
        }
    }

    public void CloseLoadPanel() => loadPanel?.SetActive(false);

    // v0.16.31: ファイル削除確認UI制御
    public void ShowFileDeleteConfirmation(string f) {
        // Stores the name and holds the dialog lock until ExecuteFileDelete or CancelFileDelete.
        if (fileDeleteConfirmPanel == null) return;
        _targetDeleteFileName = f;
        _isShowingDialog = true;
        fileDeleteConfirmPanel.SetActive(true);
    }
    public void ExecuteFileDelete() {
        // A missing file is ignored; the list is rebuilt either way.
        if (string.IsNullOrEmpty(_targetDeleteFileName)) return;
        string p = System.IO.Path.Combine(SaveDirectoryPath, _targetDeleteFileName + ".json");
        if (System.IO.File.Exists(p)) System.IO.File.Delete(p);
        _targetDeleteFileName = null; _isShowingDialog = false;
        if (fileDeleteConfirmPanel != null) fileDeleteConfirmPanel.SetActive(false);
        RefreshFileList();
    }
    public void CancelFileDelete() {
        _isShowingDialog = false;
        _targetDeleteFileName = null;
        if (fileDeleteConfirmPanel != null) fileDeleteConfirmPanel.SetActive(false);
    }
    /// <summary>
    /// StopAllCoroutines cancels a running message so the new one gets a full 1.5 s, but it also
    /// stops every other coroutine on this component.
    /// </summary>
    private void ShowSaveFeedback(string m) { if (saveStatusText == null) return; StopAllCoroutines(); StartCoroutine(ShowMessageCoroutine(m)); }
    private System.Collections.IEnumerator ShowMessageCoroutine(string m) { saveStatusText.text = m; saveStatusText.gameObject.SetActive(true); yield return new WaitForSeconds(1.5f); saveStatusText.gameObject.SetActive(false); }

    /// <summary>
    /// JsonUtility maps JSON keys to these field names and to the AtomData and BondData fields, so
    /// renaming any of them stops old files from loading that data.
    /// </summary>
    [System.Serializable] public class MoleculeContainer { public List<AtomData> savedAtoms; public List<BondData> savedBonds; }
    /// <summary>
    /// Accepts either raw JSON or name|json. Example: "water.json|{...}" sets the name to water and
    /// applies the second piece; without a bar the name becomes Imported.
    /// </summary>
    public void OnFileDataLoaded(string rawData) { 
        if (rawData.Contains("|")) { 
            var parts = rawData.Split('|'); 
            _currentFileName = System.IO.Path.GetFileNameWithoutExtension(parts[0]);
            ApplyLoadedData(parts[1]); 
        } else {
            _currentFileName = "Imported"; 
            ApplyLoadedData(rawData); 
        }
        UpdateFileNameDisplay(); 
        ShowSaveFeedback("読み込み完了"); 
    }
    private void ApplyLoadedData(string json) { 
        // Replaces both lists with copies of the loaded ones and hides the bond lines, then
        // restarts physics and re-centres the molecule and view. Stored elementIndex values must
        // match the current order of elements.
        var data = JsonUtility.FromJson<MoleculeContainer>(json); 
        if (data != null) { 
            atoms.Clear(); bonds.Clear(); 
            foreach (var line in _linePool) if (line != null) line.enabled = false; 
            atoms = new List<AtomData>(data.savedAtoms); 
            bonds = new List<BondData>(data.savedBonds); 
            _isEquilibrating = true; 
            CenterMolecule(); 
        } 
    }
    private void UpdateFileNameDisplay() {
        if (fileNameDisplayText == null) return;
        fileNameDisplayText.text = _currentFileName; // v0.18.1: [] 括弧を削除
    }
}
