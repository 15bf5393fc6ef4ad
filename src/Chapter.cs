/*
 * Holds a story chapter's number, quest count, name and intro conversation, and copies the first
 * three to and from a ChapterConfig so that ConfigPatchManager can patch them in Awake. When the
 * chapter ends, OnComplete grants reward components of five kinds found on the GameObject and
 * queues a give_rewards server command. ShowIntro plays the conversation in a pooled
 * ConversationUI whose close callback returns the UI to the pool and raises ChapterComplete for
 * onboarding.
 */
using UnityEngine;
using System.Collections.Generic;

public class Chapter : MonoBehaviour, IConfigResource
{
    public int index;
    public int quests;
    public string chapterName;
    /// <summary>
    /// Not part of ChapterConfig, so config patches never change the intro conversation.
    /// </summary>
    public List<ConversationUI.Item> conversationItems;

    [SerializeField]
    ConfigId configId;

    class ChapterConfig : ConfigBase
    {
        public int index;
        public int quests;
        public string chapterName;
    }

    public void GetConfig(ref ConfigBase o)
    {
        // Unlike DailyQuests.GetConfig, any object passed in is discarded and replaced by a fresh
        // ChapterConfig.
        o = new ChapterConfig();

        ChapterConfig temp = o as ChapterConfig;
        temp.index = index;
        temp.quests = quests;
        temp.chapterName = chapterName;
    }

    public void LoadConfig(System.Object o)
    {
        // The as-cast yields null for any other type, and the field reads below then throw.
        ChapterConfig config = o as ChapterConfig;

        index = config.index;
        quests = config.quests;
        chapterName = config.chapterName;
    }

    #region IHasConfigId

    public string Id
    {
        // Null until ResetId has created a ConfigId.
        get { return configId == null ? null : configId.Value; }
    }

    // For internal use only
    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset in the editor when the component is added or reset, so each new chapter
    /// gets a fresh id.
    /// </summary>
    void Reset()
    {
        ResetId();
    }
    #endregion

    void Awake()
    {
        ApplyConfigPatches();
    }

    public void ApplyConfigPatches()
    {
        // Without a patch manager the serialized values are used unchanged.
        if (ConfigPatchManager.Instance != null)
            ConfigPatchManager.Instance.ApplyConfigPatches<ChapterConfig>(this);
    }

    /** result is recorded on server */
    public void OnComplete()
    {
        List<string> rewardIds = new List<string>();

        foreach (Reward reward in Reward.GetSortedRewards(gameObject))
        {
            // Only these sorted Reward ids go into the server command; the four previewable and
            // crafting reward kinds below are granted locally without being listed.
            rewardIds.Add(reward.Id);
            reward.GiveReward("chapter", false, true);
        }

        foreach (PreviewableCardReward reward in GetComponents<PreviewableCardReward>())
        {
            reward.GiveReward("chapter");
        }

        foreach (PreviewableFeederCardReward reward in GetComponents<PreviewableFeederCardReward>())
        {
            reward.GiveReward("chapter");
        }

        foreach (CraftingMaterialReward reward in GetComponents<CraftingMaterialReward>())
        {
            reward.GiveReward("chapter");
        }

        foreach (PreviewableCraftingMaterialReward reward in GetComponents<PreviewableCraftingMaterialReward>())
        {
            reward.GiveReward("chapter");
        }

        /** save state to server */
        CommandManager.Command cmd = new CommandManager.Command();
        cmd.cmd = "give_rewards";
        cmd.args.Add("rewards", rewardIds);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(cmd);

        // The validator only logs the response and always accepts it.
        packet.validate = (System.Object command_response) =>
        {
            APPDebug.Log("Server  response: " + command_response);

            return true;
        };

        CommandManager.Instance.AddPacket(packet);

        Analytics.OnChapterComplete(this);
    }

    public void ShowIntro()
    {
        // Chapters with no conversation show nothing and send no ChapterComplete event.
        if (conversationItems.Count <= 0) return;

        // An open quest panel is closed first so that it does not remain open under the
        // conversation.
        if (QuestUI.Instance.gameObject.GetComponent<StateMachine>().CurrentState != "Inactive")
        {
            QuestUI.Instance.gameObject.GetComponent<StateMachine>().SendEvent("Quit");
        }

        GameObject ui = Onboarding.OnboardingManager.Instance.GetPooledUI(Onboarding.OnboardingManager.Instance.ConversationUIPrefab);
        // Passing false keeps the prefab's local layout instead of its world position under the
        // canvas.
        ui.transform.SetParent(FrontEnd.Instance.FrontEndCanvas.transform, false);

        ConversationUI convUI = ui.GetComponent<ConversationUI>();

        if (convUI)
        {
            Onboarding.OnboardingManager.Instance.ActiveConversation = convUI;

            convUI.Init
                (
                conversationItems,
                false,
                () =>
                    {
                        // Clearing the active conversation before returning the UI keeps the
                        // manager from pointing at a pooled object.
                        Onboarding.OnboardingManager.Instance.ActiveConversation = null;
                        Onboarding.OnboardingManager.Instance.ReturnPooledUI(ui);
                        Onboarding.OnboardingManager.Instance.SendEvent("ChapterComplete");
                    }
                );
        }
    }
}
