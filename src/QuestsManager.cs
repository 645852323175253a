using System.Collections.Generic;
using Story;
using UnityEngine;

// Puts a `QuestHolderScript` on screen for every quest going ON.
public class QuestsManager : MonoBehaviour
{
    // How long an objective still reads as done before it leaves on its own.
    [Tooltip("Show objectives as done for a moment before they go, instead of vanishing the moment they finish.")]
    public float doneLinger = 1.2f;
    
    // Started when the game starts - for testing a quest's look without a story event.
    [Tooltip("Started when the game starts - for testing a quest's look without a story event.")]
    public Quest[] startOnPlay = new Quest[0];

    public GameObject questPrefab;

    // Where each quest's visible part lives - it follows its slot in the quests holder.
    [Tooltip("Where each quest's visible part lives - it follows its slot in the quests holder.")]
    public Transform questChildrenHolder;

    // Arranges the quests. Holds the slots, which have nothing to see themselves.
    [Tooltip("Arranges the quests. Holds the slots, which have nothing to see themselves.")] 
    public Transform questsHolder;

    private readonly Dictionary<Quest, QuestHolderScript> _shown = new();

    // Shows the old list of quests at the top as well. Off = only the HUD's quest slip.
    [Tooltip("Shows the old list of quests at the top as well. Off = only the HUD's quest slip.")]
    public bool showList = false;

    private void OnEnable()
    {
        // Subscribes only if showList is set when enabled. Turning it on later takes effect only
        // after a disable and enable.
        if(showList) QuestLog.Changed += OnQuestChanged;
    }

    private void OnDisable()
    {
        // Removing a handler that was never added does nothing, so no check is needed here.
        QuestLog.Changed -= OnQuestChanged;
    }

    // The quests already going on when this is used - there is no event for a quest started long ago.
    private void Start()
    {   
        if (showList)
        {   
            // Quests already active get no change event, so they are shown here.
            foreach (var quest in QuestLog.Active) Show(quest);
        }

        // so we can test the very same
        foreach (var quest in startOnPlay) QuestLog.Start(quest);
    }

    private void OnQuestChanged(Quest quest, QuestChange change, string objective)
    {
        switch (change)
        {
            // An objective got done: keep it shown as done for a moment
            case QuestChange.ObjectiveCompleted:
            {
                // Marked before Show, so the done objective is still wanted in Refresh and stays
                // struck through instead of folding away at once.
                if (_shown.TryGetValue(quest, out var holder))
                    holder.MarkDone(objective, doneLinger);
                
                //show updated values
                Show(quest);
                break;
            }
            // Remove quest if ended
            case QuestChange.Completed:
            case QuestChange.Failed:
            case QuestChange.Cancelled:
            {
                Hide(quest);
                break;
            }
            // Any other change, such as a start or a new stage, shows or refreshes the quest.
            default: Show(quest); break;
        }
    }

    // Shows the quest afresh, once its done objectives have lingered.
    public void Recheck(Quest quest) => Show(quest);

    // Puts the quest on screen (making its holder if needed) and refreshes it.
    private void Show(Quest quest)
    {
        // An inactive quest is taken down instead; Hide ignores null.
        if (quest == null || !QuestLog.IsActive(quest)) { Hide(quest); return; }

        // The null check catches a holder that Unity already destroyed while its entry was still
        // in the map.
        if (!_shown.TryGetValue(quest, out var holder) || holder == null)
        {
            holder = Instantiate(questPrefab, questsHolder).GetComponent<QuestHolderScript>();
            holder.Initialize(this, quest);
            _shown[quest] = holder;
        }

        holder.Refresh();
        // A quest whose stage shows nothing is made, refreshed and then sent away straight after.
        if (!holder.HasObjectives) Hide(quest); // the current stage shows nothing - take it out
    }

    // Takes the quest off screen, if it is shown.
    private void Hide(Quest quest)
    {
        if (quest == null || !_shown.TryGetValue(quest, out var holder)) return;
        // Dropped from the map first, so a later Show makes a fresh holder while the old one
        // slides out.
        _shown.Remove(quest);
        if (holder != null) holder.Remove();
    }
}
