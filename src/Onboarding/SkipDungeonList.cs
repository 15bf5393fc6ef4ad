/*
 * Completes itself once any dungeon in `dungeonsThatWillCompleteThis` is open at NORMAL
 * difficulty, checked every frame. Until then, "CanChooseDungeon" requires this step; with an
 * empty list it never completes.
 */
using UnityEngine;
using TMPro;
using System.Collections.Generic;

namespace Onboarding
{
    public class SkipDungeonList : OnboardingStep
    {
        public List<Dungeon> dungeonsThatWillCompleteThis;

        public override bool SendEvent(string e)
        {
            return false;
        }

        protected override void Update()
        {
            base.Update();

            bool completed = false;

            // The loop stops at the first open dungeon, because one match is enough.
            for (int i = 0; i < dungeonsThatWillCompleteThis.Count; i++)
            {
                Dungeon d = dungeonsThatWillCompleteThis[i];
                if(Singleton<DungeonManager>.Instance.IsDungeonOpen(d, DungeonBase.EDungeonDifficulty.NORMAL))
                {
                    completed = true;
                    break;
                }
            }

            if (completed)
            {
                Singleton<OnboardingManager>.Instance.CompleteStep(this, null);
                Destroy(gameObject);
            }
        }

        public override bool NeedsToComplete(string e)
        {
            if (e == "CanChooseDungeon")
                return true;

            return false;
        }
    }
}
