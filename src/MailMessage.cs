/*
 * Describes one mail message: its type, its title and text tags, and the conditions that gate it.
 * GetConfig and LoadConfig copy these to and from MailMessageConfig, turning object references
 * into strings with ConfigBase.Save and back with ConfigBase.Load. ArePrerequisitesMet reads the
 * player's fame, the open dungeon sequences, the completed quests and the onboarding progress to
 * decide whether the message is active.
 */
using AdvancedInspector;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using UnityEngine;

public class MailMessage : MonoBehaviour, IConfigResource
{

    public MessageScroll.EMessageType messageType;

    public string titleTag;
    public string textTag;

    [Help(HelpType.Info, "This message will not be active until prerequisiteLocation is unlocked")]
    public DungeonSequence prerequisiteLocation;

    [Help(HelpType.Info, "This message will not be active until prerequisiteQuests are completed")]
    public List<Quest> prerequisiteQuests;

    [Help(HelpType.Info, "This message will not be active until the prerequisiteFameLevel is reached")]
    public int prerequisiteFameLevel;

    [Help(HelpType.Info, "This message will not be active until the prerequisiteOnboardingStep is completed")]
    public Onboarding.OnboardingStep prerequisiteOnboardingStep;

    #region IConfigResource implementation

    /// <summary>
    /// Referenced objects are stored as strings: one each for the location and the onboarding step,
    /// and a list for the quests. The fame level and the tags are copied as they are.
    /// </summary>
    public void GetConfig(ref ConfigBase o) {
        o = new MailMessageConfig();
        var data = o as MailMessageConfig;

        data.messageType = messageType;
        data.titleTag = titleTag;
        data.textTag = textTag;

        data.prerequisiteLocation = ConfigBase.Save(prerequisiteLocation);
        data.prerequisiteQuests = ConfigBase.Save(prerequisiteQuests);
        data.prerequisiteFameLevel = prerequisiteFameLevel;
        data.prerequisiteOnboardingStep = ConfigBase.Save(prerequisiteOnboardingStep);
    }

    /// <summary>
    /// Mirrors GetConfig field for field, so a field added to one method must be added to the
    /// other.
    /// </summary>
    public void LoadConfig(object o) {
        var data = o as MailMessageConfig;

        messageType = data.messageType;
        titleTag = data.titleTag;
        textTag = data.textTag;

        prerequisiteLocation = ConfigBase.Load<DungeonSequence>(data.prerequisiteLocation);
        prerequisiteQuests = ConfigBase.Load<Quest>(data.prerequisiteQuests);
        prerequisiteFameLevel = data.prerequisiteFameLevel;
        prerequisiteOnboardingStep = ConfigBase.Load<Onboarding.OnboardingStep>(data.prerequisiteOnboardingStep);
    }
    #endregion

    #region IConfigManager implementation

    public string Id { get { return this.configId == null ? null : this.configId.Value; } }

    public void ResetId()
    {
        this.configId = new ConfigId();
        this.configId.ResetValue();
    }

    private void Reset()
    {
        this.ResetId();
    }

    #endregion

    private class MailMessageConfig : ConfigBase
    {
        /// <summary>
        /// Json.NET writes this enum by its name rather than its numeric value.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public MessageScroll.EMessageType messageType;
        public string titleTag;

        public string textTag;

        public string prerequisiteLocation;

        public List<string> prerequisiteQuests;

        public int prerequisiteFameLevel;

        public string prerequisiteOnboardingStep;
    }

    [SerializeField]
    private ConfigId configId;

    /// <summary>
    /// Checks run in this order: fame, location, quests, onboarding step. The first failure returns
    /// false. For example, with prerequisiteFameLevel 3 and a player at fame level 2, the method
    /// returns false before any other check.
    /// </summary>
    public bool ArePrerequisitesMet()
    {
        //Fame check
        if (Singleton<Session>.Instance.Player.FameLevel < prerequisiteFameLevel)
        {
            return false;
        }

        //Dungeon check
        if (prerequisiteLocation != null)
        {
            // An unset location skips this check. Otherwise the location's Id must match the Id of
            // one open dungeon sequence.
            var openSequences = Singleton<DungeonManager>.Instance.OpenDungeonSequences;
            bool location_found = false;
            foreach (var sequence in openSequences)
            {
                if (sequence.Id == prerequisiteLocation.Id)
                {
                    location_found = true;
                }
            }

            if (location_found == false)
            {
                return false;
            }
        }

        //Quest check
        foreach (var quest in prerequisiteQuests)
        {
            // Every listed quest Id must be in the completed set, so an empty list passes.
            if (!Singleton<QuestManager>.Instance.CompletedQuests.Contains(quest.Id))
            {
                return false;
            }
        }
        //Show mail message only if the required onboarding step is completed
        if (prerequisiteOnboardingStep && (!Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(prerequisiteOnboardingStep)))
        {
            // Reached only when a step is assigned and the player has not completed it. An
            // unassigned step skips the check.
            return false;
        }

        //No checks failed - prereqs are met
        return true;
    }
}
