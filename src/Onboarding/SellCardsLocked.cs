/*
 * Keeps card selling locked until the player reaches `sellCardsFameLevel` or has completed every
 * quest in `equipCardsQuests`. `Update` checks both each frame; when either holds, it reports the
 * step complete and destroys the object. The config stores the quest list as ids and loads it back
 * into quests. `ConfigPatchManager` patches the config, and incoming events are ignored.
 */
using UnityEngine;
using TMPro;
using System.Collections.Generic;

namespace Onboarding
{
    /// <summary>
    /// This step is for disallowing selling of cards.
    /// </summary>
    public class SellCardsLocked : OnboardingStep
    {
        protected class SellCardsLockedConfig : OnboardingStepConfig
        {
            public List<string> equipCardsQuestsId;
            public int sellCardsFameLevel;
        }
        public List<Quest> equipCardsQuests;
        public int sellCardsFameLevel;

        /// <summary>
        /// A `SellCardsLockedConfig` is created first, so the base fills its shared fields into
        /// that subclass instance before the step-specific fields are added.
        /// </summary>
        public override void GetConfig(ref ConfigBase o)
        {
            o = new SellCardsLockedConfig();
            base.GetConfig(ref o);

            SellCardsLockedConfig c = o as SellCardsLockedConfig;

            c.equipCardsQuestsId = ConfigBase.Save(equipCardsQuests);
            c.sellCardsFameLevel = sellCardsFameLevel;
        }

        public override void LoadConfig(object o)
        {
            base.LoadConfig(o);

            // The loaded object must be a `SellCardsLockedConfig`; otherwise `c` is null.
            SellCardsLockedConfig c = o as SellCardsLockedConfig;

            equipCardsQuests = ConfigBase.Load<Quest>(c.equipCardsQuestsId);
            sellCardsFameLevel = c.sellCardsFameLevel;
        }

        public override void ApplyConfigPatches()
        {
            if (ConfigPatchManager.Instance)
                ConfigPatchManager.Instance.ApplyConfigPatches<SellCardsLockedConfig>(this, false);
        }

        public override bool SendEvent(string e)
        {
            return false;
        }

        protected override void Update()
        {
            bool completed = false;

            // For example, with `sellCardsFameLevel` 3, a player at fame level 3 completes the
            // step.
            if(Session.Instance.Player.FameLevel >= sellCardsFameLevel)
            {
                completed = true;
            }

            // An empty quest list leaves `allQuestsDone` true, so the step completes on its first
            // update.
            bool allQuestsDone = true;
            for (int i = 0; i < equipCardsQuests.Count; i++)
            {
                if (!QuestManager.Instance.CompletedQuests.Contains(equipCardsQuests[i].Id))
                {
                    allQuestsDone = false;
                    break;
                }
            }

            if(allQuestsDone)
            {
                completed = true;
            }

            if(completed)
            {
                Singleton<OnboardingManager>.Instance.CompleteStep(this, null);
                Destroy(gameObject);
            }

            base.Update();
        }

        public override bool NeedsToComplete(string e)
        {
            if (e == "CanSellCards")
                return true;

            return false;
        }
    }
}
