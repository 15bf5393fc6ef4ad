/*
 * Drives the player profile screen and a set of debug actions. A StateMachine on the same object
 * decides visibility. Start registers the ui object with an ActivationController that shows it
 * while the state is "Active", and Update ticks that controller every frame. Each entry into
 * Active refills fame, level caps, name, ids and the premium-time banner from the Session's
 * player, so the values are current whenever the screen opens. The remaining public methods are
 * button handlers that either change the local player directly or send commands through the
 * CommandManager.
 */
using UnityEngine;
using System;
using UnityEngine.UI;
using TMPro;
using Random = UnityEngine.Random;

public partial class PlayerProfileUI : Singleton<PlayerProfileUI> {

	private ActivationController activation = new ActivationController();
    public GameObject ui;

    public Button activationButton;

    public TextMeshProUGUI fame;
    public TextMeshProUGUI fameLevel;
    public TextMeshProUGUI maxHeroLevel;
    public Text nickname;
    public Image fameProgress;
    public Button giveMeStuff;
    public GameObject DebugButtons;
    public GameObject UIDs;
    public TextMeshProUGUI playerId;
    public TextMeshProUGUI deviceId;

    public TextMeshProUGUI premiumTimeTitle;
    public TextMeshProUGUI premiumTimeValue;
    public Image banner;
    public Image changeNameButton;
    public Sprite bannerPremiumTimeEnabled;
    public Sprite bannerPremiumTimeDisabled;
    public Sprite buttonPremiumTimeEnabled;
    public Sprite buttonPremiumTimeDisabled;

    protected override bool Persistent { get { return false; } }
    
	void Update() {
		activation.Update();
	}

    void Start() {
        // The predicate is polled through activation.Update, so ui follows the StateMachine state
        // without any explicit show or hide calls in this class.
        activation.Add(ui, () => { return GetComponent<StateMachine>().CurrentState == "Active"; }, false);

        // Debug controls and the id labels start hidden, and nothing in this class turns them back
        // on.
        DebugButtons.SetActive(false);
        UIDs.SetActive(false);

        premiumTimeTitle.text = "PREMIUM_TIME_TITLE".Localise() + ":";
	}
	
	public void ResetProgress() {
		Singleton<Session>.Instance.ResetProgress();
    }

    public void UnlockAllArchetypes() {
        StartCoroutine(UnlockAllArchetypesCoRoutine());
    }

    /// <summary>
    /// Adds every archetype the player doesn't have yet, one per frame.
    /// </summary>
    private System.Collections.IEnumerator UnlockAllArchetypesCoRoutine() {
        foreach(Archetype archetype in Singleton<ArchetypeManager>.Instance.archetypes) {
            if(!Singleton<Session>.Instance.Player.HasArchetype(archetype)) {
                Singleton<Session>.Instance.Player.AddArchetype(archetype);
                // Yielding only after an actual addition spreads the work over frames; archetypes
                // the player already owns take no frame.
                yield return null;
            }
        }
    }

    public void UnlockAllDungeons() {
        foreach(DungeonSequence sequence in Singleton<DungeonManager>.Instance.DungeonSequences) {
            // Sequences whose lock object is named "FakeDungeon" are left untouched, while a
            // sequence with no lock is always processed.
            if(sequence.dungeonLock &&
               sequence.dungeonLock.name == "FakeDungeon") continue;
            foreach(DungeonBase dungeon in sequence.dungeons) {
                // Every dungeon of each remaining sequence is marked complete and given stars
                // through two calls, and its sequence is marked introduced again for each dungeon.
                Singleton<Session>.Instance.Player.OnDungeonComplete(sequence, dungeon, true);
                Singleton<Session>.Instance.Player.AddDungeonStars(dungeon, 8);
                Singleton<Session>.Instance.Player.AddDungeonStars(dungeon, 64);
                Singleton<Session>.Instance.Player.OnLocationIntroduced(sequence.Id);
            }
        }
    }

    public void GiveMeStuff() {
        Singleton<Session>.Instance.Player.GimmeStuff();
    }

