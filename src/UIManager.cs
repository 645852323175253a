/*
 * Drives an animated book menu on a FrameAnimator. Its sections (MarkPair) each have a bookmark
 * that switches chapter and pages that are shown one at a time. A request sets _isOpening or
 * _isSwitching and plays an animation; while either flag is set, further open, close and switch
 * requests are ignored. The animator's start and end callbacks hide the content, then clear the
 * flags, refresh the visible page, the bookmarks and the idle animation, and raise the
 * UnityEvents. Update reads the Journal control and the page keys.
 */
using System;
using Core;
using static Core.Enums;
using Animation;
using Interaction;
using MyBox;
using UI;
using UnityEngine;
using UnityEngine.Events;
using Quaternion = UnityEngine.Quaternion;
using Time = UnityEngine.Time;

public class UIManager : MonoBehaviour, IAnimationListener
{
    /// <summary>
    /// The animation name that Update's two-second timeout passes to FinishedAnimation; Open and
    /// Close set it.
    /// </summary>
    private string _animating = "Close";
    private bool _isBusy => _isOpening || _isSwitching;
    private bool _isOpen, _isOpening, _isSwitching;
    public bool IsOpen => _isOpen || _isOpening;
    public bool IsFullyOpen => _isOpen;
    public bool IsBusy => _isBusy;
    public string CurrentChapter => _current;
    public int CurrentPage => _currentPage;
    
    /// <summary>
    /// x counts the extra Next variants and y the extra Previous variants. SwitchPage picks an
    /// index from 0 up to that count inclusive.
    /// </summary>
    [Range(0, 16), Tooltip("How many flipping variations there are for Previous/Next page flips." +
                "They have to be accomodated for by adding switching animations, the" +
                "format of which is \"Switch_[Previous/Next]_index\"")] 
    public Vector2 switchVariations;

    [Tooltip("The key used to go to the next page.")]
    public KeyCode switchRightKey;
    [Tooltip("The key used to go to the previous page.")]
    public KeyCode switchLeftKey;

    [Tooltip("The key used to open the book. Alternative to using the UI icon.")]
    public UnityEvent onBeginOpen;
    [Tooltip("The key used to open the book. Alternative to using the UI icon.")]
    public UnityEvent onBeginClose;
    [Tooltip("The key used to open the book. Alternative to using the UI icon.")]
    public UnityEvent onOpen;
    [Tooltip("The key used to open the book. Alternative to using the UI icon.")]
    public UnityEvent onClose;
    [Tooltip("The key used to open the book. Alternative to using the UI icon.")]
    public UnityEvent onSwitch;
    [Tooltip("The key used to open the book. Alternative to using the UI icon.")]
    public UnityEvent onHideContent;
    [Tooltip("The key used to open the book. Alternative to using the UI icon.")]
    public UnityEvent onShowContent;

    /// <summary>
    /// One section of the book. Its name is the chapter key, its bookmark must carry a
    /// UIInteractable, and its pages are shown by index.
    /// </summary>
    [Serializable] public struct MarkPair
    {
        public string name;
        public bool locked;
        public GameObject bookmark;
        public GameObject[] pages;
    }

    private bool _hidden;
    private string _current;
    private int _currentPage;
    public float speedMultiplier;
    private float _animatedAt;
    [Tooltip("The key used to open the book. Alternative to using the UI icon.")] 
    public GameObject mainBook;
    [Tooltip("The animator of the book. Used for animating the page flips, opening and closing.")]
    public FrameAnimator bookAnimator;
    [Tooltip("Parent transform of the bookmark objects. Used to hide/squash the bookmarks.")] 
    public GameObject bookmarkHolder;
    [Tooltip("Page pairs. Defines the sections that exist, their bookmarks and pages.")]
    public MarkPair[] pairs;

