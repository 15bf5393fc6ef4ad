/*
 * Runs the scene side of a battle as a singleton MonoBehaviour. It builds ally and enemy slots,
 * instantiates combatants with health, decks, HUDs and performers, and hands them to the
 * SynchronizedGame component fetched in Awake. Start creates the allies, and StartGame then
 * creates the enemies and calls InitialiseRound to register everyone and compute turn order. Each
 * frame Update gates the pre-fight intro, destroys dead combatants or holds them for a resurrect
 * card, reports kill rewards in a server command packet, and decides when to report a win or loss.
 * _Combatants is the shared roster read by the targeting, neighbour and faction queries; faction 0
 * is the player team and faction 1 the enemies.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using AdvancedInspector;
using System;
using UnityEngine.UI;
using TMPro;


[AdvancedInspector( InspectDefaultItems = true )]
public partial class Game : MonoBehaviour
{
	public Canvas MainCanvas = null;
	public Transform GameUILayer = null;
	public Transform CardUILayer = null;
	public Transform OverlayUILayer = null;
	public Transform OnboardingUILayer = null;
	public Camera UICamera = null;
	public Camera MainCamera = null;
	public Animator CameraAnimator = null;
	public GameObject RunInCamPrefab = null;
	public GameObject LimitBreakCamPrefab = null;
	public GameObject IntroCamPrefab = null;
	public InfoPanel InfoPanel = null;
	[Collection( typeof( FloatyTextType ) )] public List<GameObject> FloatyTextPrefabs;
	public GameObject FloatyTextAnchor = null;
	public GameObject ActionDebuggerPrefab = null;
	public GameObject TargetingLinePrefab = null;
	[Collection( typeof( Card.ECardType ) )] public List<GameObject> TargetIndividualPrefabs;
	[Collection( typeof( Card.ECardType ) )] public List<GameObject> TargetGroupPrefabs;
	public bool ClearGroupTargetWhenIndividualTargeted;
	public float TargetingPreviewDelay;
	/// <summary>
	/// Set to TargetingPreviewDelay whenever ShowTargetingForCombatant shows a combatant's
	/// targeting.
	/// </summary>
	private float CurrentTargetingPreviewDelay = 0.0f;
	private int CurrentPreviewTargetingCombatant;


	public float MaxLightingTint = 0.5f;

	/// <summary>
	/// Generic is pinned to 0, so the values run 0 to 6 in declaration order, ending with
	/// FlurryMiss at 6.
	/// </summary>
	public enum FloatyTextType
	{
		Generic = 0,
		Gold,
		Damage,
		Heal,
		Weakness,
		ShieldDamage,
		FlurryMiss,
	} ;

	/// <summary>
	/// Set to this in Awake; Update, OnPerformerDied and other methods here reach the sim through
	/// it even from inside the instance.
	/// </summary>
	public static Game Instance = null;

	/// <summary>
	/// Looked up by the name "Arena" in ConnectToScene while still null; its two lights then
	/// replace SceneLights.
	/// </summary>
	public BattleArena Arena = null;

	// combatant positions in arena
	public Transform AlliesMarker = null;
	public Transform EnemiesMarker = null;
	/// <summary>
	/// Replaced in Awake by a new transform placed halfway between AlliesMarker and EnemiesMarker.
	/// </summary>
	public Transform CentreMarker = null;
	/// <summary>
	/// Rebuilt from scratch by every CreateEnemies call, one slot per enemy or three when summons
	/// are possible; list index runs left to right along the marker.
	/// </summary>
	public List<CombatantSlot> EnemyPositions = null;
	/// <summary>
	/// CreateStuff appends one slot per ally; a slot's index here is also where SetUpCombatant
	/// inserts a later ally into _Combatants.
	/// </summary>
	public List<CombatantSlot> AllyPositions = null;

	// ui prefabs
	public GameObject PlayerCardUI = null;
	public GameObject CharacterHUD = null;
	public GameObject CameraPrefab = null;
	public Material FlashWhiteMaterial = null;

	public GameObject quitButton = null;
	public GameObject debugButtons = null;

	// scene ui
	public DungeonCompletionUI completionUI = null;

	// ready?
	public BattleIntroUI IntroUI = null;

	/// <summary>
	/// Update holds back the intro while it is playing in PvP, and ShowCoinTossResult starts it.
	/// </summary>
	public CoinTossSequence CoinTossSequence = null;
	// time line reference
	public TimeLine TimeLineUI = null;

	// impact effects
	public GameObject GoldenMonsterImpact = null;
	public GameObject SummonEffect = null;

	// battle progress UI
	public GameObject BattleProgressUI = null;

	public TextMeshProUGUI BattleProgressText = null;
	public TextMeshProUGUI CurrentTurnText = null;
	public GameObject BattleCrescendoUI = null;
	public GameObject BattleCrescendoTurns = null;

	public CardUI CardUI = null;

	/// <summary>
	/// Its alpha doubles as state in UpdateTurnPointer: at 0.05 or below, the next placement snaps
	/// instead of easing.
	/// </summary>
	public CanvasGroup TurnPointer = null;

	/// <summary>
	/// Fetched from this same GameObject in Awake; Update and InitialiseRound call it without
	/// checking for null, only the query wrappers further down do.
	/// </summary>
	[HideInInspector]
	public SynchronizedGame GameManager = null;

	/// <summary>
	/// Roster of combatants still in play. SetUpCombatant appends, or for a later ally inserts at
	/// its slot index; DestroyCombatant removes. Resurrecting combatants stay in it.
	/// </summary>
	private List<Combatant> _Combatants = null;
	/// <summary>
	/// Combatants created since the last run-in pass; InitialiseRound plays their run-in and clears
	/// the list, but only when the action debugger is off.
	/// </summary>
	private List<Combatant> _NewCombatants = null;

	/// <summary>
	/// Hands out the live list itself, so callers see later additions and removals.
	/// </summary>
	public List<Combatant> Combatants
	{
		get
		{
			return _Combatants;
		}
	}

	/// <summary>
	/// UpdateGameSpeed casts the value straight into GameSpeed, so X1, X2 and X4 give speeds of 1,
	/// 2 and 3.
	/// </summary>
	private enum EGameSpeed
	{
		X1 = 1,
		X2 = 2,
		X4 = 3
	}

	/// <summary>
	/// Saved as an int under SpeedKey by ToggleGameSpeed and read back in Awake.
	/// </summary>
	private EGameSpeed GameSpeedMultiplier = EGameSpeed.X1;
	public float GameSpeed { get; set; }
	public float DebugGameSpeed { get; set; }

	public void Awake()
	{
		// get the game sim
		GameManager = GetComponent<SynchronizedGame>();


		// Both lists must exist before Start runs CreateStuff, which fills them through
		// SetUpCombatant.
		_Combatants = new List<Combatant>();
		_NewCombatants = new List<Combatant>();

		// singleton
		Instance = this;

		// get scene lights
		SceneLights = new List<Light>();

		// create the battle centre marker, which is a point between the combatants
		GameObject centre_go = new GameObject();
		CentreMarker = centre_go.transform;
		// The centre marker sits halfway between the two team markers.
		CentreMarker.position = Vector3.Lerp( AlliesMarker.position, EnemiesMarker.position, 0.5f );

		GameSpeed = 1.0f;
		DebugGameSpeed = 1.0f;
		GameSpeedMultiplier = EGameSpeed.X1;
		// The preference key joins the game mode name, one "AutoPlay" for each auto-playing
		// member, and "Speed"; for example Pit mode with two auto-play members gives
		// "PitAutoPlayAutoPlaySpeed", so each mode and auto-play mix keeps its own speed.
		SpeedKey = Singleton<DungeonFlow>.Instance.GameMode.ToString();
		List<CombatTeamMember> members = Singleton<DungeonFlow>.Instance.PlayerTeam.Members;
		foreach ( CombatTeamMember member in members ) {
			if ( member.AutoPlay ) {
				SpeedKey += "AutoPlay";
			}
		}
		SpeedKey += "Speed";
		// The stored int is the enum value that ToggleGameSpeed wrote, cast back to EGameSpeed.
		if ( PlayerPrefs.HasKey( SpeedKey ) ) {
			GameSpeedMultiplier = (EGameSpeed)PlayerPrefs.GetInt( SpeedKey );
		}

		// Applies the loaded setting to GameSpeed and the arrow icons; this reads SpeedButton's
		// first child, so SpeedButton must be assigned before Awake.
		UpdateGameSpeed();
	}

	/// <summary>
	/// Built once in Awake and reused by ToggleGameSpeed when saving.
	/// </summary>
	private string SpeedKey { get; set; }

	// Use this for initialization
	void Start()
	{
		APPDebug.Log( APPDebug.Category.general, "Game Start" );

		bool quickstart = false;

		quickstart = true;


		// The toss happens before CreateStuff because SetUpCombatant reads CoinTossWinner to give
		// the losing side its speed boost.
		DoCoinToss();

		// quickstart is set to true just above, so the quit and debug buttons are always hidden.
		if ( quickstart ) {
			quitButton.SetActive( false );
			debugButtons.SetActive( false );
		}

		// Builds the factions and allies only; enemies wait for StartGame.
		CreateStuff();

		Light[] lights = (Light[])FindObjectsOfType( typeof( Light ) );
		// Empties the light list; RegisterLights adds lights back, and ConnectToScene replaces the
		// list with the arena's lights.
		SceneLights.Clear();
	}

	/// <summary>
	/// Must follow Start's ally creation: enemies have to exist before InitialiseRound registers
	/// every combatant and works out turn order.
	/// </summary>
	public void StartGame()
	{
		CreateEnemies();
		// fire up the combat sequence
		InitialiseRound();

		if ( ActionDebugger.IsActive() ) {
			ActionDebugger.Instance.CollectCards();
		}

		if ( completionUI ) {
			completionUI.gameObject.SetActive( false );
		}
	}

	/// <summary>
	/// Tears down what CreateStuff and SetUpCombatant built: the faction roots, then for each
	/// combatant its performer placement, HUD, card UI and its own object, and finally the roster
	/// entries.
	/// </summary>
	public void DestroyStuff()
	{
		foreach ( Faction faction in Factions ) {
			Destroy( faction.gameObject );
		}
		Factions.Clear();

		foreach ( Combatant combatant in _Combatants ) {
			if ( combatant.Performer ) {
				// The Performer sits under the placement object that SetUpCombatant instantiates,
				// so destroying its parent removes the whole model.
				Destroy( combatant.Performer.transform.parent.gameObject );
			}
			if ( combatant.UI ) {
				Destroy( combatant.UI.gameObject );
			}

			if ( combatant.CardUI ) {
				Destroy( combatant.CardUI.gameObject );
			}

			Destroy( combatant.gameObject );
		}
		_Combatants.Clear();
	}

	public void CreateStuff()
	{

		// Without a DungeonFlow there is no team to build, so nothing is created.
		if ( Singleton<DungeonFlow>.Instance == null ) {
			return;
		}

		// Slot spacing along the marker's local x. It is negative, so index 0 lands on the
		// positive side; with 2 allies the offsets are -0.5 and 0.5, giving x = 1.5 and -1.5.
		float width = -3f;

		// create factions
		Factions = new List<Faction>();
		// Exactly two factions are made, so Factions[0] is the ally team and Factions[1] the enemy
		// team, matching the faction ints used everywhere. Both are moved to first sibling in
		// turn, so EnemyTeam ends up above AllyTeam.
		for ( int i = 0; i < 2; i++ ) {
			GameObject ally_faction_go = new GameObject();
			Faction ally_faction = ally_faction_go.AddComponent<Faction>();
			Factions.Add( ally_faction );
			ally_faction.transform.SetAsFirstSibling();
			if ( i == 0 ) {
				ally_faction.name = "AllyTeam";
			}
			else {
				ally_faction.name = "EnemyTeam";
			}
		}

		// create the allies
		int num_allies = Singleton<DungeonFlow>.Instance.PlayerTeam.GetNumberToCreate();
		// Every slot is built before any ally, so the second loop can fetch each slot by index;
		// each ally slot gets two totem slots.
		for ( int i = 0; i < num_allies; i++ ) {

			float x_offset = 0;
			if ( num_allies > 0 ) {
				x_offset = ( i - ( ( num_allies - 1 ) * 0.5f ) );
			}

			GameObject empty_ally = new GameObject( "AllySlot" + i );
			CombatantSlot combatant_slot = empty_ally.AddComponent<CombatantSlot>();
			combatant_slot.InitialiseTotemSlots( 2 );
			empty_ally.transform.SetParent( AlliesMarker, false );
			empty_ally.transform.localPosition = new Vector3( x_offset * width, 0f, 0f );
			empty_ally.transform.rotation = Quaternion.identity;

			AllyPositions.Add( combatant_slot );
		}

		// Queue members fill slots 0, 1, … in order; a null from the queue leaves that slot empty
		// and logs an error.
		for ( int i = 0; i < num_allies; i++ ) {
			float x_offset = 0;
			if ( num_allies > 0 ) {
				x_offset = ( i - ( ( num_allies - 1 ) * 0.5f ) );
			}

			CombatTeamMember member = Singleton<DungeonFlow>.Instance.PlayerTeam.GetNextInQueue();
			if ( member != null ) {
				GameObject combatant_prefab = member.Archetype.combatantPrefab.Instantiate();
				Combatant combatant = combatant_prefab.GetComponent<Combatant>();

				CombatantSlot combatant_slot = AllyPositions[i];


				Vector3 slot_position = new Vector3( x_offset * width, 0f, 0f );
				// Faction 0 marks an ally; because an archetype is passed, SetUpCombatant takes
				// health and deck from it and ignores the two zero levels.
				SetUpCombatant( combatant, 0/*'...is an ally*/, 0/*...has no level*/, 0/*...has no reward level*/, member.Archetype, combatant_slot );

				Singleton<DungeonFlow>.Instance.PlayerTeam.InitialiseMember( member.Archetype, combatant, combatant.Performer, combatant_slot );
			}
			else {
				APPDebug.LogError(APPDebug.Category.general, "No ally found in queue to create..." );
			}
		}

		// Runs once every ally exists, so player-controlled heroes get card UI and the others an
		// AI.
		SetUpPlayerTeamControl();

		// Expects at least one ally to have been created; index 0 is the first ally, since no
		// enemies have been added yet.
		_Combatants[0].TargetCombatant = null;

		// With debug actions on, the first ally's card UI object is removed.
		if ( Singleton<GameFlow>.Instance.DebugActions ) {
			Destroy( _Combatants[0].CardUI.gameObject );
		}

		//UI
		SetUpAllyDirectionAndRefreshUI();
	}

	/// <summary>
	/// Sets each ally's animator: AllyAlive to 1, HasAlly when there is more than one ally, and
	/// AllyDir 0 for the first ally in roster order and 1 for every later one. For example, with
	/// two allies the first faces one way and the second the other. It then rebuilds the card board
	/// for the current allies. OnPerformerDied calls it again after a replacement joins.
	/// </summary>
	private void SetUpAllyDirectionAndRefreshUI()
	{
		// setup allies
		int index = 0;
		List<Combatant> allies = GetAllies( 0 );
		foreach ( Combatant ally in allies ) {
			if ( ally.Performer ) {
				ally.Performer.SetFloat( "AllyAlive", 1.0f );
				bool has_ally = allies.Count > 1;
				ally.Performer.SetBool( "HasAlly", has_ally );
				float anim_value = index == 0 ? 0.0f : 1.0f;
				ally.Performer.SetFloat( "AllyDir", anim_value );
			}

			index++;
		}

		CardUI.Initialise( allies );
	}

	/// <summary>
	/// Player-controlled heroes that have no card UI get a new CombatantCardUI on the card board;
	/// if they carried a CombatantAI it is removed and the card UI takes over their cards. Heroes
	/// not under player control get a CombatantAI if they lack one. Heroes that already have card
	/// UI or an AI are left alone, so a repeat call only affects newcomers.
	/// </summary>
	private void SetUpPlayerTeamControl()
	{
		List<CombatTeamMember> heroes = Singleton<DungeonFlow>.Instance.PlayerTeam.GetActiveMembers();
		foreach ( CombatTeamMember hero in heroes ) {
			if ( Singleton<DungeonFlow>.Instance.PlayerTeam.IsPlayerControlled( hero ) ) {
				if ( hero.Combatant.CardUI == null ) {
					bool created_ai = false;
					CombatantAI ai = hero.Combatant.gameObject.GetComponent<CombatantAI>();
					if ( ai ) {
						// Unity carries out Destroy at the end of the frame, so the AI component
						// is still attached while the card UI is being set up.
						Destroy( ai );
						created_ai = true;
					}

					GameObject player_card_ui = Instantiate( PlayerCardUI );
					player_card_ui.transform.SetParent( CardUI.BoardContainer.transform, false );
					CombatantCardUI card_ui = player_card_ui.GetComponent<CombatantCardUI>();
					if ( card_ui ) {
						card_ui.Combatant = hero.Combatant;
						hero.Combatant.CardUI = card_ui;
						// SetUpUI and TakeControlOfCards run only when an AI was removed above.
						if ( created_ai ) {
							card_ui.SetUpUI( hero );
							card_ui.TakeControlOfCards();
						}
					}
				}
			}
			else if ( hero.Combatant.gameObject.GetComponent<CombatantAI>() == null ) {
				hero.Combatant.gameObject.AddComponent<CombatantAI>();
			}
		}
	}

	/// <summary>
	/// Common setup for every combatant. It adds a HealthComponent filled from the archetype for
	/// heroes, or from NPCLevel and HealthData for monsters, then sets slot, faction and parent,
	/// creates the HUD, clones the performer placement at the slot, and adds the combatant to the
	/// roster. The combatant must already be an instantiated object whose performerParent or
	/// current Performer parent can be cloned.
	/// </summary>
	public void SetUpCombatant( Combatant combatant, int faction, int level, int reward_level, Archetype archetype, GenericSlot slot )
	{
		var health_component = combatant.gameObject.AddComponent<HealthComponent>();
		if ( archetype ) {
			health_component.MaxHealth = archetype.Health;
			// In Catacombs, ally health is then set from Catacombs.GetHealth for this archetype
			// rather than left at MaxHealth.
			if ( ( faction == 0 ) && ( Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Catacombs ) ) {
				health_component.SetHealth( Singleton<Catacombs>.Instance.GetHealth( archetype ), true );
			}

			// The deck is copied as card GameObjects. Null cards are skipped with an error, and a
			// missing deck leaves CardPrefabs empty.
			combatant.CardPrefabs = new List<GameObject>();
			List<Card> cards = archetype.Deck;
			if ( cards != null ) {
				foreach ( Card card in cards ) {
					if ( ( card ) ) {
						combatant.CardPrefabs.Add( card.gameObject );
					}
					else {
						APPDebug.LogError(APPDebug.Category.general, "Found a null card in deck for " + archetype );
					}
				}
			}
			else {
				APPDebug.LogError(APPDebug.Category.general, "No deck found for " + archetype + " - means he will probs just twitch out and lock the game :(" );
			}

			// The hand size is one more than the archetype manager's setting; a setting of 3 gives
			// 4.
			combatant.CardsInHand = Singleton<ArchetypeManager>.Instance.numberOfCardsInHand + 1;
		}
		else {
			// add the level to the data - this sets the health
			NPCLevel npc_level = combatant.gameObject.AddComponent<NPCLevel>();
			npc_level.Level = level;
			npc_level.RewardLevel = reward_level;
			// Monsters with HealthData take max health for their level; without HealthData they
			// get 100.
			if ( combatant.GetComponent<HealthData>() != null ) {
				health_component.MaxHealth = combatant.gameObject.GetComponent<HealthData>().GetHealth( level );
			}
			else {
				health_component.MaxHealth = 100;
			}

			// Only enemies are checked for MonsterInfo with family and type set, and a failed
			// check only logs.
			if ( faction == 1 ) {
				MonsterInfo data = combatant.GetComponent<MonsterInfo>();
				if ( data == null ) {
					APPDebug.LogError(APPDebug.Category.general, "Monster has no MonsterInfo - won't work correctly with missions etc - " + combatant.gameObject );
				}
				else {
					if ( !data.Data.IsFamilySet() ) {
						APPDebug.LogError(APPDebug.Category.general, "Monster family not set - won't work correctly with missions etc - " + combatant.gameObject );
					}
					if ( !data.Data.IsTypeSet() ) {
						APPDebug.LogError(APPDebug.Category.general, "Monster type not set - won't work correctly with missions etc - " + combatant.gameObject );
					}
				}
			}
		}

		// UI
		slot.Occupant = combatant;
		// Faction doubles as the index into Factions, so it must be 0 or 1.
		combatant.Faction = faction;
		combatant.Archetype = archetype;
		combatant.transform.SetParent( Factions[faction].transform );
		combatant.ParentEffectTarget = Factions[faction];

		// Enemies get an AI here; allies get their controller in SetUpPlayerTeamControl.
		if ( faction == 1 ) {
			combatant.gameObject.AddComponent<CombatantAI>();

		}

		GameObject character_hud = Instantiate( CharacterHUD );
		CombatantUI character_hud_ui = character_hud.GetComponent<CombatantUI>();
		combatant.UI = character_hud_ui;
		character_hud_ui.Combatant = combatant;
		character_hud.transform.SetParent( GameUILayer, false );

		// create monster
		GameObject preferred_placement = null;
		// The placement comes from performerParent when that resolves, otherwise from the parent
		// of the Performer already on the combatant; either way it is cloned at the slot's
		// position and rotation.
		if ( combatant.performerParent.GetReference() != null ) {
			preferred_placement = Instantiate( combatant.performerParent.GetReference(), slot.transform.position, slot.transform.rotation ) as GameObject;
		}
		else {
			preferred_placement = Instantiate( combatant.Performer.transform.parent.gameObject, slot.transform.position, slot.transform.rotation ) as GameObject;
		}

		// From here on, Performer points at the clone's performer rather than the one it was
		// cloned from.
		combatant.Performer = preferred_placement.GetComponentInChildren<Performer>();
		combatant.Performer.Combatant = combatant;
		combatant.Performer.Slot = slot.gameObject;

		combatant.Performer.SetUpBigHead();

		// In PvP, every combatant on the side that lost the toss gets the speed-boost effect at
		// archetype.Level.
		if ( ShouldUseCoinTossResult() ) {
			if ( CoinTossWinner != faction ) {
				combatant.InstantiateEffect( coinTossSpeedBoostPrefab, archetype.Level );
			}
		}

		// set position/rotation
		preferred_placement.transform.SetParent( slot.transform, true );
		preferred_placement.transform.localPosition = Vector3.zero;

		// remember this combatant so we can add to game manager later
		_NewCombatants.Add( combatant );

		// An ally created while the roster already holds someone, such as a replacement, is
		// inserted at its slot's index so that ally order follows slot order; for example, a
		// newcomer in AllyPositions[1] becomes _Combatants[1]. If the slot is not in
		// AllyPositions, the ally is not added at all. The first combatant and every enemy are
		// appended.
		if ( faction == 0 && _Combatants.Count > 0 ) {
			int index = -1;
			for ( int i = 0; i < AllyPositions.Count; i++ ) {
				if ( AllyPositions[i] == slot ) {
					index = i;
				}
			}
			if ( index != -1 ) {
				_Combatants.Insert( index, combatant );
			}
		}
		else {
			_Combatants.Add( combatant );
		}
	}

	private void CreateAllies()
	{
	}

	/// <summary>
	/// For enemies, returns a random free slot from EnemyPositions; the result is null when none is
	/// free and for faction 0.
	/// </summary>
	public CombatantSlot GetFreeSlot( int faction )
	{
		if ( faction == 0 ) {
		}
		else {
			// if any slots free, throw at random free one
			List<CombatantSlot> free_slots = new List<CombatantSlot>();
			foreach ( CombatantSlot pos in EnemyPositions ) {
				if ( pos.IsFree() ) {
					free_slots.Add( pos );
				}
			}
			if ( free_slots.Count > 0 ) {
				return free_slots[UnityEngine.Random.Range( 0, free_slots.Count )];
			}
		}
		return null;
	}

	public void CreateEnemies()
	{
		// The room index is shown one-based: index 0 reads as battle 1 of NumRoomsText.
		if ( BattleProgressText ) {
			BattleProgressText.text = string.Format( "HUD_BATTLE".Localise(), ( Singleton<DungeonFlow>.Instance.CurrentRoomNumber + 1 ).ToString(), Singleton<DungeonFlow>.Instance.NumRoomsText );

			// The progress bar stays hidden until onboarding step "ShowBattleProgress" is
			// completed.
			if ( ( BattleProgressUI ) && ( !Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted( "ShowBattleProgress" ) ) ) {
				BattleProgressUI.SetActive( false );
			}
			else {
				BattleProgressUI.SetActive( true );
			}
		}

		// Enemy slots are spaced 3.5 units apart, slightly wider than the allies' 3.
		float width = -3.5f;

		var combatants = Singleton<DungeonFlow>.Instance.CurrentRoom.combatants;

		if ( ActionDebugger.IsActive() ) {
			ActionDebugger.Instance.Enemies = Singleton<DungeonFlow>.Instance.CurrentRoom.combatants;
		}
		int num_combatants = combatants.Count;

		int slot_index = 0;
		int max_slots = 3;

		// If any enemy's deck or limit-break card holds a SummonCombatant, three slots are laid
		// out whatever the enemy count, so slots beyond the enemy count exist and start empty.
		bool use_three_slots = false;
		foreach ( var combatant_data in combatants ) {
			foreach ( GameObject prefab in combatant_data.combatant.CardPrefabs ) {
				if ( prefab ) {
					SummonCombatant[] summon_combatants = prefab.GetComponentsInChildren<SummonCombatant>( true );
					if ( summon_combatants.Length > 0 ) {
						use_three_slots = true;
					}
				}
			}

			if ( combatant_data.combatant.LimitBreakCardPrefab ) {
				Card card = combatant_data.combatant.LimitBreakCardPrefab.GetComponent<Card>();
				if ( card ) {
					SummonCombatant[] summon_combatants = card.GetComponentsInChildren<SummonCombatant>( true );
					if ( summon_combatants.Length > 0 ) {
						use_three_slots = true;
					}
				}
			}
		}

		// Slots from the previous room are destroyed before a new list replaces them.
		if ( EnemyPositions != null ) {
			foreach ( CombatantSlot slot in EnemyPositions ) {
				Destroy( slot.gameObject );
			}
		}

		System.GC.Collect();
		EnemyPositions = new List<CombatantSlot>();

		int required_slots = num_combatants;
		if ( use_three_slots ) {
			required_slots = max_slots;
		}
		// With 3 slots the offsets are -1, 0 and 1, giving x = 3.5, 0 and -3.5; each slot is
		// turned 180° about y to face the allies.
		for ( int i = 0; i < required_slots; i++ ) {
			float x_offset = 0;
			if ( required_slots > 0 ) {
				x_offset = ( i - ( ( required_slots - 1 ) * 0.5f ) );
			}

			GameObject empty_enemy = new GameObject( "EnemySlot" + i );
			CombatantSlot combatant_slot = empty_enemy.AddComponent<CombatantSlot>();
			empty_enemy.transform.SetParent( EnemiesMarker, false );
			empty_enemy.transform.localPosition = new Vector3( x_offset * width, 0f, 0f );
			empty_enemy.transform.rotation = Quaternion.AngleAxis( 180f, Vector3.up );


			EnemyPositions.Add( combatant_slot );
		}

		// A lone enemy in a three-slot layout takes the middle slot, index 1. Otherwise enemies
		// fill from slot 0, so two enemies in three slots take 0 and 1.
		if ( required_slots == 3 && num_combatants == 1 ) {
			slot_index = 1;
		}

		// Level and reward level are the room entry's offset plus the dungeon's values for the
		// current difficulty; an offset of 2 on difficulty level 10 gives level 12.
		foreach ( var combatant_data in combatants ) {
			CombatantSlot combatant_slot = EnemyPositions[slot_index];
			slot_index++;

			Archetype combatant_archetype = combatant_data.archetype;
			CreateEnemyCombatant( combatant_data.combatant.gameObject, combatant_data.levelOffset + Singleton<DungeonFlow>.Instance.Dungeon.GetDifficultyLevel( Singleton<DungeonFlow>.Instance.Difficulty ), combatant_data.levelOffset + Singleton<DungeonFlow>.Instance.Dungeon.GetRewardLevel( Singleton<DungeonFlow>.Instance.Difficulty ), combatant_archetype, combatant_slot );
		}

		// Moving CardUI to the last sibling draws it over its siblings.
		if ( this.CardUI ) {
			this.CardUI.transform.SetAsLastSibling();
		}
	}

	/// <summary>
	/// Instantiates from the prefab's Combatant and sets it up as faction 1; returns null when the
	/// prefab or slot is missing.
	/// </summary>
	public Combatant CreateEnemyCombatant( GameObject combatant_prefab, int level, int reward_level, Archetype archetype, CombatantSlot slot )
	{
		if ( ( combatant_prefab ) && ( slot ) ) {
			GameObject combatant_ob = combatant_prefab.GetComponent<Combatant>().Instantiate();
			Combatant combatant = combatant_ob.GetComponent<Combatant>();

			SetUpCombatant( combatant, 1, level, reward_level, archetype, slot );

			return combatant;
		}

		return null;
	}

	public void InitialiseRound()
	{
		// show characters
		List<CombatTeamMember> heroes = Singleton<DungeonFlow>.Instance.PlayerTeam.GetPlayerControlledHeroes();
		// Card UI for player-controlled heroes is switched back on each round.
		foreach ( CombatTeamMember hero in heroes ) {
			if ( hero.Combatant.CardUI != null ) {
				hero.Combatant.CardUI.gameObject.SetActive( true );
			}
		}

		// The sim's own InitialiseRound runs before any combatant is registered, and
		// CalculateTurnOrder runs only after all of them are.
		GameManager.InitialiseRound();

		// add all the combatants to the combat manager
		for ( int i = 0; i < Combatants.Count; i++ ) {
			HealthComponent health = Combatants[i].GetComponent<HealthComponent>();
			// Combatants marked Resurrecting are left out; Update removed them from the sim when
			// it held them for a resurrect card.
			if ( !health.Resurrecting ) {
				GameManager.RegisterCombatant( Combatants[i] );
			}
			if ( Combatants[i].UI ) {
				Combatants[i].UI.gameObject.SetActive( true );
			}
		}

		GameManager.CalculateTurnOrder();

		// With the action debugger active, run-ins are skipped and _NewCombatants keeps its
		// entries.
		if ( !ActionDebugger.IsActive() ) {
			// The intro UI stays hidden until onboarding step "ShowBattleIntroUI" is completed.
			if ( !Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted( "ShowBattleIntroUI" ) ) {
				IntroUI.gameObject.SetActive( false );
			}

			foreach ( Combatant combatant in _NewCombatants ) {
				if ( combatant.Performer ) {
					// Allies run in only in the first room while no hero has died; enemies run in
					// only from the second room on. A replacement ally therefore does not run in
					// here, because OnPerformerDied calls RunIntoPlace for it.
					if ( ( ( combatant.Faction == 0 ) && ( Singleton<DungeonFlow>.Instance.CurrentRoomNumber == 0 ) && ( Singleton<DungeonFlow>.Instance.PlayerTeam.GetDeadMembers().Count == 0 ) ) ||
						 ( ( combatant.Faction == 1 ) && ( Singleton<DungeonFlow>.Instance.CurrentRoomNumber > 0 ) ) ) {
						combatant.Performer.RunIntoPlace();
					}
				}
			}
			_NewCombatants.Clear();
		}

		Singleton<Onboarding.OnboardingManager>.Instance.SendEvent( "InitialiseRound" );
	}

	/// <summary>
	/// Computes two slots for a combatant. card_play_order puts enemies first, then auto-play
	/// heroes, then player-controlled heroes. attack_order puts player heroes before auto-play
	/// heroes, with the whole ally side before or after the enemies. If the combatant is in neither
	/// hero list, both refs keep the values passed in; an enemy missing from the roster gets -1 as
	/// its card order.
	/// </summary>
	public void GetTurnOrder( Combatant combatant, ref int attack_order, ref int card_play_order )
	{
		List<Combatant> enemies = GetEnemies( 0 );
		List<Combatant> allies = GetAllies( 0 );
		// Allies attack first under the default dungeon order; in PvP the toss overrides this.
		bool ally_attack_first = Singleton<DungeonFlow>.Instance.Dungeon.attackOrder == DungeonBase.AttackOrder.Default;

		if ( ShouldUseCoinTossResult() ) {
			ally_attack_first = CoinTossWinner == 0;
		}

		if ( combatant.Faction == 0 ) {


			List<CombatTeamMember> heroes = Singleton<DungeonFlow>.Instance.PlayerTeam.GetPlayerControlledHeroes();
			List<CombatTeamMember> auto_heroes = Singleton<DungeonFlow>.Instance.PlayerTeam.GetAutoPlayHeroes();

			int index = 0;
			// Example, allies first, with 2 enemies, 1 auto hero and 1 player hero: the auto hero
			// plays card 0+2 = 2 and attacks 0+1 = 1.
			foreach ( CombatTeamMember member in auto_heroes ) {
				if ( member.Combatant == combatant ) {
					card_play_order = index + enemies.Count;

					if ( ally_attack_first ) {
						attack_order = index + heroes.Count;
					}
					else {
						attack_order = enemies.Count + index + heroes.Count;
					}
				}
				index++;
			}

			index = 0;
			// Continuing the example, the player hero plays card 0+1+2 = 3 and attacks 0.
			foreach ( CombatTeamMember member in heroes ) {
				if ( member.Combatant == combatant ) {
					card_play_order = index + auto_heroes.Count + enemies.Count;

					if ( ally_attack_first ) {
						attack_order = index;
					}
					else {
						attack_order = enemies.Count + index;
					}
				}
				index++;
			}

		}
		else {
			// Continuing the example, enemy i plays card i and attacks 2+i (2 and 3), because
			// allies.Count is 2.
			int index = -1;
			for ( int i = 0; i < enemies.Count; i++ ) {
				if ( enemies[i] == combatant ) {
					index = i;
					break;
				}
			}

			card_play_order = index;

			if ( ally_attack_first ) {
				attack_order = allies.Count + index;
			}
			else {
				attack_order = index;
			}

		}
	}

	/// <summary>
	/// True when the player side has lost or this is the dungeon's last battle; CheckForRoundFinish
	/// uses it to cut short allies' prepared actions.
	/// </summary>
	public bool ShouldDoCelebration()
	{
		if ( HasFactionLost( 0 ) ) {
			return true;
		}

		return Singleton<DungeonFlow>.Instance.IsLastBattle();
	}




	// Scenery etc
	public List<Light> SceneLights = null;

	/// <summary>
	/// Adds every Light under the object; Update later prunes lights that have been destroyed.
	/// </summary>
	public void RegisterLights( GameObject ob )
	{
		Light[] lights = ob.GetComponentsInChildren<Light>();

		SceneLights.AddRange( lights );
	}

	private void AddAllCamerasToPool()
	{
		GameCamera.CreateCamera( RunInCamPrefab, 1, true );
		GameCamera.CreateCamera( LimitBreakCamPrefab, 3, false );
		GameCamera.CreateCamera( IntroCamPrefab, 3, false );
	}

	/// <summary>
	/// Binds to the loaded arena scene. It finds the Arena object, applies the dungeon's theme
	/// override and resets SceneLights to the arena's two lights, then swaps the scene's "Main
	/// Camera" for an instance of CameraPrefab, copying clear settings and fog. Each half runs only
	/// while its field is still null, so later calls do nothing once connected.
	/// </summary>
	public void ConnectToScene()
	{
		if ( Arena == null ) {
			GameObject arena = GameObject.Find( "Arena" );
			if ( arena ) {
				Arena = arena.GetComponent<BattleArena>();

				if ( Singleton<DungeonFlow>.Instance.Dungeon.overrideEnvironmentTheme &&
					Singleton<DungeonFlow>.Instance.Dungeon.environmentTheme ) {
					Arena.DefaultTheme = Singleton<DungeonFlow>.Instance.Dungeon.environmentTheme;
				}
				SceneLights = new List<Light>();
				SceneLights.Add( Arena.DirectionalLight );
				SceneLights.Add( Arena.PointLight );
			}
		}

		if ( MainCamera == null ) {
			GameObject main_camera_ob = GameObject.Find( "Main Camera" );
			if ( main_camera_ob ) {
				GameObject new_camera_ob = Instantiate( CameraPrefab );
				MainCamera = new_camera_ob.GetComponent<Camera>();
				if ( MainCamera ) {
					CameraAnimator = new_camera_ob.GetComponent<Animator>();
					Camera old_camera = main_camera_ob.GetComponent<Camera>();
					if ( old_camera ) {
						// Background colour and clear flags carry over, so the new camera clears
						// the screen the way the scene's camera did.
						MainCamera.backgroundColor = old_camera.backgroundColor;
						MainCamera.clearFlags = old_camera.clearFlags;
					}
				}

				// setup the global fog
				GlobalFog global_fog = main_camera_ob.GetComponent<GlobalFog>();
				GlobalFog new_global_fog = new_camera_ob.GetComponent<GlobalFog>();
				// Fog is copied only when both cameras have GlobalFog. FastFog is then added to
				// the new camera, either with fixed distances of 20 to 60 and the GlobalFog
				// colour, or with the old camera's FastFog values.
				if ( global_fog && new_global_fog ) {
					new_global_fog.fogMode = global_fog.fogMode;
					new_global_fog.startDistance = global_fog.startDistance;
					new_global_fog.globalDensity = global_fog.globalDensity;
					new_global_fog.heightScale = global_fog.heightScale;
					new_global_fog.height = global_fog.height;
					new_global_fog.globalFogColor = global_fog.globalFogColor;

					FastFog fast_fog = main_camera_ob.gameObject.GetComponent<FastFog>();
					if ( fast_fog == null ) {
						fast_fog = MainCamera.gameObject.AddComponent<FastFog>();
						fast_fog.startDist = 20;
						fast_fog.endDist = 60;
						fast_fog.fogColor = new_global_fog.globalFogColor;
					}
					else {
						FastFog existing_fast_fog = fast_fog;
						fast_fog = MainCamera.gameObject.AddComponent<FastFog>();
						fast_fog.startDist = existing_fast_fog.startDist;
						fast_fog.endDist = existing_fast_fog.endDist;
						fast_fog.fogColor = existing_fast_fog.fogColor;
						fast_fog.backgroundColor = existing_fast_fog.backgroundColor;
					}

					// Only one fog stays on. Without screen-space effects, GlobalFog and any
					// MobileBloom are disabled and FastFog runs; otherwise FastFog is disabled.
					if ( !Settings.AllowScreenSpaceEffects() ) {
						new_global_fog.enabled = false;

						MobileBloom mobile_bloom = MainCamera.gameObject.GetComponent<MobileBloom>();
						if ( mobile_bloom ) {
							mobile_bloom.enabled = false;
						}
					}
					else {
						fast_fog.enabled = false;
					}


				}

				// The old camera is destroyed only after its values have been copied, and the
				// camera pool is created once, for the new camera.
				Destroy( main_camera_ob );

				AddAllCamerasToPool();
			}
		}
	}

	/// <summary>
	/// Per-frame battle driver. Its order matters: intro gating, then death handling, then
	/// end-of-round checks, then HUD visibility, then turn and time expiry. Apart from pruning
	/// lights, nothing runs until the roster has combatants.
	/// </summary>
	private void Update()
	{
		// Unity's overloaded == makes destroyed lights compare equal to null, so this removes
		// them.
		SceneLights.RemoveAll( x => x == null );

		if ( ( _Combatants == null ) || ( _Combatants.Count == 0 ) ) {
			return;
		}

		// intro UI
		if ( GameManager.IsWaitingToStart() ) {
			// Before the fight starts, this waits for any PvP toss animation to finish, for the
			// intro UI not to be up already, and for every performer to stop running in.
			if ( !ShouldUseCoinTossResult() || !CoinTossSequence.IsPlaying() ) {
				if ( !IntroUI.gameObject.activeSelf ) {
					bool ready = true;
					foreach ( Combatant combatant in _Combatants ) {
						if ( ( combatant.Performer ) && ( combatant.Performer.IsRunning() ) ) {
							ready = false;
						}
					}
					if ( ready ) {
						foreach ( Combatant combatant in _Combatants ) {
							if ( combatant != null && combatant.UI != null ) {
								combatant.UI.OnBeginRound();
							}
						}
						// From the second room on, or after any hero has died, the round begins at
						// once. In the first fight, onboarding gets "ReadyToBeginFight" and the
						// intro UI is shown, unless an onboarding card controller reports it can't
						// show cards yet.
						if ( Singleton<DungeonFlow>.Instance.CurrentRoomNumber > 0 || Singleton<DungeonFlow>.Instance.PlayerTeam.GetDeadMembers().Count > 0 ) {
							Instance.GameManager.BeginRound();
						}
						else {
							Singleton<Onboarding.OnboardingManager>.Instance.SendEvent( "ReadyToBeginFight" );

							if ( ( GameManager.OnboardingCardController == null ) || GameManager.OnboardingCardController.CanShowCards() ) {
								IntroUI.gameObject.SetActive( true );
								IntroUI.Show();
							}
						}
					}
				}
			}
		}

		// remove all dead characters
		List<Combatant> unconscious = _Combatants.FindAll( x => !( x.GetComponent<HealthComponent>().IsAliveOrResurrecting() ) );
		// A combatant counts as fallen when it is neither alive nor resurrecting. Each one gets
		// its death trigger, and each fallen enemy with NPCLevel grants rewards and reports the
		// kill.
		foreach ( Combatant combatant in unconscious ) {
			if ( combatant.Performer ) {
				combatant.Performer.SetTriggerDeath( true );
			}
			if ( combatant.Faction == 1 ) {
				NPCLevel npc_level = combatant.GetComponent<NPCLevel>();
				if ( npc_level ) {
					int reward_level = npc_level.RewardLevel;

					List<String> rewards = new List<string>();
					// Outside Catacombs, rewards are given in sorted order with their ids
					// collected for the server, and feeder card rewards are given as well; in
					// Catacombs the id list stays empty.
					if ( Singleton<DungeonFlow>.Instance.GameMode != DungeonFlow.EGameMode.Catacombs ) {
						List<Reward> sorted_rewards = Reward.GetSortedRewards( combatant );
						foreach ( Reward reward in sorted_rewards ) {
							reward.GiveReward( "monster", reward_level );
							rewards.Add( reward.Id );
						}

						List<FeederCardReward> feeder_cards = combatant.GetComponents<FeederCardReward>().ToList();
						foreach ( FeederCardReward feeder_card in feeder_cards ) {
							feeder_card.GiveReward( "monster" );
						}
					}

					// The loot factor multiplies every relative ModifyLootValue effect on all
					// allies; two effects of 1.5 and 2 give 3. Effects using an absolute value are
					// skipped.
					float loot_factor = 1.0f;
					List<Combatant> allies = Instance.GetAllies( 0 );
					foreach ( Combatant ally in allies ) {
						List<ModifyLootValue> effects = ally.GetActiveEffectsOfType<ModifyLootValue>( false );
						foreach ( ModifyLootValue effect in effects ) {
							if ( !effect.UseAbsoluteValue ) {
								loot_factor *= effect.Factor;
							}
						}
					}

					Singleton<DungeonCompletion>.Instance.kills++;


					// The kill_enemy command carries reward ids, loot factor, reward level and the
					// archetype ids of active members; its validate callback only logs the
					// response and accepts it.
					CommandManager.Command command = new CommandManager.Command
					{
						cmd = "kill_enemy"
					};
					command.args.Add( "rewards", rewards );
					command.args.Add( "factor", loot_factor );
					command.args.Add( "level", reward_level );

					List<string> archetypes = new List<string>();
					List<CombatTeamMember> members = Singleton<DungeonFlow>.Instance.PlayerTeam.GetActiveMembers();
					members.ForEach( x => archetypes.Add( x.Archetype.Id ) );
					command.args.Add( "archetypes", archetypes );

					CommandManager.Packet packet = new CommandManager.Packet();
					packet.commands.Add( command );

					packet.validate = delegate ( object response ) {

						APPDebug.Log(APPDebug.Category.network, "Server  response: " + response );

						// return true to say "yes, all is good"
						return true;
					};

					Singleton<CommandManager>.Instance.AddPacket( packet );
				}
			}
			else {
				// tell all allies that an ally has died
				List<Combatant> allies = GetAllies( combatant.Faction );
				foreach ( Combatant ally in allies ) {
					if ( ally.Performer ) {
						ally.Performer.SetFloat( "AllyAlive", 0.0f );
					}
				}
			}
		}

		// This second pass over the same list decides, for each fallen combatant, whether to
		// destroy it or hold it for a resurrect card. A same-faction ally is considered only while
		// alive, and only for OnAllyDead ability cards at level 0 or above that have no target
		// yet.
		foreach ( Combatant combatant in unconscious ) {
			bool destroy = true;

			// tell all allies that an ally has died
			List<Combatant> allies = GetAllies( combatant.Faction );
			foreach ( Combatant ally in allies ) {

				HealthComponent health = ally.GetComponent<HealthComponent>();
				if ( health && health.IsAlive() ) {
					ArchetypeAbilityPlayCard[] play_cards = ally.GetComponentsInChildren<ArchetypeAbilityPlayCard>();
					foreach ( ArchetypeAbilityPlayCard play_card in play_cards ) {
						if ( ( play_card ) && ( play_card.Ability ) && ( play_card.Ability.Level >= 0 ) && ( play_card.playCondition == ArchetypeAbilityPlayCard.EPlayCondition.OnAllyDead ) && ( play_card.target == null ) ) {
							// A card with a Resurrect component claims the fallen combatant. It is
							// removed from the sim now and marked Resurrecting, so the first pass
							// stops counting it as fallen and InitialiseRound won't register it,
							// and it stays in the roster.
							Resurrect resurrect = play_card.Card.GetComponentInChildren<Resurrect>( true );
							if ( resurrect ) {
								play_card.target = combatant;

								GameManager.RemoveCombatant( combatant ); //make sure we avoid adding and removing later, otherwise there will be errors!
								HealthComponent combatant_health = combatant.GetComponent<HealthComponent>();
								if ( combatant_health ) {
									combatant_health.Resurrecting = true;
								}

								// The ally's animator goes back to AllyAlive 1.
								ally.Performer.SetFloat( "AllyAlive", 1.0f );
								destroy = false;
							}
							else {
								// Other OnAllyDead cards pick a random target from those their
								// targeting allows for the ally.
								CombatantTargeting targeting = play_card.Card.GetComponentInChildren<CombatantTargeting>( true );
								if ( ( targeting ) && ( play_card.target == null ) ) {
									List<Combatant> targets = targeting.GetPotentialCombatantTargets( ally );
									play_card.target = targets[UnityEngine.Random.Range( 0, targets.Count )];
								}
							}
						}
					}
				}
			}

			if ( destroy ) {
				DestroyCombatant( combatant );
			}
		}

		// Only in a frame where someone fell does a lost faction make the sim wait for death
		// animations. HasFactionLost(1) also destroys the remaining enemies when every one of them
		// is resurrecting or has no HealthComponent.
		if ( unconscious.Count > 0 ) {
			if ( HasFactionLost( 0 ) || HasFactionLost( 1 ) ) {
				GameManager.WaitForDeathAnimations();
			}
		}

		if ( GameManager.IsWaitingForCelebrationAnimations() ) {

			// On the last battle or a player loss, the tap-to-exit prompt appears.
			if ( Singleton<DungeonFlow>.Instance.IsLastBattle() || HasFactionLost( 0 ) ) {
				Instance.tapToExit.gameObject.SetActive( true );
			}

			// The round is ready once every checked performer can finish and no checked card is
			// performing or waiting to finish. While enemies remain, allies are not checked.
			bool ready = true;
			List<Combatant> enemies = _Combatants.FindAll( x => x.Faction == 1 );
			foreach ( Combatant combatant in _Combatants ) {
				if ( ( enemies.Count > 0 ) && ( combatant.Faction == 0 ) ) {
					// don't wait for allies to complete celebrations if we're going straight to the next battle
				}
				else {
					if ( ( combatant.Performer ) && ( !combatant.Performer.IsReadyToFinishRound() ) ) {
						ready = false;
					}

					if ( combatant.CardInPlay ) {
						if ( ( combatant.CardInPlay.CurrentState == Card.ECardState.PerformingAction ) ||
							 ( combatant.CardInPlay.CurrentState == Card.ECardState.WaitingToFinish ) ) {
							ready = false;
						}
					}
				}
			}

			// On the last battle nothing is reported from here; only the tap-to-exit prompt is
			// shown.
			if ( ( ready ) && ( !Singleton<DungeonFlow>.Instance.IsLastBattle() ) ) {
				ReportRoundResults();
			}
		}


		// The progress bar shows after onboarding while no InfoBoxUI is open; in Pit mode it is
		// switched off again further down in the same frame.
		if ( BattleProgressUI ) {
			if ( Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted( "ShowBattleProgress" ) && InfoBoxUI.Instance == null ) {
				BattleProgressUI.SetActive( true );
			}
			else {
				BattleProgressUI.SetActive( false );
			}
		}

		// Round-only HUD shows while a round is playing and no InfoBoxUI is open.
		bool visible = GameManager.IsPlayingRound() && InfoBoxUI.Instance == null;
		if ( Singleton<DungeonFlow>.Instance ) {
			if ( Singleton<BattleCrescendoManager>.Instance.IsValidGameMode( Singleton<DungeonFlow>.Instance.GameMode ) ) {
				if ( Singleton<BattleCrescendoManager>.Instance.ShouldEnableUI() ) {
					BattleCrescendoUI.SetActive( true );
				}

				BattleCrescendoUI.SetActive( visible );

				BattleCrescendoTurns.SetActive( visible );
			}
			else {
				BattleCrescendoUI.SetActive( false );
				BattleCrescendoTurns.SetActive( false );
			}

			UpdateBragUI();

			if ( Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Pit ) {
				this.WinStreakUI.SetActive( true );

				// The Pit timer appears once fewer than 300 seconds, five minutes, are left in the
				// current event.
				if ( ( Singleton<Pit>.Instance ) && ( Singleton<Pit>.Instance.SecondsToCurrentEventEnd < 300 ) ) {
					this.PitTimerUI.SetActive( true );
				}
				else {
					this.PitTimerUI.SetActive( false );
				}

				BattleProgressUI.SetActive( false );

				this.WinStreakUI.SetActive( visible );
			}
			else {
				this.WinStreakUI.SetActive( false );
				this.PitTimerUI.SetActive( false );
			}
		}

		// The speed button shows with the round HUD, and only once onboarding step "CanAutoBattle"
		// is completed.
		SpeedButton.gameObject.SetActive( visible && Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted( "CanAutoBattle" ) );

		bool time_expired = false;

		if ( Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Pit ) {
			if ( ( Singleton<Pit>.Instance ) && ( Singleton<Pit>.Instance.SecondsToCurrentEventEnd <= 0 ) ) {
				time_expired = true;
			}
		}

		// Running out of turns, or the Pit event ending during a round, kills every ally at once
		// by zeroing health and playing death animations; the fallen-combatant pass picks them up
		// on a later frame.
		if ( GameManager.IsPlayingRound() ) {
			if ( GameManager.HasRunOutOfTurns() || time_expired ) {
				List<Combatant> allies = GetAllies( 0 );
				foreach ( Combatant ally in allies ) {
					if ( ally ) {
						HealthComponent health = ally.GetComponent<HealthComponent>();
						if ( health ) {
							health.SetHealth( 0, true );
						}
						if ( ally.Performer ) {
							ally.Performer.PlayDeathAnimation();
						}
					}
				}
			}
		}
	}

	private void LateUpdate()
	{
	}

	/// <summary>
	/// Moves the bobbing turn arrow over an acting combatant: one ready to play a card, or one
	/// performing an action with a card in play but not a card action. Under the action debugger,
	/// being the selected combatant replaces the ready check. The arrow eases toward the
	/// performer's TextRoot and fades in, and it hides at once if any qualifying target is off
	/// screen.
	/// </summary>
	public void UpdateTurnPointer()
	{
		if ( ( TurnPointer ) ) {
			bool is_visible = false;
			bool offscreen = false;

			float AMPLITUDE = 10f;
			float FREQUENCY = 5;
			float pos_y = 0;
			// The vertical bob is ±10 units at 5 radians per second, about 0.8 cycles a second.
			Vector3 offset = new Vector3( 0, pos_y + ( Mathf.Cos( Time.timeSinceLevelLoad * FREQUENCY ) * AMPLITUDE ), 0 );

			// At nearly zero opacity the arrow jumps straight to its target instead of sliding
			// from its old spot.
			bool initialising = TurnPointer.alpha <= 0.05f;

			foreach ( Combatant combatant in _Combatants ) {
				if ( ( combatant ) && ( combatant.Performer ) ) {

					if ( ActionDebugger.IsActive() ) {
						if ( ( ActionDebugger.Instance.SelectedCombatant == combatant ) ||
										   ( GameManager.IsCombatantPerformingAction( combatant ) && !combatant.PerformingCardAction && combatant.CardInPlay != null ) ) {
							is_visible = true;
							Vector3 pos = TurnPointer.transform.localPosition;
							Transform text_root = combatant.Performer.GetAttachment( AttachmentPoint.TextRoot );
							if ( ( text_root ) && ( Instance.WorldPosToUI( text_root.position, ref pos ) ) ) {
								if ( initialising ) {
									TurnPointer.transform.localPosition = pos + offset;
								}
								else {
									// A lerp factor of deltaTime×10 closes about a sixth of the
									// gap each frame at 60 fps.
									TurnPointer.transform.localPosition = Vector3.Lerp( TurnPointer.transform.localPosition, pos + offset, Time.deltaTime * 10 );
								}
							}
							else {
								offscreen = true;
							}
						}
					}
					else {
						if ( ( GameManager.IsCombatantReadyToPlayCard( combatant ) ) ||
										   ( GameManager.IsCombatantPerformingAction( combatant ) && !combatant.PerformingCardAction && combatant.CardInPlay != null ) ) {
							is_visible = true;
							Vector3 pos = TurnPointer.transform.localPosition;
							Transform text_root = combatant.Performer.GetAttachment( AttachmentPoint.TextRoot );
							if ( ( text_root ) && ( Instance.WorldPosToUI( text_root.position, ref pos ) ) ) {
								if ( initialising ) {
									TurnPointer.transform.localPosition = pos + offset;
								}
								else {
									TurnPointer.transform.localPosition = Vector3.Lerp( TurnPointer.transform.localPosition, pos + offset, Time.deltaTime * 10 );
								}
							}
							else {
								offscreen = true;
							}
						}
					}
				}
			}

			if ( offscreen ) {
				TurnPointer.alpha = 0;
			}
			else {
				float target_opacity = is_visible ? 1.0f : 0.0f;
				// Opacity eases toward 1 when a combatant qualified this frame and toward 0
				// otherwise, at the same deltaTime×10 rate.
				TurnPointer.alpha = Mathf.Lerp( TurnPointer.alpha, target_opacity, Time.deltaTime * 10 );
			}
		}
	}

	/// <summary>
	/// Removes a combatant for good; null does nothing. A player team member is marked dying, and
	/// when the queue has another member its summons tracked by OnAllyDead cards are destroyed,
	/// Catacombs is told of the death, and the sim waits for a replacement. In every case the card
	/// UI hides, health display refreshes, and the combatant leaves roster and sim before its
	/// GameObject is destroyed.
	/// </summary>
	public void DestroyCombatant( Combatant combatant )
	{
		if ( combatant ) {

			CombatTeamMember member = Singleton<DungeonFlow>.Instance.PlayerTeam.GetMember( combatant );
			if ( member != null ) {
				member.SetDying();

				CombatTeamMember new_member = Singleton<DungeonFlow>.Instance.PlayerTeam.GetNextInQueue();
				if ( new_member != null ) {
					// destoy summons
					ArchetypeAbilityPlayCard[] play_cards = combatant.GetComponentsInChildren<ArchetypeAbilityPlayCard>();
					foreach ( ArchetypeAbilityPlayCard play_card in play_cards ) {
						if ( ( play_card ) && ( play_card.Ability ) && ( play_card.Ability.Level >= 0 ) && ( play_card.playCondition == ArchetypeAbilityPlayCard.EPlayCondition.OnAllyDead ) && ( play_card.target != null ) ) {
							// Recurses for each summon, then runs OnPerformerDied for the summon's
							// performer.
							DestroyCombatant( play_card.target );
							OnPerformerDied( play_card.target.Performer );
						}
					}

					if ( Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.Catacombs ) {
						Singleton<Catacombs>.Instance.OnArchetypeDeath( combatant );
					}

					GameManager.WaitForReplacement();
				}
			}

			// turn off card ui
			if ( combatant.CardUI ) {
				combatant.CardUI.SetTrigger( "Hide" );
			}

			// kill health display
			HealthComponent health_component = combatant.GetComponent<HealthComponent>();
			if ( health_component ) {
				health_component.DisplayHealthChange();
			}

			// Removed from both lists before Destroy, which Unity carries out at the end of the
			// frame.
			_Combatants.Remove( combatant );
			GameManager.RemoveCombatant( combatant );

			Destroy( combatant.gameObject );
		}
	}

	/// <summary>
	/// Handles a performer whose death the team was waiting on. The member is marked dead; if the
	/// queue has another member, the old placement is destroyed, the newcomer is built into the
	/// same slot, earlier members' passive buffs are reapplied, control and ally UI are refreshed,
	/// and the newcomer runs in. When no death animation is pending, the round is re-initialised so
	/// the newcomer gets registered. The round-finish check runs in every case.
	/// </summary>
	public void OnPerformerDied( Performer performer )
	{
		if ( Singleton<DungeonFlow>.Instance.PlayerTeam.IsWaitingForDeathAnimation( performer ) ) {
			CombatTeamMember member = Singleton<DungeonFlow>.Instance.PlayerTeam.GetMember( performer );
			if ( member != null ) {
				member.SetDead();
			}

			CombatTeamMember new_member = Singleton<DungeonFlow>.Instance.PlayerTeam.GetNextInQueue();
			if ( new_member != null ) {
				// Captured before InitialiseMember, so the buff loop below covers the members
				// active before the newcomer.
				List<CombatTeamMember> active_members = Singleton<DungeonFlow>.Instance.PlayerTeam.GetActiveMembers();

				Destroy( performer.transform.parent.gameObject );

				GameObject combatant_ob = new_member.Archetype.combatantPrefab.Instantiate();
				Combatant combatant = combatant_ob.GetComponent<Combatant>();

				// Faction 0 with zero levels, because heroes take their stats from the archetype;
				// the newcomer takes the dead member's slot.
				SetUpCombatant( combatant, 0, 0, 0, new_member.Archetype, member.Slot );

				Singleton<DungeonFlow>.Instance.PlayerTeam.InitialiseMember( new_member.Archetype, combatant, combatant.Performer, member.Slot );

				// setup all buffs as active
				foreach ( CombatTeamMember active_member in active_members ) {
					ArchetypeAbilityPassiveBuff[] passive_buffs = active_member.Combatant.GetComponentsInChildren<ArchetypeAbilityPassiveBuff>();
					// A buff marked skipFirstRound is skipped only in room 0; every other buff is
					// applied again.
					for ( int i = passive_buffs.Length - 1; i >= 0; i-- ) {
						if ( ( passive_buffs[i].skipFirstRound == false ) || ( Singleton<DungeonFlow>.Instance.CurrentRoomNumber > 0 ) ) {
							passive_buffs[i].ApplyToTargets();
						}
					}
				}

				SetUpPlayerTeamControl();
				SetUpAllyDirectionAndRefreshUI();
				combatant.Performer.RunIntoPlace();
			}
			else {
				SetUpPlayerTeamControl();
			}

			if ( !Singleton<DungeonFlow>.Instance.PlayerTeam.IsWaitingForDeathAnimation() ) {
				Instance.InitialiseRound();
			}
		}

		CheckForRoundFinish();
	}

	/// <summary>
	/// With no enemies left, the sim waits for celebrations, and when celebrating, any combatant
	/// still preparing an action sheathes its weapons and stops. If enemies remain but the player
	/// team is dead, the sim also waits for celebrations.
	/// </summary>
	public void CheckForRoundFinish()
	{
		List<Combatant> enemies = _Combatants.FindAll( x => x.Faction == 1 );
		if ( enemies.Count <= 0 ) {
			GameManager.WaitForCelebrationAnimations();
			bool should_do_celebration = ShouldDoCelebration();

			foreach ( Combatant combatant in _Combatants ) {
				// if should_do_celebration, we don't wait for allies to finish preparing to attack, so...let them know we're going to celebrate by putting away their weapons etc
				if ( ( should_do_celebration ) && ( combatant.Performer.IsPreparingToPerformAction() ) ) {
					combatant.Performer.SheatheAllWeapons( WeaponClass.Unarmed );
					combatant.Performer.TerminateAction();
				}
			}
		}
		else if ( Singleton<DungeonFlow>.Instance.PlayerTeam.IsDead() ) {
			GameManager.WaitForCelebrationAnimations();
		}
	}

	/// <summary>
	/// Guarded by IsShowingCompletion. It finishes the round in the sim and sends "Lose" (team dead
	/// or out of turns) or "Win" (no enemies left) to DungeonFlow's state machine. Lose is checked
	/// first, so a round where both sides are gone counts as a loss.
	/// </summary>
	public void ReportRoundResults()
	{
		if ( !GameManager.IsShowingCompletion() ) {
			GameManager.FinishRound();

			List<Combatant> enemies = _Combatants.FindAll( x => x.Faction == 1 );
			if ( Singleton<DungeonFlow>.Instance.PlayerTeam.IsDead() || GameManager.HasRunOutOfTurns() ) {
				Singleton<DungeonFlow>.Instance.GetComponent<StateMachine>().SendEvent( "Lose" );
			}
			else if ( enemies.Count <= 0 ) {
				Singleton<DungeonFlow>.Instance.GetComponent<StateMachine>().SendEvent( "Win" );
			}
			else {
				APPDebug.LogError(APPDebug.Category.general, "Not a win or a loss?!?! probably bad..." );
			}

			if ( !Singleton<DungeonFlow>.Instance.IsLastBattle() ) {
				//kill all performers that don't have a combatant - as its most likely there's something wrong
				Performer[] performers = FindObjectsOfType<Performer>();
				foreach ( Performer performer in performers ) {
					if ( performer.Combatant == null ) {
						performer.ShutdownStatusEffects();
						Destroy( performer.transform.parent.gameObject );
					}
				}
			}
		}
	}

	public void SetGameSpeed( float f )
	{
	}

	/// <summary>
	/// Cycles X1 to X2 to X4 and back to X1, applies the new speed, and saves it under SpeedKey at
	/// once.
	/// </summary>
	public void ToggleGameSpeed()
	{
		switch ( GameSpeedMultiplier ) {
			case EGameSpeed.X1:
				GameSpeedMultiplier = EGameSpeed.X2;
				break;
			case EGameSpeed.X2:
				GameSpeedMultiplier = EGameSpeed.X4;
				break;
			case EGameSpeed.X4:
				GameSpeedMultiplier = EGameSpeed.X1;
				break;
		}
		UpdateGameSpeed();

		PlayerPrefs.SetInt( SpeedKey, (int)GameSpeedMultiplier );
		PlayerPrefs.Save();
	}

	/// <summary>
	/// GameSpeed takes the enum's int value. The arrows are the Images under the speed button's
	/// first child, and only an exact count of four is updated: two show at X1, three at X2, four
	/// at X4.
	/// </summary>
	private void UpdateGameSpeed()
	{
		GameSpeed = (int)GameSpeedMultiplier;

		Image[] Arrows = SpeedButton.transform.GetChild(0).GetComponentsInChildren<Image>(true);


		if ( Arrows.Length == 4 ) {
			switch ( GameSpeedMultiplier ) {
				case EGameSpeed.X1:
					Arrows[0].gameObject.SetActive( true );
					Arrows[1].gameObject.SetActive( true );
					Arrows[2].gameObject.SetActive( false );
					Arrows[3].gameObject.SetActive( false );
					break;
				case EGameSpeed.X2:
					Arrows[0].gameObject.SetActive( true );
					Arrows[1].gameObject.SetActive( true );
					Arrows[2].gameObject.SetActive( true );
					Arrows[3].gameObject.SetActive( false );
					break;
				case EGameSpeed.X4:
					Arrows[0].gameObject.SetActive( true );
					Arrows[1].gameObject.SetActive( true );
					Arrows[2].gameObject.SetActive( true );
					Arrows[3].gameObject.SetActive( true );
					break;
			}
		}
	}

	public void DiscardHero()
	{
	}

	public void DiscardAlly()
	{
	}

	public void KillHero()
	{
	}

	public void KillAlly()
	{
	}

	public void KillAllAllies()
	{
	}

	public void KillAllEnemies()
	{
	}

	/// <summary>
	/// Faction queries over the roster: a faction's enemies are all combatants with a different
	/// faction, its allies those with the same one. Find returns the first match or null, and
	/// FindAll returns a new list that may be empty. Fallen combatants stay in until
	/// DestroyCombatant runs.
	/// </summary>
	public Combatant GetEnemy( int faction )
	{
		return _Combatants.Find( x => x.Faction != faction );
	}

	public List<Combatant> GetEnemies( int faction )
	{
		return _Combatants.FindAll( x => x.Faction != faction );
	}

	public Combatant GetAlly( int faction )
	{
		return _Combatants.Find( x => x.Faction == faction );
	}

	public List<Combatant> GetAllies( int faction )
	{
		return _Combatants.FindAll( x => x.Faction == faction );
	}

	/// <summary>
	/// Returns the occupants of the slots just before and after the combatant's slot on its side,
	/// skipping empty ones; the enemy in slot 1 of three gets slots 0 and 2. If c holds no slot,
	/// index stays -1 and only slot 0's occupant can come back.
	/// </summary>
	public List<Combatant> GetNeighbours( Combatant c )
	{
		List<CombatantSlot> combatant_slots = c.Faction == 0 ? AllyPositions : EnemyPositions;
		int index = -1;
		for ( int i = 0; i < combatant_slots.Count; i++ ) {
			if ( combatant_slots[i].Occupant == c ) {
				index = i;
			}
		}

		List<Combatant> combatants = new List<Combatant>();

		if ( index - 1 >= 0 ) {
			if ( combatant_slots[index - 1].Occupant ) {
				combatants.Add( combatant_slots[index - 1].Occupant );
			}
		}

		if ( index + 1 < combatant_slots.Count ) {
			if ( combatant_slots[index + 1].Occupant ) {
				combatants.Add( combatant_slots[index + 1].Occupant );
			}
		}

		return combatants;
	}

	/// <summary>
	/// Returns the first roster combatant whose card in play is a limit break that has left the
	/// Charging state, or null.
	/// </summary>
	public Combatant GetCombatantPerformingLimitBreak()
	{
		for ( int i = 0; i < Combatants.Count; i++ ) {
			Combatant combatant = Combatants[i];
			if ( ( combatant ) && ( combatant.CardInPlay ) ) {
				if ( ( combatant.CardInPlay.LimitBreak ) && ( combatant.CardInPlay.CurrentState != Card.ECardState.Charging ) ) {
					return combatant;
				}
			}
		}

		return null;
	}

	public Combatant GetRandomEnemyWhoCanBeTargeted( Combatant caster )
	{
		List<Combatant> potential_targets = new List<Combatant>();
		List<Combatant> enemies = Instance.GetEnemies( caster.Faction );
		foreach ( Combatant enemy in enemies ) {
			// Living taunting enemies must be chosen first. With no taunters, any enemy that is not
			// resurrecting is picked, dead ones included.
			List<Taunt> taunts = enemy.GetActiveEffectsOfType<Taunt>(false);
			if ( taunts.Count > 0 ) {
				HealthComponent health = enemy.GetComponent<HealthComponent>();
				if ( ( health ) && ( health.IsAlive() ) ) {
					potential_targets.Add( enemy );
				}
			}
		}

		if ( potential_targets.Count > 0 ) {
			// With int bounds Random.Range excludes the maximum, so any index from 0 to Count-1
			// can be chosen.
			return potential_targets[UnityEngine.Random.Range( 0, potential_targets.Count )];
		}

		// Null when no enemy can be targeted.
		enemies = enemies.FindAll( x => CanEnemyBeTargeted( caster, x ) );
		return enemies.Count > 0 ? enemies[UnityEngine.Random.Range( 0, enemies.Count )] : null;
	}

	/// <summary>
	/// Recomputes the living taunters on every call, so the filter in
	/// GetRandomEnemyWhoCanBeTargeted repeats that scan for each enemy. A target without a
	/// HealthComponent passes the resurrect check.
	/// </summary>
	public bool CanEnemyBeTargeted( Combatant caster, Combatant target )
	{
		List<Combatant> potential_targets = new List<Combatant>();
		List<Combatant> enemies = Instance.GetEnemies( caster.Faction );
		foreach ( Combatant enemy in enemies ) {
			List<Taunt> taunts = enemy.GetActiveEffectsOfType<Taunt>(false);
			if ( taunts.Count > 0 ) {
				HealthComponent health = enemy.GetComponent<HealthComponent>();
				if ( ( health ) && ( health.IsAlive() ) ) {
					potential_targets.Add( enemy );
				}
			}
		}

		// if taunted, can't be targeted
		if ( ( potential_targets.Count > 0 ) && ( !potential_targets.Contains( target ) ) ) {
			return false;
		}

		// if resurrecting, can't be targeted
		HealthComponent health_ = target.GetComponent<HealthComponent>();
		if ( ( health_ ) && ( health_.Resurrecting ) ) {
			return false;
		}

		return true;
	}

	/// <summary>
	/// These wrappers forward to the sim and answer false when no SynchronizedGame was found in
	/// Awake.
	/// </summary>
	public bool IsCombatantReadyToPlayCard( Combatant c )
	{
		if ( GameManager ) {
			return GameManager.IsCombatantReadyToPlayCard( c );
		}
		else {
			return false;
		}
	}

	public bool CanCombatantCharge( Combatant c )
	{
		if ( GameManager ) {
			return GameManager.CanCombatantCharge( c );
		}
		else {
			return false;
		}
	}

	public bool IsCombatantPerformingAction( Combatant c )
	{
		if ( GameManager ) {
			return GameManager.IsCombatantPerformingAction( c );
		}
		else {
			return false;
		}
	}

	/// <summary>
	/// Asks whichever component on this GameObject implements ICombatantActivityManager, and
	/// returns 0 when there is none.
	/// </summary>
	public int GetActiveCombatants()
	{
		var activityManager = GetComponent( typeof( ICombatantActivityManager ) ) as ICombatantActivityManager;

		if ( activityManager == null ) {
			return 0;
		}
		else {
			return activityManager.GetActiveCombatants();
		}
	}

	/// <summary>
	/// Returns the first roster combatant performing a card action, or null.
	/// </summary>
	public Combatant GetCombatantPerformingCardAction()
	{
		return _Combatants.Find( x => ( x.PerformingCardAction ) );
	}

	/// <summary>
	/// Divides by the main canvas size to get viewport coordinates at zero distance from the
	/// camera, then maps them to the world; (540, 960) on a 1080×1920 canvas becomes viewport (0.5,
	/// 0.5).
	/// </summary>
	public Vector3 UIPosToWorld( Vector3 ui_pos )
	{
		RectTransform rect = MainCanvas.transform as RectTransform;
		Vector3 new_posf = new Vector3( ui_pos.x / rect.rect.width, ui_pos.y / rect.rect.height, 0 );
		Vector3 world_pos = MainCamera.GetComponent<Camera>().ViewportToWorldPoint( new_posf );
		return world_pos;
	}

	// The inverse of UIPosToWorld. ui_pos is written only when the point is in front of the camera
	// and on screen.
	public bool WorldPosToUI( Vector3 world_pos, ref Vector3 ui_pos )
	{
		Vector3 viewport_pos = MainCamera.WorldToViewportPoint( world_pos );
		// A negative z means the point is behind the camera, and x or y outside 0 to 1 means off
		// screen.
		if ( viewport_pos.z < 0 || viewport_pos.x < 0 || viewport_pos.x > 1 || viewport_pos.y < 0 || viewport_pos.y > 1 ) {
			return false;
		}

		RectTransform rect = MainCanvas.transform as RectTransform;
		// Viewport (0.25, 0.5) on a 1080×1920 canvas becomes (270, 960).
		ui_pos = new Vector3( viewport_pos.x * rect.rect.width, viewport_pos.y * rect.rect.height, 0 );
		return true;
	}

	public void ShowTargetingForCombatant( Combatant combatant, bool forever = false, Card preview_card = null )
	{
		// Showing targeting restarts the preview delay countdown value.
		CurrentTargetingPreviewDelay = TargetingPreviewDelay;
		combatant.IndicateWhoYouAreTargeting( forever, preview_card );
	}

	public void ClearTargetingForCombatant( Combatant combatant )
	{
		combatant.ClearTargeting();
	}

	/// <summary>
	/// For the player side, losing means out of turns or the whole team dead, and the check changes
	/// nothing. For any other faction, losing means none remain, or every one either has no
	/// HealthComponent or is resurrecting; in that case all of them are destroyed before returning
	/// true, so this check can change the roster.
	/// </summary>
	public bool HasFactionLost( int faction )
	{
		if ( faction == 0 ) {
			if ( GameManager.HasRunOutOfTurns() ) {
				return true;
			}
			else if ( Singleton<DungeonFlow>.Instance.PlayerTeam.IsDead() ) {
				return true;
			}
			else {
				return false;
			}
		}
		else {
			List<Combatant> participants = GetAllies( faction );
			if ( participants.Count == 0 ) {
				return true;
			}

			foreach ( Combatant participant in participants ) {
				HealthComponent health = participant.GetComponent<HealthComponent>();
				if ( ( health ) && ( !health.Resurrecting ) ) {
					return false;
				}
			}

			List<Combatant> allies = new List<Combatant>( participants );
			foreach ( Combatant ally in allies ) {
				DestroyCombatant( ally );
			}

			return true;
		}
	}

	/// <summary>
	/// Hides the info panel and every HUD and stops each performer's status effects; the combatants
	/// themselves stay.
	/// </summary>
	public void EndOfRoundCleanup()
	{
		if ( InfoPanel ) {
			InfoPanel.gameObject.SetActive( false );
		}

		foreach ( Combatant combatant in Combatants ) {
			if ( combatant.UI ) {
				combatant.UI.gameObject.SetActive( false );
			}
			if ( combatant.Performer ) {
				combatant.Performer.ShutdownStatusEffects();
			}
		}
	}

	// coin toss things ----------------------------------------------------------------

	int CoinTossWinner = 0; // 0 = ally, 1 = enemy

	/// <summary>
	/// With int bounds Random.Range excludes the maximum, so the winner is 0 or 1 with equal
	/// chance.
	/// </summary>
	private void DoCoinToss()
	{
		CoinTossWinner = UnityEngine.Random.Range( 0, 2 );
	}

	/// <summary>
	/// The toss result matters only in PvP.
	/// </summary>
	public bool ShouldUseCoinTossResult()
	{
		if ( Singleton<DungeonFlow>.Instance.IsPVP() ) {
			return true;
		}

		return false;
	}

	/// <summary>
	/// In PvP, plays the toss animation with its texts and hands action to the sequence; if the
	/// sequence is missing or already playing, action is not run from here. Outside PvP, action
	/// runs at once.
	/// </summary>
	public void ShowCoinTossResult( Action action )
	{
		if ( ShouldUseCoinTossResult() ) {
			if ( ( CoinTossSequence ) && ( !CoinTossSequence.IsPlaying() ) ) {
				CoinTossSequence.Play( CoinTossWinner == 0, action );


				// The winner is the local player when CoinTossWinner is 0 and the opponent
				// otherwise; the loser's name goes into the bonus text.
				string player_name = CoinTossWinner == 0 ?
					Singleton<Session>.Instance.Player.PlayerName :
					Singleton<DungeonFlow>.Instance.OpponentTeam.player.PlayerName;

				string loser_name = CoinTossWinner != 0 ?
					Singleton<Session>.Instance.Player.PlayerName :
					Singleton<DungeonFlow>.Instance.OpponentTeam.player.PlayerName;

				CoinTossSequence.titleText.text = "HUD_TOSS_TITLE".Localise();
				CoinTossSequence.winnerText.text = string.Format( "HUD_TOSS_WINNER".Localise(), player_name );
				CoinTossSequence.bonusText.text = string.Format( "HUD_TOSS_LOSER_BONUS".Localise(), loser_name );
			}
		}
		else {
			action();
		}

	}

	/// <summary>
	/// Built by CreateStuff with the ally team at 0 and the enemy team at 1, and indexed by the
	/// faction int.
	/// </summary>
	[HideInInspector]
	public List<Faction> Factions = null;

	/// <summary>
	/// SetUpCombatant gives this effect to combatants on the side that lost the PvP toss.
	/// </summary>
	public GameObject coinTossSpeedBoostPrefab = null;

	public GameObject bragObjectiveContainer;
	public TextMeshProUGUI bragObjectiveText;
	public GameObject bragFailedContainer;

	/// <summary>
	/// Runs every frame from Update. In GuildWarBattle, until completion is shown, it displays the
	/// objective container and, when a guild war event is active, that event's brag description and
	/// whether BragManager reports the brag as failed. In any other case it hides the container.
	/// </summary>
	public void UpdateBragUI()
	{
		if ( Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.GuildWarBattle && !GameManager.IsShowingCompletion() ) {
			bragObjectiveContainer.SetActive( true );

			if ( Singleton<GuildWarController>.Instance.ActiveGuildWarEvent != null ) {
				BragBase bragInfo = Singleton<GuildWarController>.Instance.ActiveGuildWarEvent.eventBrag;

				bragObjectiveText.text = bragInfo.Description;
				bragFailedContainer.SetActive( Singleton<BragManager>.Instance.IsBragFailed( bragInfo.Id ) );
			}
		}
		else {
			bragObjectiveContainer.SetActive( false );
		}
	}

	public void OnGUI()
	{
	}
}
