using System;
using static Core.Enums;
using Player;
using UnityEngine;
// so it runs in edit mode and we can preview it on background models

// Shows each piece of hair only while the character is drawn facing that piece's direction.
[ExecuteAlways]
public class HairVisibility : MonoBehaviour
{
    // A piece of hair: its object, its renderer and the direction it is shown for.
    // The renderer is found from the object.
    [Serializable]
    public class Hair
    {
        public GameObject obj; // the model, the whole object
        [HideInInspector] public SpriteRenderer renderer;
        public Dir showDirection;
    }
    
    public Hair[] _hairs; // Directions and pieces belonging

    private Character _char; // Whose direction we're reading and hairs we are applying to.
    private Dir _shown;  // What we already applied
    private bool _applied; // stuff also already applied

    
    // Finding the references to look for components
    private void Awake()
    {
        _char = GetComponentInParent<Character>();
        FindRenderers();
        
        // show every piece when playing
        if (Application.isPlaying) Preview(false);
    }

    // When reparented, looking again.
    private void OnTransformParentChanged()
    {
        _char = GetComponentInParent<Character>();
        _applied = false;
    }

    private void FindRenderers()
    {
        if (_hairs == null) return;
        
        // For every piece with an object, take the renderer from it
        foreach (var hair in _hairs)
        {
            if (hair != null && hair.obj != null)
            {
                hair.renderer = hair.obj.GetComponent<SpriteRenderer>();
            }
        }
    }
    private void LateUpdate()
    {
        if (!Application.isPlaying) return; // editor logic
        
        if (_char == null || _hairs is null) return; // no one to drive us
        if (_applied && _char.DrawnDirection == _shown) return; // same as last frame

        _shown = _char.DrawnDirection;
        _applied = true;

        foreach (var hair in _hairs)
        {
            if (hair != null && hair.renderer != null)
                hair.renderer.enabled = hair.showDirection == _shown;
        }
    }
    
    // Editor preview - run in editor mode
    private void OnEnable()
    {
        if (!Application.isPlaying) Preview(!InPrefabView());
    }
    
    private void Update()
    {
        if (!Application.isPlaying) Preview(!InPrefabView());
    }

    private void OnDisable()
    {
        // if not playing, show everything
        if (!Application.isPlaying) Preview(false);
    }

    // what to show outside of play mode - only the front when asked, otherwise everything
    private void Preview(bool onlyFront)
    {
        if (_hairs is null) return;

        foreach (var hair in _hairs)
        {
            if (hair == null ||  hair.obj == null) continue;
            
            if (hair.renderer == null)
                hair.renderer = hair.obj.GetComponent<SpriteRenderer>();

            if (hair.renderer != null)
                hair.renderer.forceRenderingOff = onlyFront && hair.showDirection != Dir.Down;
        }
    }
    
    bool InPrefabView()
    {
#if UNITY_EDITOR
        return UnityEditor.SceneManagement.PrefabStageUtility.GetCurrentPrefabStage() != null;
#else
        return false;
#endif
    }
}