    private void Awake()
    {
        // Each bookmark click switches to the first page of its section. pairs must not be empty,
        // because _current starts at the first name.
        foreach (var pair in pairs)
            pair.bookmark.GetComponent<UIInteractable>().OnClick.AddListener(() =>
            {
                SwitchPage(pair.name);
            });
        _current = pairs[0].name;
    }

    private void Start()
    {
        UpdateIdle();
        UpdatePanels();
        UpdateBookmarks();

        // _isOpen is set first because Close returns early on a closed book, so the book starts by
        // playing its Close animation.
        _isOpen = true;
        Close();
    }

    private void Update()
    {
        // An open or close whose end callback has not arrived after two unscaled seconds is
        // finished here. Page flips are excluded and rely on OnAnimationEnd.
        if (_isOpening && !_isSwitching && Time.unscaledTime - _animatedAt > 2)
            FinishedAnimation(_animating);

        // While the Pixel journal is present, input is read only if the book is already open.
        if (UI.Pixel.Journal.Present && !_isOpen)
            return;

        if (!_isBusy)
        {
            if (Controls.Down(Control.Journal))
            {
                // Opening needs the Journal key to be unclaimed by InteractionManager; closing
                // ignores claims.
                if (_isOpen || !InteractionManager.ClaimsKey(Controls.Key(Control.Journal)))
                Toggle();
            }

            if (Input.GetKeyDown(switchLeftKey) && _isOpen)
                MovePage(-1);
            if (Input.GetKeyDown(switchRightKey) && _isOpen)
                MovePage(1);
        }
    }

    private int IndexByName(string name)
    {
        for (int i = 0; i < pairs.Length; i++)
            if (pairs[i].name == name)
                return i;
        return -1;
    }

    private bool PageExists(string name)
    {
        foreach (var pair in pairs)
            if (pair.name == name)
                return true;
        return false;
    }

    private void UpdatePanels(bool hide = false)
    {
        Debug.LogWarning("update " + hide);
        foreach (var pair in pairs)
            for (int i = 0; i < pair.pages.Length; i++)
                pair.pages[i]?.SetActive(_current == pair.name && _currentPage == i && !hide);
    }
    
    private void UpdateBookmarks()
    {
        foreach (var pair in pairs)
        {
            var bm = pair.bookmark.GetComponentInChildren<UIComponentMover>();
            if (_current == pair.name)
                bm?.Open();
            else
                bm?.Close();
        }

        // Bookmarks are shown only while the book is fully open.
        bookmarkHolder.SetActive(!_isOpening && _isOpen);
    }

    public void SwitchPage(string name, int i = 0, int forceDir = 0)
    {
        if (_isBusy || !_isOpen || ((_current == name && i == _currentPage) || !PageExists(name)))
            return;

        _isSwitching = true;
        
        // Across sections the flip direction comes from section order. Within one section it comes
        // from forceDir, or from page order when forceDir is 0.
        if (_current != name)
            forceDir = IndexByName(name) - IndexByName(_current);

        // Within one section the difference reduces to page order. Section 1 moving from page 2 to
        // page 0 gives (1+0) - (1+2) = -2, which plays Previous.
        int oldPage = IndexByName(_current) + _currentPage;
        _current = name;
        _currentPage = i;
        int newPage = IndexByName(_current) + _currentPage;

        // True means Next; a difference of zero plays Previous.
        var dir = (forceDir == 0 ? newPage - oldPage : forceDir) > 0;
        bookAnimator?.PlayAnimation("Switch_" + (dir ? "Next" : "Previous") + "_" 
                     + UnityEngine.Random.Range(0, (int) switchVariations[dir ? 0 : 1] + 1),
            AnimationPlayForce.None);
    }

