/*
 * A map location bound to one DungeonSequence: its lock state comes from whether the sequence's Id
 * is in DungeonManager's open sequences, and if it is not open, from whether an open, non-closed
 * sequence contains its lock dungeon. Clicking an open location notifies the dungeon-intro
 * onboarding steps, switches DungeonFlow to campaign mode, hands the open sequence to FrontEnd,
 * activates the dungeon UI and zooms in. Clicking a locked one queues a message naming what
 * unlocks it. Every frame, Update shows the UI and ring only for unlocked or next-to-unlock
 * states.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Onboarding;

public class DungeonSequenceLocation : LocationBase, IPathedLocation
{
	public DungeonSequence dungeonSequence;
	public MapPath PathTo;
	public GameObject Ring;

	public override void Awake ()
	{
		base.Awake ();

		// The true argument includes inactive children; the last renderer whose name contains
		// MAP_PATH in any case wins, and Ring keeps its serialized value if none matches.
		MeshRenderer[] meshes = GetComponentsInChildren<MeshRenderer> (true);
		foreach (var mesh in meshes) {
			if (mesh.name.ToUpper ().Contains ("MAP_PATH")) {
				Ring = mesh.gameObject;
			}
		}
	}

	override protected string GetTextTag ()
	{
		if (dungeonSequence) {
			return dungeonSequence.dungeonSequenceName;
		}

		return string.Empty;
	}

	override protected ELockState GetLockState ()
	{
		// A missing sequence is always Locked, so no UI or ring is shown for it.
		if (dungeonSequence == null) {
			return ELockState.Locked;
		}

		// Without a DungeonManager instance this block is skipped and the location reports
		// Unlocked.
		if (Singleton<DungeonManager>.Instance && dungeonSequence) {
			bool b = false;
			List<DungeonSequence> sequences = Singleton<DungeonManager>.Instance.OpenDungeonSequences;
			for (int sequenceNo = 0; sequenceNo < sequences.Count; ++sequenceNo) {
				if (sequences [sequenceNo].Id == dungeonSequence.Id) {
					b = true;
				}
			}

			if (!b) {
				// A closed sequence splits into next-to-unlock (UI still shown) or plain Locked.
				return IsNextToUnlock () ? ELockState.LockedNextToUnlock : ELockState.Locked;
			}
		}

		return ELockState.Unlocked;
	}

	public override void OnClick (bool zoom_in = true)
	{
		if (dungeonSequence) {
			// Find returns null when no open sequence shares this Id, which tests false and leads
			// to the locked branch.
			if (Singleton<DungeonManager>.Instance.OpenDungeonSequences.Find (x => x.Id == dungeonSequence.Id)) {
				List<OnboardingDungeonIntro> onboardings = Singleton<OnboardingManager>.Instance.GetSteps<OnboardingDungeonIntro> ();
				foreach (OnboardingDungeonIntro onboarding in onboardings) {
					onboarding.OnOpenDungeonSequence (dungeonSequence);
				}

				Singleton<DungeonFlow>.Instance.GameMode = DungeonFlow.EGameMode.Campaign;
				// Stores the instance held in the open list, not this serialized reference.
				Singleton<FrontEnd>.Instance.DungeonSequence = Singleton<DungeonManager>.Instance.OpenDungeonSequences.Find (x => x.Id == dungeonSequence.Id);
				ShowDungeonUI ();
				// Until the CanChooseDungeon onboarding step is done, dungeon choice is skipped:
				// the first dungeon without three stars is picked and its battle starts at once.
				if (!Singleton<OnboardingManager>.Instance.HasCompleted ("CanChooseDungeon")) {
					Singleton<FrontEnd>.Instance.dungeonsUI.Dungeon = dungeonSequence.GetFirstNonThreeStarred;
					Singleton<FrontEnd>.Instance.dungeonsUI.Battle ();
				}

				if (zoom_in) {
					ZoomIn ("DungeonZoomIn");
				}
			} else {
				// A locked sequence with no lock dungeon gives no feedback on click.
				if (dungeonSequence.dungeonLock != null) {
					DungeonSequence lockingDungeonSequence = Singleton<DungeonManager>.Instance.GetSequence (dungeonSequence.dungeonLock);
					// The localised sequence name, the locking sequence's name and the locking
					// dungeon's normal-difficulty name fill the format's placeholders in that
					// order.
					string content = string.Format (
						                 "LockedLevelContent".Localise (),
						                 dungeonSequence.dungeonSequenceName.Localise (),
						                 lockingDungeonSequence.GetDisplayName (),
						                 lockingDungeonSequence.GetDisplayName (dungeonSequence.dungeonLock, DungeonBase.EDungeonDifficulty.NORMAL));
					Singleton<MessageBoxManager>.Instance.Enqueue(content, true, null);
				}
			}
		}
	}

	/// <summary>
	/// Runs the same open and locked branches as OnClick.
	/// </summary>
	public void OnClickFromCode (bool zoom_in = true)
	{
		if (dungeonSequence) {
			if (Singleton<DungeonManager>.Instance.OpenDungeonSequences.Find (x => x.Id == dungeonSequence.Id)) {
				List<OnboardingDungeonIntro> onboardings = Singleton<OnboardingManager>.Instance.GetSteps<OnboardingDungeonIntro> ();
				foreach (OnboardingDungeonIntro onboarding in onboardings) {
					onboarding.OnOpenDungeonSequence (dungeonSequence);
				}

				Singleton<DungeonFlow>.Instance.GameMode = DungeonFlow.EGameMode.Campaign;
				Singleton<FrontEnd>.Instance.DungeonSequence = Singleton<DungeonManager>.Instance.OpenDungeonSequences.Find (x => x.Id == dungeonSequence.Id);
				ShowDungeonUI ();
				if (!Singleton<OnboardingManager>.Instance.HasCompleted ("CanChooseDungeon")) {
					Singleton<FrontEnd>.Instance.dungeonsUI.Dungeon = dungeonSequence.GetFirstNonThreeStarred;
					Singleton<FrontEnd>.Instance.dungeonsUI.Battle ();
				}

				if (zoom_in) {
					ZoomIn ("DungeonZoomIn");
				}
			} else {
				if (dungeonSequence.dungeonLock != null) {
					DungeonSequence lockingDungeonSequence = Singleton<DungeonManager>.Instance.GetSequence (dungeonSequence.dungeonLock);
					string content = string.Format (
						"LockedLevelContent".Localise (),
						dungeonSequence.dungeonSequenceName.Localise (),
						lockingDungeonSequence.GetDisplayName (),
						lockingDungeonSequence.GetDisplayName (dungeonSequence.dungeonLock, DungeonBase.EDungeonDifficulty.NORMAL));
					Singleton<MessageBoxManager>.Instance.Enqueue(content, true, null);
				}
			}
		}
	}

	private void ShowDungeonUI ()
	{
		Singleton<FrontEnd>.Instance.dungeons.SendEvent ("Activate");
	}

	public void ShowPath (float time)
	{
		if (PathTo) {
			// A sequence with a stepClose set, or one that is open, gets the bright path;
			// otherwise the path is dull only when next to unlock, and left unchanged when not.
			if (dungeonSequence && (dungeonSequence.stepClose || Singleton<DungeonManager>.Instance.OpenDungeonSequences.Find (x => x.Id == dungeonSequence.Id))) {
				PathTo.ShowBright (time);
			} else {
				if (IsNextToUnlock ()) {
					PathTo.ShowDull (time);
				}
			}
		}
	}

	private bool IsNextToUnlock ()
	{
		// Example: if this sequence is locked by dungeon D and an open sequence without a
		// stepClose lists D, the player can reach D now, so this returns true.
		if (dungeonSequence && dungeonSequence.dungeonLock) {
			for (int i = 0; i < Singleton<DungeonManager>.Instance.OpenDungeonSequences.Count; ++i) {
				if (Singleton<DungeonManager>.Instance.OpenDungeonSequences [i].stepClose == null && Singleton<DungeonManager>.Instance.OpenDungeonSequences [i].dungeons.Contains (dungeonSequence.dungeonLock)) {
					return true;
				}
			}
		}

		return false;
	}

	public void HidePath ()
	{
		if (PathTo) {
			PathTo.Hide ();
		}
	}

	public override void Update ()
	{
		base.Update ();
		// The ring is toggled only when a UI object exists.
		if (_UI) {
			if (LockState == ELockState.Unlocked || LockState == ELockState.LockedNextToUnlock) {
				_UI.SetActive (true);
				if (Ring) {
					Ring.SetActive (true);
				}
			} else {
				_UI.SetActive (false);
				if (Ring) {
					Ring.SetActive (false);
				}
			}
		}
	}

	public override void ZoomIn ()
	{
		ZoomIn ("DungeonZoomIn");
	}

	/// <summary>
	/// With force_in the zoom-in name is passed too.
	/// </summary>
	public override void ZoomOut (bool force_in = false)
	{
		if (force_in) {
			ZoomOut ("DungeonZoomOut", "DungeonZoomIn");
		} else {
			ZoomOut("DungeonZoomOut");
		}
	}
}
