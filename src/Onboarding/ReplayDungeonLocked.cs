/*
 * Keeps dungeon replay locked until the player has completed one chosen dungeon, then completes
 * itself.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Onboarding
{
	public class ReplayDungeonLocked : OnboardingStep
	{
		public DungeonBase needToCompleteDungeon;
		
		protected class ReplayDungeonLockedConfig : OnboardingStep.OnboardingStepConfig
		{
			public string needToCompleteDungeonId;
		}

		public override void GetConfig(ref ConfigBase o)
		{
			// Always starts from a new derived config, so the base fills its fields into an object
			// that also holds the dungeon ID.
			o = new ReplayDungeonLockedConfig();
			base.GetConfig(ref o);
			ReplayDungeonLockedConfig config = o as ReplayDungeonLockedConfig;

			config.needToCompleteDungeonId = ConfigBase.Save(needToCompleteDungeon);
		}

		public override void LoadConfig(object o)
		{
			base.LoadConfig(o);
			ReplayDungeonLockedConfig config = o as ReplayDungeonLockedConfig;

			needToCompleteDungeon = ConfigBase.Load<DungeonBase>(config.needToCompleteDungeonId);
		}

		public override void ApplyConfigPatches()
		{
			if (ConfigPatchManager.Instance != null)
			{
				ConfigPatchManager.Instance.ApplyConfigPatches<ReplayDungeonLockedConfig>(this);
			}
		}
	
		
		public override bool SendEvent(string e)
		{
			return false;
		}
		
	
		/// <summary>
		/// Checked every frame. Once the dungeon is completed, the step is completed and its
		/// GameObject destroyed, while the base visibility update still runs this frame.
		/// </summary>
		protected override void Update()
		{
			bool completed = false;			

			if(Singleton<Session>.Instance.Player.HasCompletedDungeon(needToCompleteDungeon))
			{
				completed = true;
			}

			if(completed)
			{
				Singleton<OnboardingManager>.Instance.CompleteStep(this, null);
				Destroy(this.gameObject);
			}

			base.Update();
		}
		
		
        /// <summary>
        /// Blocks only CanReplayDungeons while this step is active.
        /// </summary>
        public override bool NeedsToComplete(string e)
		{
			if(e == "CanReplayDungeons")
				return true;
			
			return false;
		}
	}
}
