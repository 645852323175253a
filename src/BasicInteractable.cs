using Core;
using UI.Pixel;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using Interaction;

// An object you can look at and act on; `OnInteract` runs once per interact key press.
public class BasicInteractable : MonoBehaviour, IInteractable
{
    // Shown next to the interact key.
    [Tooltip("Shown next to the interact key.")]
    public string prompt = "Interact";

    /// <summary>
    /// Used only by popup case 2, where it is turned into pixels for the item popup.
    /// </summary>
    [SerializeField] private Sprite debugSprite;
    
    public UnityEvent OnInteractEnter;
    public UnityEvent OnInteractExit;

    // Fired once per interact key press while looking at this object.
    public UnityEvent OnInteract;

    // Disabled means it can't be interacted with, but no need to change the object
    public bool Interactable { get; set; }

    // The prompt text shown while looking at this object.
    public string InteractionText => prompt;

    private void Start()
    {
        // Set in Start, so before the first frame this reads false and all three callbacks below
        // are ignored.
        Interactable = true;
    }

    /// <summary>
    /// A hook for UnityEvents. Each id from 0 to 8 shows one kind of popup; any other id does
    /// nothing.
    /// </summary>
    public void TestPopup(int id)
    {
        switch (id)
        {
            case 0:
            {
                Popups.Area("Banska Stiavnica", "Ty kokot jebli uz sa nevracaj");
                break;
            }
            case 1:
            {
                Popups.Hint("Press", Control.Guard, "to kill yourself.");
                break;
            }
            case 2:
            {
                Popups.Item(PixelUI.Pixels(debugSprite), "Ja som sprajt", 6);
                break;
            }
            case 3:
            {
                Popups.Objective("Sedi neger na buku", "Je tam! Pozor!", false, 69, 420);
                break;
            }
            case 4:
            {
                Popups.Objective("Sedi neger na buku", "Fiha! Uz tam nie je.", true, 69, 420);
                break;
            }
            case 5:
            {
                Popups.QuestCard(PopupArt.Card.Started, "Dobre, uz fakt staci.");
                break;
            }
            case 6:
            {
                Popups.QuestCard(PopupArt.Card.Updated, "Dobre, uz fakt staci.");
                break;
            }
            case 7:
            {
                Popups.QuestCard(PopupArt.Card.Completed, "Dobre, uz fakt staci.");
                break;
            }
            case 8:
            {
                Popups.QuestCard(PopupArt.Card.Failed, "Dobre, uz fakt staci.");
                break;
            }
        }
    }

    /// <summary>
    /// Each event fires only while Interactable is true. If it changes between begin and end, an
    /// enter can go without its exit.
    /// </summary>
    public void OnInteractionBegin()
    {
        if (Interactable) OnInteractEnter?.Invoke();
    }

    public void OnInteractionEnd()
    {
        if (Interactable) OnInteractExit?.Invoke();
    }
    
    public void OnInteracted()
    {
        if (Interactable) OnInteract?.Invoke();
    }
    
}
