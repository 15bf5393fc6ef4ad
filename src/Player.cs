/*
 * Keeps the player in two forms: PlayerPersistence data mirrors the server JSON, and the live
 * Card, Archetype, booster, wildcard and material objects are rebuilt from it by Deserialize and
 * flattened back by Serialize. Most changes update local state first and then queue a one-command
 * packet with CommandManager, whose validate callback only logs and accepts, so nothing here rolls
 * local state back. Reads go through Get, an HTTP GET carrying the session's player id and key.
 * Pulls refresh both the data fields and the realtime stamps that the countdown properties
 * subtract from. Pull must finish before other code reads the collection, because it ends by
 * sending PlayerLoaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BestHTTP;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// The player's state: profile, currencies, heroes and their decks, the card collection, boosters,
/// wildcards, materials, dungeon stars, onboarding and offers. The local player is one of
/// Session's session objects and is pulled from the server; opponents and donors are instances of
/// the same prefab filled by Deserialize. Heroes and cards are children of this object.
/// </summary>
public class Player : MonoBehaviour
{
	/// <summary>
	/// The player as the server sends it (v1/player/get, matchmaking, player info).
	/// </summary>
	public class PlayerPersistence
	{
		public string name;
		public string guildId;
		public string guildForWarEvent;
		public string lastServerVersion;
		public int gems;
		public int gold;
		public int fragments;
		public int fame;
		public int fameLevel;
		public int raidKeys;
		public int battleKeys;
		public int battleKeysPurchasedDuringCurrentWar;
		public int guildPointsBalance;
		public int stamina;
		public int maxStamina;
		public int secondsToMoreStamina;
		public int secondsToMoreMissions;
		public int secondsToIncentivisedVideo;
		public int evolutionArtisanLevel;
		public long premiumTimeRemaining;
		public long premiumTimeEnd;
		public float lootMultiplier = 1.0f;
		public float incentivisedVideoLootMultiplier = 1.0f;
		public bool blockInvites;
		public bool cheater;
		public bool showRatingPrompt;
		public Archetype.Class currentClass;
		public Dictionary<string, long> stats = new Dictionary<string, long>();
		public List<Card.CardPersistence> cards = new List<Card.CardPersistence>();
		public List<Archetype.ArchetypePersistence> archetypes = new List<Archetype.ArchetypePersistence>();
		public Dictionary<string, int> feederCards = new Dictionary<string, int>();
		public Dictionary<string, int> wildcards = new Dictionary<string, int>();
		public Dictionary<string, int> craftingMaterials = new Dictionary<string, int>();
		public Dictionary<string, int> dungeonStars = new Dictionary<string, int>();
		public Dictionary<string, List<string>> teamOrders = new Dictionary<string, List<string>>();
		public List<string> completedDungeons = new List<string>();
		public List<string> introducedLocations = new List<string>();
		public List<string> visitedLocations = new List<string>();
		public List<string> completedOnboardingSteps = new List<string>();
		public List<string> purchasedOffers = new List<string>();
		public List<string> completedSpecialOffers = new List<string>();
		public List<string> storedIds = new List<string>();
	}

	[Serializable]
	public class ArtisanLevel
	{
		public int fameLevelRequirement;
	}

	/// <summary>
	/// Highest fame level the Fame setter will raise the player to; fame keeps adding up past it
	/// without further levels.
	/// </summary>
	public int fameLevelCap;
	/// <summary>
	/// Per-level tables read at FameLevel: fameLevels gives the fame needed for the next level,
	/// archetypeLevelCaps the hero level cap and staminaLevels the base stamina maximum.
	/// </summary>
	public LevelUpDataWithBaseIntValue fameLevels;
	public LevelUpDataWithBaseIntValue archetypeLevelCaps;
	public LevelUpDataWithBaseIntValue staminaLevels;
	public int staminaPointRefillTime;
	public int staminaRefillCost;
	/// <summary>
	/// Read by GetArchetypeWithTooManyDuplicates: a deck may hold at most this many cards sharing
	/// one Id.
	/// </summary>
	public int maxSameCardsInDeck;
	public List<ArtisanLevel> evolutionArtisanLevels;

	/// <summary>
	/// The server snapshot; most profile and currency properties read and write it directly, and
	/// Deserialize replaces it whole.
	/// </summary>
	private PlayerPersistence data = new PlayerPersistence();
	/// <summary>
	/// Live objects instantiated as children of this transform; Deserialize destroys and rebuilds
	/// them, and Serialize flattens them back into data.
	/// </summary>
	private List<Archetype> archetypes = new List<Archetype>();
	private List<Card> collection = new List<Card>();
	/// <summary>
	/// One entry per held item, so the count is the number of entries: three of the same booster
	/// are three list entries.
	/// </summary>
	private List<FeederCard> feederCards = new List<FeederCard>();
	private List<Wildcard> wildcards = new List<Wildcard>();
	/// <summary>
	/// Keyed by the material resource itself; GetCraftingMaterial reads an absent key as 0.
	/// </summary>
	private Dictionary<CraftingMaterial, int> craftingMaterials = new Dictionary<CraftingMaterial, int>();
	/// <summary>
	/// Team slots per game mode; a slot may be null, which SetTeamOrder and Serialize send as a
	/// null id.
	/// </summary>
	private Dictionary<DungeonFlow.EGameMode, List<Archetype>> teamOrders = new Dictionary<DungeonFlow.EGameMode, List<Archetype>>();
	private Hashtable.SavedHashtable savegame = new Hashtable.SavedHashtable();

	// Countdowns from the server run down locally from the time they arrived.
	private float staminaPulledAt;
	private float missionsPulledAt;
	private float videoPulledAt;

	#region Profile

	public string PlayerName { get { return data.name; } set { data.name = value; } }
	public string PlayerGuildId { get { return data.guildId; } }
	public string GuildForWarEvent { get { return data.guildForWarEvent; } set { data.guildForWarEvent = value; } }
	public string LastServerVersion { get { return data.lastServerVersion; } }
	public bool BlockInvites { get { return data.blockInvites; } set { data.blockInvites = value; } }
	public bool Cheater { get { return data.cheater; } }
	public bool ShowRatingPrompt { get { return data.showRatingPrompt; } }
	public Archetype.Class CurrentClass { get { return data.currentClass; } set { data.currentClass = value; } }

	/// <summary>
	/// Falls back to the first hero when none has CurrentClass, and to null when the player has no
	/// heroes.
	/// </summary>
	public Archetype CurrentArchetype
	{
		get
		{
			Archetype archetype = GetArchetype( CurrentClass );
			return archetype != null ? archetype : archetypes.FirstOrDefault();
		}
	}

	public float MasterVolume { get; set; }
	public float MusicVolume { get; set; }

	/// <summary>
	/// Kept on the device only, through PlayerPrefs; nothing is sent to the server.
	/// </summary>
	public void SaveAudioPreferences()
	{
		PlayerPrefs.SetFloat( "MasterVolume", MasterVolume );
		PlayerPrefs.SetFloat( "MusicVolume", MusicVolume );
		PlayerPrefs.Save();
	}

	public void LoadAudioPreferences()
	{
		// Both default to full volume on first run; only MasterVolume is applied to AudioListener
		// here.
		MasterVolume = PlayerPrefs.GetFloat( "MasterVolume", 1.0f );
		MusicVolume = PlayerPrefs.GetFloat( "MusicVolume", 1.0f );
		AudioListener.volume = MasterVolume;
	}

	/// <summary>
	/// Remembers that the player has seen an offer, store item or message.
	/// </summary>
	public void StoreID( string id )
	{
		// Each id goes to the server once; repeated calls do nothing.
		if ( !data.storedIds.Contains( id ) )
		{
			data.storedIds.Add( id );
			SendCommand( "store_id", "id", id );
		}
	}

	public bool HasStoredID( string id )
	{
		return data.storedIds.Contains( id );
	}

	/// <summary>
	/// Keeps a copy of server data (such as the last shop pull) on the device, and on the server
	/// too when asked.
	/// </summary>
	public void SaveSavegame( Hashtable.SavedHashtable save_data, bool send_to_server )
	{
		// The device copy is save_data as JSON under the Savegame key, written and flushed before
		// the optional server send.
		savegame = save_data;
		PlayerPrefs.SetString( "Savegame", JsonConvert.SerializeObject( save_data ) );
		PlayerPrefs.Save();

		if ( send_to_server )
		{
			SendCommand( "save_savegame", "savegame", save_data );
		}
	}

	#endregion

	#region Currencies

	public int Gems { get { return data.gems; } set { data.gems = value; } }
	public int Gold { get { return data.gold; } set { data.gold = value; } }
	public int Fragments { get { return data.fragments; } set { data.fragments = value; } }
	public int RaidKeys { get { return data.raidKeys; } set { data.raidKeys = value; } }
	public int BattleKeys { get { return data.battleKeys; } set { data.battleKeys = value; } }
	public int BattleKeysPurchasedDuringCurrentWar { get { return data.battleKeysPurchasedDuringCurrentWar; } set { data.battleKeysPurchasedDuringCurrentWar = value; } }
	public int GuildPointsBalance { get { return data.guildPointsBalance; } set { data.guildPointsBalance = value; } }
	public long PremiumTimeRemaining { get { return data.premiumTimeRemaining; } set { data.premiumTimeRemaining = value; } }
	public long PremiumTimeEnd { get { return data.premiumTimeEnd; } set { data.premiumTimeEnd = value; } }
	public float LootMultiplier { get { return data.lootMultiplier; } }
	public float incentivisedVideoLootMultiplier { get { return data.incentivisedVideoLootMultiplier; } }

	public int SecondsToIncentivisedVideo
	{
		// Seconds left, counted down locally from videoPulledAt and never below 0.
		get { return Countdown( data.secondsToIncentivisedVideo, videoPulledAt ); }
	}

	/// <summary>
	/// These totals live in data.stats as longs and are cast to int on read; missing keys read as
	/// 0.
	/// </summary>
	public int TotalGemsSpent { get { return GetStat( "totalGemsSpent" ); } set { SetStat( "totalGemsSpent", value ); } }
	public int TotalGemsEarned { get { return GetStat( "totalGemsEarned" ); } set { SetStat( "totalGemsEarned", value ); } }
	public int TotalGemsBought { get { return GetStat( "totalGemsBought" ); } set { SetStat( "totalGemsBought", value ); } }
	public int TotalGoldSpent { get { return GetStat( "totalGoldSpent" ); } set { SetStat( "totalGoldSpent", value ); } }
	public int TotalGoldEarned { get { return GetStat( "totalGoldEarned" ); } set { SetStat( "totalGoldEarned", value ); } }
	public int TotalGoldBought { get { return GetStat( "totalGoldBought" ); } set { SetStat( "totalGoldBought", value ); } }
	public int TotalFragmentsSpent { get { return GetStat( "totalFragmentsSpent" ); } set { SetStat( "totalFragmentsSpent", value ); } }
	public int TotalRaidKeysSpent { get { return GetStat( "totalRaidKeysSpent" ); } set { SetStat( "totalRaidKeysSpent", value ); } }
	public int TotalRaidKeysEarned { get { return GetStat( "totalRaidKeysEarned" ); } set { SetStat( "totalRaidKeysEarned", value ); } }
	public int TotalBattleKeysSpent { get { return GetStat( "totalBattleKeysSpent" ); } set { SetStat( "totalBattleKeysSpent", value ); } }
	public int TotalBattleKeysBought { get { return GetStat( "totalBattleKeysBought" ); } set { SetStat( "totalBattleKeysBought", value ); } }
	public int TotalGuildPointsEarned { get { return GetStat( "totalGuildPointsEarned" ); } set { SetStat( "totalGuildPointsEarned", value ); } }
	public int TotalCampaignDungeonsEntered { get { return GetStat( "totalCampaignDungeonsEntered" ); } set { SetStat( "totalCampaignDungeonsEntered", value ); } }
	public int TotalCampaignDungeonsWon { get { return GetStat( "totalCampaignDungeonsWon" ); } set { SetStat( "totalCampaignDungeonsWon", value ); } }
	public long TotalPremiumTimeGifted { get { return GetStat( "totalPremiumTimeGifted" ); } set { data.stats[ "totalPremiumTimeGifted" ] = value; } }

	/// <summary>
	/// Takes the gold and then runs on_spent, where callers send their server command. Without
	/// enough gold nothing is taken and the player is offered the gold conversion.
	/// </summary>
	public void SpendGold( int amount, Action on_spent )
	{
		// Gold equal to amount is enough; with 30 gold and amount 50 the message box appears and
		// on_spent never runs.
		if ( Gold < amount )
		{
			Singleton<MessageBoxManager>.Instance.Enqueue( "NOT_ENOUGH_GOLD_USE_CONVERSION".Localise(), false, new List<MessageBox.ButtonData>
			{
				new MessageBox.ButtonDataAction( "FE_YES".Localise(), ( MessageBox.ButtonData o ) => { Singleton<GoldConversion>.Instance.Open(); }, MessageBox.ButtonData.ButtonType.Generic ),
				new MessageBox.ButtonDataAction( "FE_NO".Localise(), ( MessageBox.ButtonData o ) => { }, MessageBox.ButtonData.ButtonType.Cancel ),
			} );
			return;
		}

		// The balance and the running total change before on_spent, so the callback already sees
		// the reduced Gold.
		Gold -= amount;
		TotalGoldSpent += amount;

		if ( on_spent != null )
		{
			on_spent();
		}
	}

	#endregion

	#region Fame

	public int FameLevel { get { return data.fameLevel; } }

	/// <summary>
	/// Fame past the next level's threshold raises the level, once per level, up to the cap.
	/// </summary>
	public int Fame
	{
		get { return data.fame; }
		set
		{
			data.fame = value;
			// Carries the remainder: at level 1 needing 100 and level 2 needing 120, setting 250
			// gives 150 at level 2, then 30 at level 3, and stops there unless level 3 needs 30 or
			// less.
			while ( data.fameLevel < fameLevelCap && data.fame >= FameToNextLevel )
			{
				// FameToNextLevel is read at the current level, so subtracting before the
				// increment uses this level's threshold.
				data.fame -= FameToNextLevel;
				data.fameLevel++;
				// Each level gained raises its own progress event and analytics call.
				Singleton<ProgressEvents>.Instance.Add( new ProgressEvents.ProgressEventFameLevel( data.fameLevel ) );
				Analytics.OnFameLevelUp();
			}
		}
	}

	public int FameToNextLevel { get { return fameLevels.ComputeLevelValue( FameLevel ); } }
	public int ArchetypeLevelCap { get { return archetypeLevelCaps.ComputeLevelValue( FameLevel ); } }
	public int EvolutionArtisanLevel { get { return data.evolutionArtisanLevel; } }

	#endregion

	#region Stamina

	public int Stamina { get { return data.stamina; } set { data.stamina = value; } }
	public int BaseMaxStamina { get { return staminaLevels.ComputeLevelValue( FameLevel ); } }
	/// <summary>
	/// A positive maxStamina from the server overrides the fame-based value; zero or less falls
	/// back to BaseMaxStamina.
	/// </summary>
	public int MaxStamina { get { return data.maxStamina > 0 ? data.maxStamina : BaseMaxStamina; } }
	public int SecondsToMoreStamina { get { return Countdown( data.secondsToMoreStamina, staminaPulledAt ); } }

	public void UpdateStaminaValues( int stamina, int seconds_to_more_stamina )
	{
		data.stamina = stamina;
		data.secondsToMoreStamina = seconds_to_more_stamina;
		// Stamps the arrival time so SecondsToMoreStamina can count down without asking the server
		// again.
		staminaPulledAt = Time.realtimeSinceStartup;
	}

	public void PullStamina( Action on_pulled = null )
	{
		Get( "v1/player/stamina", ( JObject response ) =>
		{
			// maxStamina may be absent, and then keeps its previous value; stamina and
			// secondsToMoreStamina are read as required fields.
			if ( response[ "maxStamina" ] != null )
			{
				data.maxStamina = (int)response[ "maxStamina" ];
			}
			UpdateStaminaValues( (int)response[ "stamina" ], (int)response[ "secondsToMoreStamina" ] );

			if ( on_pulled != null )
			{
				on_pulled();
			}
		} );
	}

	#endregion

	#region Missions and rating

	public int SecondsToMoreMissions { get { return Countdown( data.secondsToMoreMissions, missionsPulledAt ); } }

	/// <summary>
	/// Replaces the active missions with the server's list.
	/// </summary>
	public void PullMissions( Action on_pulled = null )
	{
		Get( "v1/player/missions", ( JObject response ) =>
		{
			data.secondsToMoreMissions = (int)response[ "secondsToMoreMissions" ];
			missionsPulledAt = Time.realtimeSinceStartup;

			MissionManager manager = Singleton<MissionManager>.Instance;
			// Current mission objects are detached before Destroy, which only takes effect at the
			// end of the frame, so they leave the hierarchy at once, before the new list is
			// activated.
			foreach ( Mission mission in manager.ActiveMissions )
			{
				if ( mission != null )
				{
					mission.transform.SetParent( null );
					Destroy( mission.gameObject );
				}
			}

			foreach ( Mission.Persistence persistence in response[ "missions" ].ToObject<List<Mission.Persistence>>() )
			{
				// Matched by configId against the manager's configured missions; an unknown id is
				// logged and skipped, and the other missions still activate.
				Mission mission = manager.missions.Find( x => x != null && x.Id == persistence.configId );
				if ( mission != null )
				{
					manager.ActivateMission( mission, persistence );
				}
				else
				{
					APPDebug.LogError( APPDebug.Category.Mission, "Cannot find mission with id " + persistence.configId );
				}
			}

			if ( on_pulled != null )
			{
				on_pulled();
			}
		} );
	}

	public void PullRateGame()
	{
		Get( "v1/player/rategame", ( JObject response ) =>
		{
			data.showRatingPrompt = (bool)response[ "showRatingPrompt" ];
		} );
	}

	/// <summary>
	/// Reports the rating prompt's outcome ("done" or "later") with the player's feedback text.
	/// </summary>
	public void SendRateGame( string status, string message )
	{
		// Cleared before the request, so the prompt stays hidden whatever the post returns.
		data.showRatingPrompt = false;

		// Posted directly through HTTPRequestManager instead of as a command packet; the callback
		// only logs, whatever the response.
		HTTPRequest request = new HTTPRequest( new Uri( Singleton<Session>.Instance.GetUri( "v1/player/rategame" ) ), HTTPMethods.Post, ( req, resp ) =>
		{
			APPDebug.Log( APPDebug.Category.Server, "Rate game sent: " + status );
		} );
		request.AddField( "player", Singleton<Session>.Instance.PlayerId );
		request.AddField( "sessionKey", Singleton<Session>.Instance.SessionKey );
		request.AddField( "status", status );
		request.AddField( "message", message );
		Singleton<HTTPRequestManager>.Instance.AddRequest( request );
	}

	#endregion

	#region Heroes

	public List<Archetype> Archetypes { get { return archetypes; } }

	public Dictionary<DungeonFlow.EGameMode, List<Archetype>> TeamOrders { get { return teamOrders; } }

	public bool HasArchetype( Archetype archetype )
	{
		// Compares by Id, so a prefab and its instance count as the same hero.
		return archetypes.Exists( x => x.Id == archetype.Id );
	}

	public Archetype GetArchetype( Archetype.Class archetype_class )
	{
		// The first hero of that class, or null.
		return archetypes.Find( x => x.archetypeClass == archetype_class );
	}

	public List<Archetype> GetArchetypes( Archetype.Class archetype_class, Card.ECardElement element )
	{
		return archetypes.FindAll( x => x.archetypeClass == archetype_class && x.elements.Contains( element ) );
	}

	/// <summary>
	/// The first hero whose deck holds more copies of one card than maxSameCardsInDeck allows.
	/// </summary>
	public Archetype GetArchetypeWithTooManyDuplicates()
	{
		// Groups each deck by card Id: with maxSameCardsInDeck 2, a deck holding three cards of
		// one Id is returned.
		return archetypes.Find( x => x.Deck.GroupBy( card => card.Id ).Any( g => g.Count() > maxSameCardsInDeck ) );
	}

	public bool CanEquip( Card card )
	{
		return archetypes.Exists( x => x.CanEquip( card ) );
	}

	/// <summary>
	/// Adds a hero with its starting cards in its deck and tells the server with the given
	/// command. on_added runs once the server has answered.
	/// </summary>
	public void AddArchetype( Archetype prefab, bool hired = false, string command = "add_archetype", Action on_added = null )
	{
		// InstantiateArchetype already adds the hero to archetypes before any of its cards are
		// created.
		Archetype archetype = InstantiateArchetype( prefab );

		foreach ( Card card in prefab.initialCards )
		{
			// Each starting card becomes a new collection copy through AddCard, so adding a hero
			// also grows the collection.
			archetype.Deck.Add( AddCard( card ) );
		}
		foreach ( OnDemandConfigResource on_demand_card in prefab.onDemandInitialCards )
		{
			// On-demand starting cards that are not loaded yet are skipped here, not loaded.
			if ( on_demand_card.IsLoaded )
			{
				archetype.Deck.Add( AddCard( on_demand_card.GetReference().GetComponent<Card>() ) );
			}
		}

		CommandManager.Command cmd = new CommandManager.Command();
		cmd.cmd = command;
		cmd.args.Add( "archetype", archetype.GetPersistentData() );
		cmd.args.Add( "cards", archetype.Deck.Select( x => x.GetPersistentData() ).ToList() );
		cmd.args.Add( "hired", hired );
		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add( cmd );
		packet.validate = ( object response ) =>
		{
			if ( on_added != null )
			{
				on_added();
			}
			// Accepts every response; on_added runs before the accept.
			return true;
		};
		Singleton<CommandManager>.Instance.AddPacket( packet );
	}

	public void HireArchetype( Archetype prefab, Action on_hired )
	{
		AddArchetype( prefab, true, "hire_archetype", on_hired );
	}

	/// <summary>
	/// Puts the dragged collection card into the hero's deck in place of drop_target.
	/// </summary>
	public bool SwapCards( Archetype archetype, Card drop_target, Card dragged )
	{
		// drop_target must already be in the deck; dragged takes its index, and the replaced card
		// stays in the collection.
		int index = archetype.Deck.IndexOf( drop_target );
		if ( index < 0 || !archetype.CanEquip( dragged ) )
		{
			return false;
		}

		archetype.Deck[ index ] = dragged;

		CommandManager.Command cmd = new CommandManager.Command();
		cmd.cmd = "set_deck";
		cmd.args.Add( "archetype", archetype.Id );
		// The whole deck is sent, read from the hero's persistent data after the swap.
		cmd.args.Add( "deck", archetype.GetPersistentData().deck );
		AddPacket( cmd );
		return true;
	}

	public List<Card> GetCardsInDecks()
	{
		return archetypes.SelectMany( x => x.Deck ).ToList();
	}

	public void SetTeamOrder( DungeonFlow.EGameMode mode, List<Archetype> team )
	{
		// Replaces the mode's list outright, storing the caller's list itself.
		teamOrders[ mode ] = team;

		CommandManager.Command cmd = new CommandManager.Command();
		cmd.cmd = "set_team_order";
		cmd.args.Add( "mode", mode.ToString() );
		// Empty slots are sent as null ids, so slot positions stay in step.
		cmd.args.Add( "archetypes", team.Select( x => x != null ? x.Id : null ).ToList() );
		AddPacket( cmd );
	}

	/// <summary>
	/// Fills each hero's deck back up to its number of starting cards with copies of the starting
	/// cards it lacks (used for opponents whose decks lost cards they cannot equip).
	/// </summary>
	public IEnumerator FillMissingDeckSlotsWithStartingCards()
	{
		// Walks a snapshot via ToList, because the yields below let other code change archetypes
		// in the meantime.
		foreach ( Archetype archetype in archetypes.ToList() )
		{
			List<Card> starting_cards = new List<Card>( archetype.initialCards );
			foreach ( OnDemandConfigResource on_demand_card in archetype.onDemandInitialCards )
			{
				if ( !on_demand_card.IsLoaded )
				{
					// Waits for the card to load; if it still is not loaded afterwards it is left
					// out of starting_cards.
					yield return StartCoroutine( on_demand_card.Load( this ) );
				}
				if ( on_demand_card.IsLoaded )
				{
					starting_cards.Add( on_demand_card.GetReference().GetComponent<Card>() );
				}
			}

			foreach ( Card card in starting_cards )
			{
				// Stops once the deck is as large as the starting set: a hero with 8 starting
				// cards and 6 in its deck gains at most 2.
				if ( archetype.Deck.Count >= starting_cards.Count )
				{
					break;
				}
				// Only starting cards with no copy by Id in the deck are added, each as a new
				// collection copy.
				if ( !archetype.Deck.Exists( x => x.Id == card.Id ) )
				{
					archetype.Deck.Add( AddCard( card ) );
				}
			}
		}
	}

	#endregion

	#region Cards and items

	public List<Card> Collection { get { return collection; } }
	public List<FeederCard> FeederCards { get { return feederCards; } }
	public List<Wildcard> Wildcards { get { return wildcards; } }
	/// <summary>
	/// Returns a copy of the keys, so callers can loop over it while amounts change.
	/// </summary>
	public IEnumerable<CraftingMaterial> CraftingMaterials { get { return craftingMaterials.Keys.ToList(); } }

	public List<Card> GetCollection( Archetype.Class archetype_class )
	{
		return collection.FindAll( x => x.archetypeClass == archetype_class );
	}

	/// <summary>
	/// Adds a copy of the card to the collection, telling the server when notify_server is set.
	/// </summary>
	public GameObject AddCardToCollection( Card prefab, bool notify_server )
	{
		// AddCard gives the copy a new persistence id, which is what the server receives.
		Card card = AddCard( prefab );

		if ( notify_server )
		{
			CommandManager.Command cmd = new CommandManager.Command();
			cmd.cmd = "add_card";
			cmd.args.Add( "card", card.GetPersistentData() );
			AddPacket( cmd );
		}
		return card.gameObject;
	}

	/// <summary>
	/// Adds a card that the server has already created, with the server's persistent data.
	/// </summary>
	public GameObject AddCardToCollectionWithoutNotifyingServer( Card prefab, Card.CardPersistence persistence )
	{
		// Bypasses AddCard, so no fresh id or timestamp is made; CopyFromPersistence supplies the
		// stored values.
		Card card = InstantiateCard( prefab );
		card.CopyFromPersistence( persistence );
		collection.Add( card );
		return card.gameObject;
	}

	public void RemoveCard( Card card )
	{
		// Removes the card from every deck as well as the collection before destroying it; no
		// server command is sent here.
		collection.Remove( card );
		foreach ( Archetype archetype in archetypes )
		{
			archetype.Deck.Remove( card );
		}
		Destroy( card.gameObject );
	}

	/// <summary>
	/// The legendary card that was added last.
	/// </summary>
	public Card GetLatestSSR()
	{
		// Ordered by AddedTime, the Unix seconds set in AddCard, so the last is the newest; null
		// when there is none.
		return collection.Where( x => x.CardRarity == Card.ECardRarity.SSRare ).OrderBy( x => x.AddedTime ).LastOrDefault();
	}

	/// <summary>
	/// Adds amount boosters (one list entry each) and returns the booster. notify_server sends
	/// the grant to the server; notify_quests lets the active quests count it.
	/// </summary>
	public FeederCard AddFeederCard( FeederCard card, bool notify_server = true, int amount = 1, bool notify_quests = true )
	{
		// amount 3 adds three entries and three quest notifications, but one server command with
		// quantity 3.
		for ( int i = 0; i < amount; i++ )
		{
			feederCards.Add( card );
			if ( notify_quests )
			{
				Singleton<QuestManager>.Instance.OnAddFeederCard( card );
			}
		}

		if ( notify_server )
		{
			CommandManager.Command cmd = new CommandManager.Command();
			cmd.cmd = "add_feeder_cards";
			cmd.args.Add( "feeder_card", card.Id );
			cmd.args.Add( "quantity", amount );
			AddPacket( cmd );
		}
		return card;
	}

	public void RemoveFeederCard( FeederCard card )
	{
		feederCards.Remove( card );
	}

	public Wildcard AddWildcard( Wildcard card, bool notify_server = true, int amount = 1 )
	{
		for ( int i = 0; i < amount; i++ )
		{
			wildcards.Add( card );
			// Unlike AddFeederCard, quests are told every time.
			Singleton<QuestManager>.Instance.OnAddWildcard( card );
		}

		if ( notify_server )
		{
			CommandManager.Command cmd = new CommandManager.Command();
			cmd.cmd = "add_wildcards";
			cmd.args.Add( "wildcard", card.Id );
			cmd.args.Add( "quantity", amount );
			AddPacket( cmd );
		}
		return card;
	}

	public void RemoveWildcard( Wildcard card )
	{
		wildcards.Remove( card );
	}

	public int GetCraftingMaterial( CraftingMaterial material )
	{
		int amount;
		// A null material, or one never held, reads as 0.
		return material != null && craftingMaterials.TryGetValue( material, out amount ) ? amount : 0;
	}

	/// <summary>
	/// Changes the amount held; a negative delta spends. Callers tell the server themselves.
	/// </summary>
	public void AddCraftingMaterials( CraftingMaterial material, int delta )
	{
		// An absent material starts from 0, so delta 5 on a material not held stores 5.
		craftingMaterials[ material ] = GetCraftingMaterial( material ) + delta;
	}

	#endregion

	#region Dungeons and locations

	public List<string> CompletedDungeons { get { return data.completedDungeons; } }
	public List<string> IntroducedLocations { get { return data.introducedLocations; } }

	/// <summary>
	/// Three star bits per difficulty: normal in bits 0-2, elite in 3-5, epic in 6-8.
	/// </summary>
	public int GetDungeonStars( DungeonBase dungeon )
	{
		int stars;
		return dungeon != null && data.dungeonStars.TryGetValue( dungeon.Id, out stars ) ? stars : 0;
	}

	public void AddDungeonStars( DungeonBase dungeon, int star_bits )
	{
		// Bits are only ever added: holding 0b011 and earning 0b110 stores 0b111; when no new bit
		// appears, nothing is stored or sent.
		int stars = GetDungeonStars( dungeon ) | star_bits;
		if ( stars != GetDungeonStars( dungeon ) )
		{
			data.dungeonStars[ dungeon.Id ] = stars;

			CommandManager.Command cmd = new CommandManager.Command();
			cmd.cmd = "set_dungeon_stars";
			cmd.args.Add( "dungeon", dungeon.Id );
			cmd.args.Add( "stars", stars );
			AddPacket( cmd );
		}
	}

	public bool HasDungeonStar( DungeonBase dungeon, DungeonManager.EDungeonStars star )
	{
		// True when the star's value shares any bit with the stored bits.
		return ( GetDungeonStars( dungeon ) & (int)star ) != 0;
	}

	public bool HasOneStarredDungeon( DungeonBase dungeon, DungeonBase.EDungeonDifficulty difficulty )
	{
		// The difficulty value picks the three-bit group: a value of 1 gives the mask 7 << 3 = 56,
		// bits 3-5, and any one star there counts.
		return ( GetDungeonStars( dungeon ) & ( 7 << ( 3 * (int)difficulty ) ) ) != 0;
	}

	public bool HasThreeStarredDungeon( DungeonBase dungeon, DungeonBase.EDungeonDifficulty difficulty )
	{
		int mask = 7 << ( 3 * (int)difficulty );
		// All three bits of the group must be set: with difficulty value 1, 0b101000 fails and
		// 0b111000 passes.
		return ( GetDungeonStars( dungeon ) & mask ) == mask;
	}

	public bool HasCompletedDungeon( DungeonBase dungeon )
	{
		return dungeon != null && data.completedDungeons.Contains( dungeon.Id );
	}

	/// <summary>
	/// Records the dungeon as completed and tells the quests and missions. notify_server is set
	/// where the server has not already been told by leaving the dungeon sequence (skipped
	/// onboarding, cheats).
	/// </summary>
	public void OnDungeonComplete( DungeonSequence sequence, DungeonBase dungeon, bool notify_server )
	{
		// The id is listed once however often the dungeon is completed, while quests and missions
		// are told every time.
		if ( !data.completedDungeons.Contains( dungeon.Id ) )
		{
			data.completedDungeons.Add( dungeon.Id );
		}
		Singleton<QuestManager>.Instance.OnDungeonComplete( dungeon );
		Singleton<MissionManager>.Instance.OnDungeonComplete( dungeon );

		if ( notify_server )
		{
			CommandManager.Command cmd = new CommandManager.Command();
			cmd.cmd = "complete_dungeon";
			cmd.args.Add( "dungeon_sequence", sequence.Id );
			cmd.args.Add( "dungeon", dungeon.Id );
			AddPacket( cmd );
		}
	}

	/// <summary>
	/// Gives the dungeon's own rewards at the current difficulty (a raid): experience to the given
	/// heroes, everything else to the player.
	/// </summary>
	public void GiveDungeonRewards( DungeonBase dungeon, List<string> archetype_ids, bool notify_server )
	{
		// Difficulty comes from DungeonFlow's current state, not from a parameter, so it must be
		// set before this call.
		DungeonBase.EDungeonDifficulty difficulty = Singleton<DungeonFlow>.Instance.Difficulty;
		int level = dungeon.GetRewardLevel( difficulty );
		List<string> reward_ids = new List<string>();

		foreach ( Reward reward in dungeon.GetSortedRewards( difficulty ) )
		{
			// Experience goes only to heroes whose Id is in archetype_ids, and each gains the full
			// amount.
			if ( reward.rewardType == Reward.RewardType.ArchetypeExperience )
			{
				int amount = reward.GetReward( level );
				archetypes.FindAll( x => archetype_ids.Contains( x.Id ) ).ForEach( x => x.Experience += amount );
				Singleton<ReceivedRewardsManager>.Instance.AddReward( "dungeon", reward.rewardType, amount );
			}
			else
			{
				reward.GiveReward( "dungeon", level, false, true );
			}
			// Every sorted reward id is listed for the server, experience ones included; the
			// FeederCardReward pass below adds no ids.
			reward_ids.Add( reward.Id );
		}

		foreach ( FeederCardReward reward in dungeon.GetRewards<FeederCardReward>( difficulty ) )
		{
			reward.GiveReward( "dungeon" );
		}

		if ( notify_server )
		{
			CommandManager.Command cmd = new CommandManager.Command();
			cmd.cmd = "give_rewards";
			cmd.args.Add( "rewards", reward_ids );
			cmd.args.Add( "level", level );
			cmd.args.Add( "archetypes", archetype_ids );
			AddPacket( cmd );
		}
	}

	public void OnLocationIntroduced( string location_id )
	{
		if ( !data.introducedLocations.Contains( location_id ) )
		{
			// Sent once per location; later calls do nothing.
			data.introducedLocations.Add( location_id );
			SendCommand( "introduce_location", "location", location_id );
		}
	}

	public void OnLocationVisited( DungeonSequence sequence )
	{
		if ( !data.visitedLocations.Contains( sequence.Id ) )
		{
			data.visitedLocations.Add( sequence.Id );
			SendCommand( "visit_location", "location", sequence.Id );
		}
	}

	#endregion

	#region Onboarding and offers

	public IEnumerable<string> CompletedOnboardingSteps { get { return data.completedOnboardingSteps; } }

	public bool HasCompletedOnboardingStep( Onboarding.OnboardingStep step )
	{
		return data.completedOnboardingSteps.Contains( step.Id );
	}

	/// <summary>
	/// Local only: OnboardingManager sends complete_onboarding_step itself.
	/// </summary>
	public void SetOnboardingStepAsComplete( Onboarding.OnboardingStep step )
	{
		if ( !data.completedOnboardingSteps.Contains( step.Id ) )
		{
			data.completedOnboardingSteps.Add( step.Id );
		}
	}

	public bool PlayerCurrentlyOnFragmentsOnboarding()
	{
		Onboarding.OnboardingManager manager = Singleton<Onboarding.OnboardingManager>.Instance;
		// True while the manager returns any of the three fragment intro steps.
		return manager.GetStep<Onboarding.FragmentsIntro1>() != null || manager.GetStep<Onboarding.FragmentsIntro2>() != null || manager.GetStep<Onboarding.FragmentsIntro3>() != null;
	}

	public void AddPurchasedOffer( string offer_id )
	{
		// Unlike the other lists, duplicates are kept and nothing is sent to the server.
		data.purchasedOffers.Add( offer_id );
	}

	public bool HasPurchasedOffer( string offer_id )
	{
		return data.purchasedOffers.Contains( offer_id );
	}

	public void StoreSpecialOfferCompleted( string offer_id )
	{
		if ( !data.completedSpecialOffers.Contains( offer_id ) )
		{
			data.completedSpecialOffers.Add( offer_id );
		}
	}

	public bool HasCompletedSpecialOffer( string offer_id )
	{
		return data.completedSpecialOffers.Contains( offer_id );
	}

	/// <summary>
	/// Debug cheat: plenty of every currency, key and material, granted on the server too.
	/// </summary>
	public void GimmeStuff()
	{
		Gems += 10000;
		Gold += 100000;
		Fragments += 10000;
		RaidKeys += 100;
		Stamina = MaxStamina;
		foreach ( CraftingMaterial material in Singleton<ConfigResourceManager>.Instance.GetResources<CraftingMaterial>() )
		{
			AddCraftingMaterials( material, 100 );
		}
		// One command with no arguments; the local amounts above are changed separately from it.
		AddPacket( new CommandManager.Command { cmd = "admin_gimme_stuff" } );
	}

	#endregion

	#region Loading

	/// <summary>
	/// Loads the local player from the server. Ends the GameFlow state LoadPlayer by sending
	/// "PlayerLoaded" once everything is in place.
	/// </summary>
	public void Pull()
	{
		Get( "v1/player/get", ( JObject response ) =>
		{
			// Runs as a coroutine because Deserialize may wait for on-demand resources.
			StartCoroutine( OnPulled( response ) );
		} );
	}

	IEnumerator OnPulled( JObject response )
	{
		// Heroes and cards are rebuilt before quests and the daily systems are initialised.
		yield return StartCoroutine( Deserialize( response.ToString() ) );

		LoadAudioPreferences();

		// Missing quest fields pass null to QuestManager, while missing daily quest lists below
		// become empty lists.
		Dictionary<string, Quest.Persistence> quests = response[ "quests" ] != null ? response[ "quests" ].ToObject<Dictionary<string, Quest.Persistence>>() : null;
		List<string> completed_quests = response[ "completedQuests" ] != null ? response[ "completedQuests" ].ToObject<List<string>>() : null;
		Singleton<QuestManager>.Instance.Initialise( quests, completed_quests );

		// Today's daily quests and the countdown to the next set (none yet: the countdown asks the server at once).
		List<string> easy_quests = response[ "todayEasyQuests" ] != null ? response[ "todayEasyQuests" ].ToObject<List<string>>() : new List<string>();
		List<string> hard_quests = response[ "todayHardQuests" ] != null ? response[ "todayHardQuests" ].ToObject<List<string>>() : new List<string>();
		Singleton<DailyQuests>.Instance.Initialise( easy_quests, hard_quests, response[ "secondsToNextDailyQuests" ] != null ? (long)response[ "secondsToNextDailyQuests" ] : 0 );

		// dailyLogin is used only when it is a JSON object; when it is absent or of another type,
		// DailyLogin is not initialised.
		if ( response[ "dailyLogin" ] != null && response[ "dailyLogin" ].Type == JTokenType.Object )
		{
			Singleton<DailyLogin>.Instance.Initialise( response[ "dailyLogin" ].ToObject<DailyLogin.DailyLoginPersistence>() );
		}

		// Sent last, after every system above has its data.
		Singleton<GameFlow>.Instance.GetComponent<StateMachine>().SendEvent( "PlayerLoaded" );
	}

	/// <summary>
	/// Rebuilds the player from its JSON: heroes and cards are instantiated under this object, and
	/// cards that are loaded on demand are loaded first.
	/// </summary>
	public IEnumerator Deserialize( string json )
	{
		// Parses before anything is cleared, so malformed JSON throws with the old state still in
		// place.
		PlayerPersistence persistence = JsonConvert.DeserializeObject<PlayerPersistence>( json );

		// Destroy waits until the end of the frame, so the lists are cleared explicitly right
		// after.
		foreach ( Card card in collection )
		{
			Destroy( card.gameObject );
		}
		foreach ( Archetype archetype in archetypes )
		{
			Destroy( archetype.gameObject );
		}
		collection.Clear();
		archetypes.Clear();
		feederCards.Clear();
		wildcards.Clear();
		craftingMaterials.Clear();
		teamOrders.Clear();

		data = persistence;
		// All three countdowns restart from now, since the snapshot's seconds count from its
		// arrival.
		float now = Time.realtimeSinceStartup;
		staminaPulledAt = now;
		missionsPulledAt = now;
		videoPulledAt = now;

		foreach ( Card.CardPersistence card_persistence in persistence.cards )
		{
			Card prefab = null;
			// Cards whose config is neither loaded nor loadable on demand are dropped without a
			// log.
			yield return StartCoroutine( LoadResource<Card>( card_persistence.configId, x => prefab = x ) );
			if ( prefab != null )
			{
				AddCardToCollectionWithoutNotifyingServer( prefab, card_persistence );
			}
		}

		// Heroes are built after all cards; InstantiateArchetype registers each one before
		// CopyFromPersistence receives this player.
		foreach ( Archetype.ArchetypePersistence archetype_persistence in persistence.archetypes )
		{
			Archetype prefab = null;
			yield return StartCoroutine( LoadResource<Archetype>( archetype_persistence.id, x => prefab = x ) );
			if ( prefab != null )
			{
				InstantiateArchetype( prefab ).CopyFromPersistence( this, archetype_persistence );
			}
		}

		foreach ( KeyValuePair<string, int> pair in persistence.feederCards )
		{
			FeederCard feeder_card = Singleton<ConfigResourceManager>.Instance.GetResource<FeederCard>( pair.Key );
			// A count of 3 adds three entries; an unknown id adds none.
			for ( int i = 0; feeder_card != null && i < pair.Value; i++ )
			{
				feederCards.Add( feeder_card );
			}
		}

		foreach ( KeyValuePair<string, int> pair in persistence.wildcards )
		{
			Wildcard wildcard = Singleton<ConfigResourceManager>.Instance.GetResource<Wildcard>( pair.Key );
			for ( int i = 0; wildcard != null && i < pair.Value; i++ )
			{
				wildcards.Add( wildcard );
			}
		}

		foreach ( KeyValuePair<string, int> pair in persistence.craftingMaterials )
		{
			CraftingMaterial material = Singleton<ConfigResourceManager>.Instance.GetResource<CraftingMaterial>( pair.Key );
			if ( material != null )
			{
				craftingMaterials[ material ] = pair.Value;
			}
		}

		foreach ( KeyValuePair<string, List<string>> pair in persistence.teamOrders )
		{
			// Mode names must parse as EGameMode; Enum.Parse throws on any other name.
			DungeonFlow.EGameMode mode = (DungeonFlow.EGameMode)Enum.Parse( typeof( DungeonFlow.EGameMode ), pair.Key );
			// Ids with no matching hero become null slots, so the order is kept.
			teamOrders[ mode ] = pair.Value.Select( id => archetypes.Find( x => x.Id == id ) ).ToList();
		}
	}

	/// <summary>
	/// The player as JSON, in the form Deserialize reads.
	/// </summary>
	public string Serialize()
	{
		// Rebuilds the persisted lists from the live objects on every call, turning repeated
		// entries back into counts: three boosters of one Id become that Id with 3.
		data.cards = collection.Select( x => x.GetPersistentData() ).ToList();
		data.archetypes = archetypes.Select( x => x.GetPersistentData() ).ToList();
		data.feederCards = feederCards.GroupBy( x => x.Id ).ToDictionary( g => g.Key, g => g.Count() );
		data.wildcards = wildcards.GroupBy( x => x.Id ).ToDictionary( g => g.Key, g => g.Count() );
		data.craftingMaterials = craftingMaterials.ToDictionary( x => x.Key.Id, x => x.Value );
		data.teamOrders = teamOrders.ToDictionary( x => x.Key.ToString(), x => x.Value.Select( a => a != null ? a.Id : null ).ToList() );
		return JsonConvert.SerializeObject( data );
	}

	IEnumerator LoadResource<T>( string id, Action<T> on_loaded ) where T : Component
	{
		// Tries the loaded resource first, then an on-demand one, loading it if needed; on_loaded
		// always runs, with null when neither yields the component.
		T resource = Singleton<ConfigResourceManager>.Instance.GetResource<T>( id );
		if ( resource == null )
		{
			OnDemandConfigResource on_demand = Singleton<ConfigResourceManager>.Instance.GetOnDemandResource<T>( id );
			if ( on_demand != null )
			{
				if ( !on_demand.IsLoaded )
				{
					yield return StartCoroutine( on_demand.Load( this ) );
				}
				if ( on_demand.IsLoaded )
				{
					resource = on_demand.GetReference().GetComponent<T>();
				}
			}
		}
		on_loaded( resource );
	}

	#endregion

	#region Helpers

	private Card InstantiateCard( Card prefab )
	{
		GameObject go = Instantiate( prefab.gameObject );
		// Passing false keeps the prefab's local transform; as a child, every card and hero is
		// destroyed with this player object.
		go.transform.SetParent( transform, false );
		return go.GetComponent<Card>();
	}

	private Archetype InstantiateArchetype( Archetype prefab )
	{
		GameObject go = Instantiate( prefab.gameObject );
		go.transform.SetParent( transform, false );
		Archetype archetype = go.GetComponent<Archetype>();
		archetypes.Add( archetype );
		return archetype;
	}

	/// <summary>
	/// A new copy of the card in the collection, new and with a fresh persistence id.
	/// </summary>
	private Card AddCard( Card prefab )
	{
		Card card = InstantiateCard( prefab );
		// A fresh GUID tells apart two copies of the same card; AddedTime is Unix seconds, which
		// GetLatestSSR orders by.
		card.PersistenceId = Guid.NewGuid().ToString();
		card.AddedTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		card.IsNew = true;
		collection.Add( card );
		return card;
	}

	private int GetStat( string key )
	{
		long value;
		return data.stats.TryGetValue( key, out value ) ? (int)value : 0;
	}

	private void SetStat( string key, int value )
	{
		data.stats[ key ] = value;
	}

	private int Countdown( int seconds, float since )
	{
		// Subtracts whole seconds elapsed since the pull: 120 seconds pulled 45.7 s ago gives 120
		// - 45 = 75, and the result never goes below 0.
		return Mathf.Max( 0, seconds - (int)( Time.realtimeSinceStartup - since ) );
	}

	private void SendCommand( string command, string arg, object value )
	{
		CommandManager.Command cmd = new CommandManager.Command();
		cmd.cmd = command;
		cmd.args.Add( arg, value );
		AddPacket( cmd );
	}

	private void AddPacket( CommandManager.Command cmd )
	{
		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add( cmd );
		// Logs the response and accepts it; none of the callers here look at the reply.
		packet.validate = ( object response ) =>
		{
			APPDebug.Log( APPDebug.Category.Server, "Server  response: " + response );
			return true;
		};
		Singleton<CommandManager>.Instance.AddPacket( packet );
	}

	/// <summary>
	/// GETs one of the player's resources and hands its JSON object to on_pulled.
	/// </summary>
	private void Get( string path, Action<JObject> on_pulled )
	{
		// The player id and session key go in the query string, and the whole path is passed to
		// Session.GetUri to form the request address.
		string uri = string.Format( "{0}?player={1}&sessionKey={2}", path, Singleton<Session>.Instance.PlayerId, Singleton<Session>.Instance.SessionKey );
		HTTPRequest request = new HTTPRequest( new Uri( Singleton<Session>.Instance.GetUri( uri ) ), HTTPMethods.Get, ( req, resp ) =>
		{
			// An unfinished request, a missing response or a status of 400 or more is logged and
			// on_pulled is not called, so callbacks such as PullStamina's on_pulled never run.
			if ( req.State != HTTPRequestStates.Finished || resp == null || resp.StatusCode >= 400 )
			{
				APPDebug.LogError( APPDebug.Category.Server, "Request failed: " + path );
				return;
			}
			APPDebug.Log( APPDebug.Category.Server, resp.DataAsText );
			on_pulled( JsonConvert.DeserializeObject<JObject>( resp.DataAsText ) );
		} );
		Singleton<HTTPRequestManager>.Instance.AddRequest( request );
	}

	#endregion
}
