/*
 * Six kinds of camp, numbered zero to five: those of charcoal burners, woodcutters and carters, a
 * bandit hideout, soldiers on the march, and a merchant's caravan. The Tooltip on each is the text
 * the Unity inspector shows for that kind, listing what such a camp holds.
 */
using UnityEngine;

namespace Environment
{
    public enum CampKind
    {
        [Tooltip("The kiln (milier) smoking, the burner's hut, billets stacked to build the next, the ladder and rake; watched day and night.")]
        CharcoalBurners = 0,
        [Tooltip("A lean-to, the fire, logs and cordwood, stumps, the block.")]
        Woodcutters = 1,
        [Tooltip("Carters stopped for the night: wagons drawn up, the beasts tied along a line, their loads, beds under the wagons.")]
        Carters = 2,
        [Tooltip("Hidden in the wood: lean-tos, a small fire, what they took heaped up, a man watching each way in.")]
        Bandits = 3,
        [Tooltip("Men on the march: tents in rows, the captain's pavilion and banner, weapons stacked, the horse line, sentries out.")]
        Soldiers = 4,
        [Tooltip("A merchant's train: wagons in a ring round the fire, bales and casks, the merchant's tent, guards.")]
        Caravan = 5,
    }
}
