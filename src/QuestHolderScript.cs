using System.Collections.Generic;
using Story;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// One quest on the HUD: its name and its objectives, each opening up and folding away.
// `Refresh` reads the quest log and writes the texts; the manager decides when to call it.
public class QuestHolderScript : MonoBehaviour
{
    // Every objective this quest has put on screen
    private class ObjectiveView
    {
        public GameObject Shown;
        public RectTransform Rect;
        public CanvasGroup Group;

        // Its full height
        public float Height;

        // How open it is right now: the height it shows, the fade and the slide of its parts
        public float Open;

        // On its way out: folds away, then is destroyed
        public bool Leaving;

        /// <summary>
        /// Parts are the bar's direct children. PartBase holds their anchored positions at
        /// creation, and the slide is an offset from these.
        /// </summary>
        public RectTransform[] Parts;
        public Vector2[] PartBase;
    }

    /// <summary>
    /// Holds the same ids as _order. An id enters both in Refresh and leaves both in
    /// StepObjectives.
    /// </summary>
    private readonly Dictionary<string, ObjectiveView> _objectives = new();
    private readonly List<string> _order = new(); // in the order they should sit
    /// <summary>
    /// Expired entries are removed in Update, which then asks the manager to recheck.
    /// </summary>
    private readonly Dictionary<string, float> _lingerUntil = new(); // `Time.time` until which a done objective stays shown
    /// <summary>
    /// A scratch list reused by every Refresh.
    /// </summary>
    private readonly List<string> _wanted = new();
    /// <summary>
    /// A buffer reused by GetWorldCorners.
    /// </summary>
    private readonly Vector3[] _corners = new Vector3[4];
    
    // Which edge of the screen quests slide in from and back out to.
    [Header("Quest Motion")]
    [Tooltip("Which edge of the screen quests slide in from and back out to.")]
    public Side enterFrom = Side.Right;
    
    // How quickly the quest glides after its place in the list.
    [Tooltip("How quickly the quest glides after its place in the list.")]
    public float followSpeed = 10f;

    // How quickly it fades in and out.
    [Tooltip("How quickly it fades in and out.")]
    public float fadeSpeed = 4f;
    
    // How quickly an objective opens up or folds away. 1 / this = seconds it takes.
    [Header("Objective Motion")]
    [Tooltip("How quickly an objective opens up or folds away. 1 / this = seconds it takes.")]
    public float objectiveSpeed = 4f;

    // How far an objective's contents slide in from, in canvas units.
    [Tooltip("How far an objective's contents slide in from, in canvas units.")]
    public float objectiveSlide = 30f;
    
    public enum Side : int
    {
        Left, Right
    };

    public TMP_Text questName;
    public Transform objectiveParent;
    public GameObject objectivePrefab;

    private QuestsManager _questsManager;
    private Quest _quest;
    private GameObject _child;
    private RectTransform _slot;
    private RectTransform _visual;
    private CanvasGroup _group;
    private RectTransform _canvas;
    /// <summary>
    /// False until the first LateUpdate has put the visual off-screen.
    /// </summary>
    private bool _placed;
    
    // Being taken away right now
    private bool _removing;

    public Quest Quest => _quest;

    // Any objective shown and not on its way out.
    public bool HasObjectives
    {
        get
        {
            foreach (var objective in _objectives.Values)
                if (!objective.Leaving) return true;
            return false;
        }
    }

    // Takes over whatever the prefab has: the slot (`_slot` - the parent layout sizes and positions
    // it and only that), and the quest itself, which follows the slot from wherever it lives.
    public void Initialize(QuestsManager questsManager, Quest quest)
    {
        _questsManager = questsManager;
        _quest = quest;

        // The prefab's first child is taken as the visual; it is moved out from under the slot
        // below.
        _slot   = (RectTransform)transform;
        _child  = transform.GetChild(0).gameObject;
        _visual = (RectTransform)_child.transform;

        var canvas = GetComponentInParent<Canvas>();
        // The root canvas, so off-screen means past the whole screen even inside nested canvases.
        // Null off a canvas, and then OffScreen returns its input unchanged.
        _canvas = canvas != null ? (RectTransform)canvas.rootCanvas.transform : null;

        if (!_child.TryGetComponent(out _group)) _group = _child.AddComponent<CanvasGroup>();
        _group.alpha = 0f; // fades in over the first frames, once placed, so it doesn't flash

        // off the layout but not out of life - it still follows its slot, so the relayouts around it glide it along
        if (questsManager.questChildrenHolder != null)
            _visual.SetParent(questsManager.questChildrenHolder, true);

        if (questName != null) questName.text = quest.DisplayName;
    }