    public void MovePage(int dir = 1)
    {
        // Any non-negative step becomes +1 and any negative step becomes -1.
        dir = dir >= 0 ? 1 : -1;

        int nextPage = _currentPage + dir;
        int nextChapter = IndexByName(_current);

        // Stepping past either end of the section moves to the neighbouring section. On page 2 of
        // a three-page section 0, +1 gives page 3 ≥ 3, so the chapter becomes 1 and the page
        // becomes 0. At the last section the clamp keeps the chapter, the page clamps back, and
        // the return below skips the switch.
        if (nextPage < 0 || nextPage >= pairs[IndexByName(_current)].pages.Length)
            nextChapter += dir; 
        
        nextChapter = Mathf.Clamp(nextChapter, 0, pairs.Length - 1);
        
        if (nextChapter != IndexByName(_current))
        {
            // In a new chapter, stepping forward lands on its first page, and a negative index
            // wraps to its last page.
            if (dir > 0) 
                nextPage = 0;
            else if (nextPage < 0) 
                nextPage = pairs[nextChapter].pages.Length - 1;
        }
        else
            nextPage = Mathf.Clamp(nextPage, 0, pairs[nextChapter].pages.Length - 1);

        if (nextChapter == IndexByName(_current) && nextPage == _currentPage)
            return;
        
        // dir is passed as forceDir, so a flip inside one section follows the key's direction.
        SwitchPage(pairs[nextChapter].name, nextPage, dir);
    }
    
    private void UpdateIdle()
    {
        // Idle animation 0 is used while open and 1 while closed.
        if (bookAnimator)
            bookAnimator.defaultAnimationID = _isOpen ? 0 : 1;
    }
    
    [ButtonMethod]
    public void _Open()
    {
        Open();
    }
    
    public void Open(string overridePage = null)
    {
        if (_isBusy || _isOpen)
            return;
        Debug.LogWarning("opening");
        _isOpening = true;
        _animating = "Open";
        _animatedAt = Time.unscaledTime;
        // An override page is used only if it names an existing section other than the current
        // one, and it opens on page 0.
        if (overridePage != null && PageExists(overridePage) && overridePage != _current)
        {
            _current = overridePage;
            _currentPage = 0;
        }
        bookAnimator?.PlayAnimation("Open", AnimationPlayForce.None);
    }
    
    [ButtonMethod]
    public void Close()
    {
        if (_isBusy || !_isOpen)
            return;
        Debug.LogWarning("closing");
        // Close shares the _isOpening flag with Open; FinishedAnimation tells them apart by the
        // animation name.
        _isOpening = true;
        _animating = "Close";
        _animatedAt = Time.unscaledTime;
        bookAnimator?.PlayAnimation("Close", AnimationPlayForce.None);
    }
    
    [ButtonMethod]
    public void SwitchNext()
    {
        MovePage(1);
    }
    
    [ButtonMethod]
    public void SwitchLast()
    {
        MovePage(-1);
    }
    
    public void Toggle()
    {
        Debug.LogWarning("toggling");
        if (_isOpen)
            Close();
        else
            Open();
    }

    #region Animation Events
    
    private void BeganAnimation(string animation)
    {
        UpdatePanels(true);
        UpdateBookmarks();
        
        if (animation == "Open")
            onBeginOpen?.Invoke();
        else if (animation == "Close")
            onBeginClose?.Invoke();
        
        onHideContent?.Invoke();
    }

    private void FinishedAnimation(string animation)
    {
        // only for specific page switches
        if (animation.Contains("Switch") && _isSwitching)
        {
            _isSwitching = false;
            onSwitch?.Invoke();
            onShowContent?.Invoke();
        }
        else if (_isOpening)
        {
            _isOpen = animation == "Open";
            _isOpening = false;
            if (_isOpen)
            {
                onOpen?.Invoke();
                onShowContent?.Invoke();
            }
            else
                onClose?.Invoke();
        }

        // Pages stay hidden while the book is closed.
        UpdatePanels(!_isOpen);
        UpdateBookmarks();
        UpdateIdle();
    }

    public void OnAnimationStart(string animation)
    {
        if (!animation.Contains("Idle"))
            BeganAnimation(animation);
    }

    public void OnAnimationEnd(string animation)
    {
        if (!animation.Contains("Idle"))
            FinishedAnimation(animation);
    }
    #endregion
}