    public void ResetGacha() {
        CommandManager.Command cmd = new CommandManager.Command();
        cmd.cmd = "admin_reset_gacha";
        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(cmd);
        // The validate callback accepts any response, so nothing on this screen reacts to the
        // server's answer.
        packet.validate = (response) => { 
            return true; 
        };
        Singleton<CommandManager>.Instance.AddPacket(packet);
    }

    public void PopulatePit() {
        // The command is sent only when the session targets a local server; otherwise the button
        // does nothing.
        if(Singleton<Session>.Instance.GetServerType() == Session.ServerType.Local) { 
            CommandManager.Command cmd = new CommandManager.Command();
            cmd.cmd = "admin_populate_pit";
            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(cmd);
            packet.validate = (response) => { 
                return true; 
            };
            Singleton<CommandManager>.Instance.AddPacket(packet);

        }
    }
    public void OnStateMachineStateChange(StateMachine.StateChange change) {
        if(change.To == "Active") {
            // Analytics is logged only on a transition from Inactive, not on other entries into
            // Active.
            if(change.From == "Inactive") {
                Analytics.OnNavAction("profile", "main_area", "enter");
            }
            // The fill is the fraction of fame earned toward the next level; for example, 30 fame
            // of 120 needed gives 0.25.
            fameProgress.fillAmount = (float)Singleton<Session>.Instance.Player.Fame / (float)Singleton<Session>.Instance.Player.FameToNextLevel;
            // Adding 1 to both sides leaves the test as FameLevel >= fameLevelCap. Levels are
            // shown one-based, so FameLevel 4 with cap 9 displays "5/10".
            if(Singleton<Session>.Instance.Player.FameLevel + 1 >= Singleton<Session>.Instance.Player.fameLevelCap + 1) {
                fameLevel.text = "CM_MAXED".Localise();
                fame.text = string.Empty;
            } else {
                fameLevel.text = String.Format("{0}/{1}", Singleton<Session>.Instance.Player.FameLevel + 1, Singleton<Session>.Instance.Player.fameLevelCap + 1);
                fame.text = String.Format("{0}/{1}", Singleton<Session>.Instance.Player.Fame, Singleton<Session>.Instance.Player.FameToNextLevel);
            }
            // The archetype level cap is likewise displayed one-based.
            maxHeroLevel.text = String.Format("{0}", Singleton<Session>.Instance.Player.ArchetypeLevelCap + 1);
            nickname.text = Singleton<Session>.Instance.Player.PlayerName;
            playerId.text = "Player ID: " + Singleton<Session>.Instance.PlayerId;
            deviceId.text = "Device ID: " + Singleton<Session>.Instance.DeviceId;

            // The banner art, the button art and the value text all switch on whether the player
            // has any premium time remaining.
            if(Singleton<PremiumTime>.Instance.IsPremiumTimeEnabled()) {
                banner.sprite = bannerPremiumTimeEnabled;
                changeNameButton.sprite = buttonPremiumTimeEnabled;
                premiumTimeValue.text = "PREMIUM_TIME_ENABLED".Localise();
            } else {
                banner.sprite = bannerPremiumTimeDisabled;
                changeNameButton.sprite = buttonPremiumTimeDisabled;
                premiumTimeValue.text = "PREMIUM_TIME_DISABLED".Localise();
            }
    	} else if(change.To == "Inactive" && change.From == "Active") {

        }
    } 

    public void ChangeName() {
		Singleton<TouchScreenKeyboardWrapper>.Instance.Activate(delegate(string player_name) {
            // Whitespace-only input is ignored. Any other name is sent untrimmed, stored on the
            // local player and shown at once, without waiting for the server.
            if(player_name.Trim() != String.Empty) {
                CommandManager.Command cmd = new CommandManager.Command();
                cmd.cmd = "name_update";
                cmd.args.Add("name", player_name);
                CommandManager.Packet packet = new CommandManager.Packet();
                packet.commands.Add(cmd);

                Singleton<Session>.Instance.Player.PlayerName = player_name;
                Singleton<CommandManager>.Instance.AddPacket(packet);
                Singleton<QuestManager>.Instance.OnSetPlayerName();
                nickname.text = Singleton<Session>.Instance.Player.PlayerName;
            }
        }, "ENTER_YOUR_NAME".Localise(), 16, null);
	}

}