    // Reads the quest log: shows the objectives still undone plus the done ones still lingering.
    // Bars already on screen stay, new ones are made, the rest fold away.
    public void Refresh()
    {
        // While being removed, the list stays frozen as it slides away.
        if (_quest == null || _removing) return;

        _wanted.Clear();
        foreach (var id in _order)
            if (Lingering(id)) _wanted.Add(id);

        var stage = _quest.GetStage(QuestLog.StageOf(_quest));
        if (stage is not null)
            foreach (var objective in stage.objectives)
                if (objective.Shown && !QuestLog.IsDone(_quest, objective.id) && !_wanted.Contains(objective.id)) _wanted.Add(objective.id);

        // gone - its own slot folds up on the way, then it is removed (`StepObjectives`)
        foreach (var id in _order)
            if (!_wanted.Contains(id)) _objectives[id].Leaving = true;

        // shown - either a bar already on screen, or a new one instantiated from the prefab
        foreach (var id in _wanted)
        {
            if (!_objectives.TryGetValue(id, out var view))
            {
                view = Make();
                _objectives[id] = view;
                _order.Add(id);
            }
            // A bar already folding away is taken back and reopens from its current height.
            view.Leaving = false;
            Write(view.Shown, id);
        }
        
        LayoutRebuilder.ForceRebuildLayoutImmediate(_visual);
    }

    // An objective was just done: keep it on screen, struck through, for `linger` seconds.
    public void MarkDone(string objective, float linger)
    {
        // Only objectives already on screen can linger; an unknown id is ignored.
        if (string.IsNullOrEmpty(objective) || !_objectives.TryGetValue(objective, out var view)) return;
        // Calling this again restarts the linger from now. A linger of 0 or less expires at the
        // next Update.
        _lingerUntil[objective] = Time.time + linger;
        Write(view.Shown, objective);
    }

    // Taken off screen, and destroyed once invisible - `LateUpdate`.
    public void Remove() => _removing = true;

    /// <summary>
    /// Strictly before the deadline: at the exact time it no longer lingers.
    /// </summary>
    private bool Lingering(string id) =>
        _lingerUntil.TryGetValue(id, out var until) && Time.time < until;

    // One more objective's bar, below the earlier ones, starting shut.
    private ObjectiveView Make()
    {
        var go = Instantiate(objectivePrefab, objectiveParent);
        var shown = (RectTransform)go.transform;
        if (!go.TryGetComponent(out CanvasGroup group)) group = go.AddComponent<CanvasGroup>();

        var parts = new RectTransform[shown.childCount];
        var partBase = new Vector2[shown.childCount];
        for (var i = 0; i < shown.childCount; i++)
        {
            parts[i] = shown.GetChild(i) as RectTransform;
            if (parts[i] != null) partBase[i] = parts[i].anchoredPosition;
        }

        var view = new ObjectiveView {
            Shown = go, Rect = shown, Group = group,
            Height = shown.rect.height,

            // the parts and their resting places, for the slide
            Parts = parts, PartBase = partBase,
        };

        // Open starts at 0, so a new bar begins with zero height, invisible, and shifted by the
        // full slide.
        Apply(view);
        return view;
    }

    // How an objective looks at its current amount of opening: its height, its parts slid and faded
    private void Apply(ObjectiveView view)
    {
        // SmoothStep eases both ends: an Open of 0.5 gives 0.5, but an Open of 0.25 gives about
        // 0.16.
        var t = Mathf.SmoothStep(0f, 1f, view.Open);
        // Entering from the right, a shut bar's parts sit 30 units to the right of their place;
        // halfway open (t 0.5) they sit 15 units off.
        var slide = (1f - t) * objectiveSlide * (enterFrom == Side.Left ? -1f : 1f);

        // height and fade open together
        view.Rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, view.Height * t);
        view.Group.alpha = t;
        
        // the parts slide in, coming to rest at their own place
        for (var i = 0; i < view.Parts.Length; i++)
            if (view.Parts[i] != null) view.Parts[i].anchoredPosition = view.PartBase[i] + new Vector2(slide, 0f);
    }

    // The bar's text: the objective, its progress, in italics if optional, struck through once done.
    private void Write(GameObject shown, string id)
    {
        var text = shown.GetComponentInChildren<TMP_Text>(true);
        if (text == null) return;

        var objective = _quest.FindObjective(id, out _);
        // With no objective text, the raw id is shown.
        var body = objective is not null && !string.IsNullOrEmpty(objective.text) ? objective.text : id;
        // Progress is shown only for counted objectives; a required count of 3 reads, for example,
        // "(1/3)".
        if (objective is { required: > 1 })
            body += $" ({QuestLog.ProgressOf(_quest, id)}/{objective.required})";
        if (objective is { optional: true })
            body = "<i>" + body + " (optional)</i>";

        // The strikethrough wraps the italics, so an optional done objective gets both.
        text.text = QuestLog.IsDone(_quest, id) ? "<s>" + body + "</s>" : body;
    }

    private void Update()
    {
        // Nothing is waiting to expire, or the holder is already leaving: skip the scan.
        if (_removing || _lingerUntil.Count == 0) return;

        var changed = false;
        foreach (var pair in _lingerUntil)
            if (!(Time.time < pair.Value)) changed = true;
        if (!changed) return;

        // A copy of the keys, because removing from the dictionary while enumerating it throws.
        foreach (var id in new List<string>(_lingerUntil.Keys))
        {
            if (!(Time.time < _lingerUntil[id])) _lingerUntil.Remove(id);
        }

        // One recheck covers any number of expiries this frame; the refresh it leads to folds the
        // expired bars away.
        _questsManager.Recheck(_quest);
    }
    
    private void LateUpdate() {
        // Both are null until Initialize has run.
        if (_visual == null || _slot == null)  return;
        var dt = Time.deltaTime;

        // When just appearing, start off-screen, past the edge it enters from
        if (!_placed)
        {
            // Rebuild first so the slot has its final position, not where it sat before layout.
            if (_slot.parent is RectTransform parent) LayoutRebuilder.ForceRebuildLayoutImmediate(parent);
            _visual.position = OffScreen(_slot.position);
            _placed = true;
        }
        
        // From here, take the position it must be at - either where the slot is, or far off to the side.
        var target = _removing ? OffScreen(_visual.position) : _slot.position;
        _visual.position = Vector3.Lerp(_visual.position, target, Core.Smooth.Factor(followSpeed, dt));
        
        // Fade fully in or out, basic
        _group.alpha = Mathf.MoveTowards(_group.alpha, _removing ? 0f : 1f, fadeSpeed * dt);

        // advance the objectives first - `Refresh` moved some and deleted none
        StepObjectives(dt);

        // the slot takes the visual's height, or none while leaving
        var want = _removing ? 0f : _visual.rect.height;
        // The size is set only on change, so the layout isn't dirtied every frame. A height of 0
        // while leaving lets the others close up.
        if (!Mathf.Approximately(_slot.rect.height, want))
            _slot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, want);

        // Both objects are destroyed, because the visual no longer lives under the slot.
        if (_removing && _group.alpha <= 0.001f)
        {
            Destroy(_visual.gameObject);
            Destroy(gameObject);
        }
    }
    
    // Eases every objective's `Open` toward where it means to be: full when kept, shut
    // when on its way out - and destroyed for good only once it is shut.
    private void StepObjectives(float dt)
    {
        var changed = false;
        for (var i = _order.Count - 1; i >= 0; i--) // out the back end, so the indices above it don't shift
        {
            var id = _order[i];
            var objective = _objectives[id];
            var target = objective.Leaving ? 0f : 1f;
            // Settled bars are skipped and cause no relayout.
            if (Mathf.Approximately(objective.Open, target)) continue;

            // With an objectiveSpeed of 4, a bar goes from shut to open in 0.25 s.
            objective.Open = Mathf.MoveTowards(objective.Open, target, objectiveSpeed * dt);
            Apply(objective);
            changed = true;

            // Destroyed only once fully shut, so the fold-away plays to the end.
            if (!objective.Leaving || !(objective.Open <= 0f)) continue;

            Destroy(objective.Shown);
            _objectives.Remove(id);
            _order.RemoveAt(i);
        }

        // relayout so the others close up or make room
        if (changed) LayoutRebuilder.ForceRebuildLayoutImmediate(_visual);
    }

    // The point just past the screen edge it enters from, at the height of `at`.
    private Vector3 OffScreen(Vector3 at)
    {
        if (_canvas == null) return at;
        // from the canvas, so it lands past the screen whatever the layout parent is
        _canvas.GetWorldCorners(_corners); // 0: bottom left, 2: top right
        // World-space width, so a scaled visual still clears the edge completely.
        var width = _visual.rect.width * _visual.lossyScale.x;
        return new Vector3(enterFrom == Side.Left ? _corners[0].x - width : _corners[2].x + width, at.y, at.z);
    }

    // The visual lives apart from the slot, so it goes along when the slot is destroyed.
    private void OnDestroy()
    {
        // If Initialize didn't move the visual, it is still a child and goes with the slot anyway.
        if (_visual != null && _visual.parent != transform) Destroy(_visual.gameObject);
    }
}
