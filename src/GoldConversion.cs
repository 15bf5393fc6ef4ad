/*
 * Runs the gems-to-gold exchange. A server pull fills Transactions and SecondsToRefresh, and the
 * level curves maxExchanges, gemCostPerExchange and gold turn that count into costs and payouts.
 * Convert then sends a command whose reply updates the player and the open window. One transaction
 * can hold several exchanges: gold per exchange is read at the running total of exchanges from
 * earlier transactions, with a random multiplier drawn for each. A countdown registered in Start
 * clears Transactions when it runs out, and Open pulls first, showing the window only while
 * Transactions is below maxTransactions.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using AdvancedInspector;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;

public class GoldConversion : Singleton<GoldConversion>, IConfigResource
{
	/// <summary>
	/// Maps each multiplier to the threshold that RandomMultiplier compares a random value against.
	/// </summary>
	[Serializable]
	public class MultiplierProbabilities : UDictionary<int, float> { };

	public int maxTransactions;
	public LevelUpDataWithBaseIntValue maxExchanges;
	public LevelUpDataWithBaseIntValue gemCostPerExchange;
	public LevelUpDataWithBaseIntValue gold;
	public GoldConversionUI uiPrefab;
	/// <summary>
	/// The open window, or null when none is shown; Open sets it and Close destroys its GameObject.
	/// </summary>
	GoldConversionUI ui;
	public MultiplierProbabilities multiplierProbabilities;

	[SerializeField]
	private ConfigId configId;

	/// <summary>
	/// Seconds until transactions reset, as last pulled from the server and then counted down
	/// locally.
	/// </summary>
	public int SecondsToRefresh { get; set; }
	public int Transactions { get; set; }

	#region IConfigResource methods

	/// <summary>
	/// Copies the tuning fields into a new GoldConversionConfig; the curve objects and the
	/// multiplier table are shared by reference.
	/// </summary>
	public void GetConfig(ref ConfigBase o)
	{
		o = new GoldConversionConfig();
		GoldConversionConfig p = o as GoldConversionConfig;
		p.maxTransactions = maxTransactions;
		p.maxExchanges = maxExchanges;
		p.gemCostPerExchange = gemCostPerExchange;
		p.gold = gold;
		p.multiplierProbabilities = multiplierProbabilities;
	}

	public void LoadConfig(object o)
	{
		GoldConversionConfig p = o as GoldConversionConfig;
		maxTransactions = p.maxTransactions;
		maxExchanges = p.maxExchanges;
		gemCostPerExchange = p.gemCostPerExchange;
		gold = p.gold;
		multiplierProbabilities = p.multiplierProbabilities;
	}

	private class GoldConversionConfig : ConfigBase
	{
		public int maxTransactions;
		public LevelUpDataWithBaseIntValue maxExchanges;
		public LevelUpDataWithBaseIntValue gemCostPerExchange;
		public LevelUpDataWithBaseIntValue gold;
		public MultiplierProbabilities multiplierProbabilities;
	}

	public string Id
	{
		get { return configId == null ? null : configId.Value; }
	}

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	void Reset()
	{
		ResetId();
	}
	#endregion
	
	/// <summary>
	/// Both counters start at zero after patches are applied and stay there until Pull sets them
	/// from the server.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		ApplyConfigPatches();
		SecondsToRefresh = 0;
		Transactions = 0;
	}
	
	public void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<GoldConversionConfig>(this, false);
		}
	}

	/// <summary>
	/// Adds a RealtimeManager to this GameObject and registers the countdown as its callback.
	/// </summary>
	void Start()
	{
		RealtimeManager rtm = gameObject.AddComponent<RealtimeManager>();
		rtm.Add( DecrementSecondsToRefresh );
	}
	
	/// <summary>
	/// Counts down only while time remains. Transactions reset once the countdown reaches zero, even
	/// when a tick jumps past it.
	/// </summary>
	void DecrementSecondsToRefresh( int seconds )
	{
		if ( SecondsToRefresh > 0 )
		{
			SecondsToRefresh -= seconds;
			if ( SecondsToRefresh <= 0 )
			{
				// refresh transactions
				Transactions = 0;
			}
		}
	}

	int AccumulatedMaxExchanges { get { return GetAccumulatedMaxExchanges( Transactions ); } }
	
	public int MultiUseExchanges { get { return maxExchanges.ComputeLevelValue( Transactions ); } }
	
	/// <summary>
	/// Sums maxExchanges over each earlier transaction to give the number of exchanges already
	/// used. If maxExchanges yields 2 and 3 for levels 0 and 1, two previous transactions give 5,
	/// and zero previous transactions give 0.
	/// </summary>
	int GetAccumulatedMaxExchanges( int previous_transactions )
	{
		int result = 0;
		for ( int i = 0; i < previous_transactions; i++ )
		{
			result += maxExchanges.ComputeLevelValue( i );
		}
		return result;
	}
	
	public KeyValuePair<int, int> GoldReturnSingleUse { get { return GetGoldReturnSingleUse( Transactions ); } }

	/// <summary>
	/// Pairs the gold for the next exchange, read from the gold curve at the accumulated exchange
	/// count, with a freshly drawn multiplier; the payout is Key times Value.
	/// </summary>
	KeyValuePair<int, int> GetGoldReturnSingleUse( int previous_transactions )
	{
		return new KeyValuePair<int,int>( gold.ComputeLevelValue( GetAccumulatedMaxExchanges( previous_transactions ) ), RandomMultiplier );
	}

	public int GemCostSingleUse { get { return GetGemCostSingleUse( Transactions ); } }
	
	int GetGemCostSingleUse( int previous_transactions )
	{
		return gemCostPerExchange.ComputeLevelValue( previous_transactions );
	}

	/// <summary>
	/// Cost of taking every exchange of the current transaction at once: the single cost times that
	/// transaction's exchange count.
	/// </summary>
	public int GemCostMultiUse { get { return GetGemCostSingleUse( Transactions ) * maxExchanges.ComputeLevelValue( Transactions ); } }

	public int MinGoldReturnMultiUse { get { return GetMinGoldReturnMultiUse( Transactions ); } }

	/// <summary>
	/// Gold for all exchanges of a transaction before multipliers. With 5 exchanges already used
	/// and 3 in this transaction, it adds the gold curve at 5, 6 and 7.
	/// </summary>
	public int GetMinGoldReturnMultiUse( int previous_transactions )
	{
		int result = 0;
		for ( int i = 0; i < maxExchanges.ComputeLevelValue( previous_transactions ); i++ )
		{
			result += gold.ComputeLevelValue( GetAccumulatedMaxExchanges( previous_transactions ) + i );
		}
		return result;
	}

	/// <summary>
	/// Sorts the keys, walks down from the largest, and returns the first key whose value exceeds a
	/// random number from 0 to 1, or the smallest key if none does. With keys 1, 2 and 3 mapped to
	/// 1.0, 0.3 and 0.1, a draw of 0.2 skips 3 and returns 2. The table needs at least one key.
	/// </summary>
	int RandomMultiplier {
		get {
			List<int> totalProbablility = Enumerable.ToList(multiplierProbabilities.Keys);
			totalProbablility.Sort();	//multiplierProbabilities.Keys needs to be an in-order list.
			
			float rand = UnityEngine.Random.value;
			
			for(int i=totalProbablility.Count-1;i>=0;i--) {
				if (rand < multiplierProbabilities[totalProbablility[i]]) {
					return totalProbablility[i];
				}
			}
			//return default
			return totalProbablility[0];
		}
	}

	public List<KeyValuePair<int, int>> GoldReturnMultiUse { get { return GetGoldReturnMultiUse( Transactions ); } }

	/// <summary>
	/// Builds one gold-and-multiplier pair per exchange at consecutive gold levels, starting from
	/// the accumulated count, with a separate multiplier draw for each.
	/// </summary>
	List<KeyValuePair<int, int>> GetGoldReturnMultiUse( int previous_transactions )
	{
		List<KeyValuePair<int, int>> result = new List<KeyValuePair<int,int>>();
		for ( int i = 0; i < maxExchanges.ComputeLevelValue( previous_transactions ); i++ )
		{
			result.Add( new KeyValuePair<int,int>( 
				gold.ComputeLevelValue( GetAccumulatedMaxExchanges( previous_transactions ) + i ), 
				RandomMultiplier ) );
		}
		return result;
	}

	/// <summary>
	/// Inspector button that logs the cost, the exchange count and one sampled payout for
	/// transaction counts 0 to 4.
	/// </summary>
	[Inspect]
	public void TestSingleUse()
	{
		for ( int i = 0; i < 5; i++ )
		{
			var go = GetGoldReturnSingleUse( i );
			APPDebug.Log( string.Format( "Transaction: {0} | Gem cost: {1} | Max exchanges: {2} | Gold return: {3} ({4} * {5})",
				i, GetGemCostSingleUse( i ), maxExchanges.ComputeLevelValue( i ), go.Key * go.Value, go.Key, go.Value ) );
		}
	}

	[Inspect]
	public void TestMultiUse()
	{
		for ( int i = 0; i < 5; i++ )
		{
			var list = GetGoldReturnMultiUse( i );
			APPDebug.Log( string.Format( "Transaction: {0}", i ) );
			foreach ( var item in list )
			{
				APPDebug.Log( string.Format( "Gold: {0} ({1} * {2})",
				item.Key * item.Value, item.Key, item.Value ) );
			}
		}
	}

	/// <summary>
	/// Fetches the player's transaction count and refresh countdown. The connecting overlay is
	/// shown and hidden only when a callback is given. The reply must be a JSON object of integers
	/// containing transactions and seconds_to_refresh.
	/// </summary>
	public void Pull( Action on_pulled = null )
	{
		if ( on_pulled != null )
		{
			Singleton<ConnectingUI>.Instance.Push();
		}
		string url = string.Format( "v1/player/goldconversion?player={0}&sessionKey={1}", Singleton<Session>.Instance.PlayerId, Singleton<Session>.Instance.SessionKey );
		var req = new BestHTTP.HTTPRequest(
			new System.Uri( Singleton<Session>.Instance.GetUri( url ) ),
			BestHTTP.HTTPMethods.Get,
			( BestHTTP.HTTPRequest request, BestHTTP.HTTPResponse response ) =>
			{
				// cleanup
				if ( on_pulled != null )
				{
					Singleton<ConnectingUI>.Instance.Pop();
				}
				APPDebug.Log( APPDebug.Category.GoldConversion, "Pull gold conversion results:" );
				APPDebug.Log( APPDebug.Category.GoldConversion, response.DataAsText );
				Dictionary<string, int> dict = JsonConvert.DeserializeObject<Dictionary<string, int>>( response.DataAsText );
				Transactions = dict["transactions"];
				SecondsToRefresh = dict["seconds_to_refresh"];
				if ( on_pulled != null )
				{
					on_pulled();
				}
			}
		);
		Singleton<HTTPRequestManager>.Instance.AddRequest( req, true );
	}

	/// <summary>
	/// Sends a convert_gems_to_gold command. The reply's first entry holds the gold gained, the
	/// gems spent and one gold-and-multiplier pair per execution. These values update the player
	/// totals, analytics and quests before the window is told.
	/// </summary>
	void Convert( string mode )
	{
		Singleton<ConnectingUI>.Instance.Push();
		var cmd = new CommandManager.Command();
		cmd.cmd = "convert_gems_to_gold";
		cmd.args.Add( "mode", mode );
		var packet = new CommandManager.Packet();
		packet.commands.Add( cmd );
		packet.validate = ( object response ) =>
		{
			var jarray = response as JArray;
			var resp = jarray[0]["resp"] as JObject;
			int gold = (int)resp["gold"];
			int gems = (int)resp["gems"];
			var executions = resp["executions"] as JArray;
			APPDebug.Log( APPDebug.Category.GoldConversion, "Gold: " + gold );
			APPDebug.Log( APPDebug.Category.GoldConversion, "Gems: " + gems );
			List<KeyValuePair<int, int>> ex = new List<KeyValuePair<int,int>>();
			foreach ( var item in executions )
			{
				var ex_item = item as JObject;
				ex.Add( new KeyValuePair<int, int>( (int)ex_item["gold"], (int)ex_item["mult"]) );
				APPDebug.Log( APPDebug.Category.GoldConversion, "Execution: " + ex_item["gold"] + " x " + ex_item["mult"] );
			}
			Singleton<Session>.Instance.Player.Gems -= gems;
			Singleton<Session>.Instance.Player.TotalGemsSpent += gems;
			Singleton<Session>.Instance.Player.Gold += gold;
			Singleton<Session>.Instance.Player.TotalGoldBought += gold;
			Analytics.OnGoldConversion( mode, gold, gems );
			Singleton<ConnectingUI>.Instance.Pop();
			Singleton<QuestManager>.Instance.OnConvertGold( mode == "multi" );
			if ( ui != null )
			{
				// GemCostSingleUse is read before Transactions is incremented, so the window gets
				// the cost of the transaction just made.
				ui.OnConvert( ex, GemCostSingleUse );
			}
			// Counted locally after each successful reply until the next Pull replaces it.
			Transactions++;
			return true;
		};
		Singleton<CommandManager>.Instance.AddPacket( packet );
	}
	
	public void SingleConvert()
	{
		// When gems fall short of the single-exchange cost, the player is offered the gems shop
		// instead.
		if ( Singleton<Session>.Instance.Player.Gems >= GemCostSingleUse )
		{
			Convert( "single" );
		}
		else
		{
			Singleton<MessageBoxManager>.Instance.Enqueue("NOT_ENOUGH_GEMS_USE_SHOP".Localise(), false, new List<MessageBox.ButtonData>
			{
				new MessageBox.ButtonDataAction ("FE_YES".Localise (), (MessageBox.ButtonData o) => 
				{
					Singleton<Shop>.Instance.OpenShop( ShopUI.ShopContentFilter.Gems, "gold_house" );
				}, MessageBox.ButtonData.ButtonType.Generic),
				new MessageBox.ButtonDataAction ("FE_NO".Localise (), (MessageBox.ButtonData o) => 
				{
				}, MessageBox.ButtonData.ButtonType.Cancel),
			});
		}
	}
	
	public void MultiConvert()
	{
		// The gems required here equal GemCostMultiUse; once the command is sent, the window's
		// state machine receives Back.
		if ( Singleton<Session>.Instance.Player.Gems >= (GemCostSingleUse * maxExchanges.ComputeLevelValue( Transactions )) )
		{
			Convert( "multi" );
            ui.GetComponent<StateMachine>().SendEvent("Back");
		}
		else
		{
			Singleton<MessageBoxManager>.Instance.Enqueue("NOT_ENOUGH_GEMS_USE_SHOP".Localise(), false, new List<MessageBox.ButtonData>
			{
				new MessageBox.ButtonDataAction ("FE_YES".Localise (), (MessageBox.ButtonData o) => 
				{
					Singleton<Shop>.Instance.OpenShop( ShopUI.ShopContentFilter.Gems, "gold_house" );
				}, MessageBox.ButtonData.ButtonType.Generic),
				new MessageBox.ButtonDataAction ("FE_NO".Localise (), (MessageBox.ButtonData o) => 
				{
				}, MessageBox.ButtonData.ButtonType.Cancel),
			});
		}
	}
	
	public string NoTransactionLeft()
	{
		// Formats the countdown as a TimeSpan, so 3725 seconds appear as 01:02:05 in the localised
		// text.
		System.TimeSpan ts = new System.TimeSpan( 0, 0, Singleton<GoldConversion>.Instance.SecondsToRefresh );
		return string.Format( "GOLD_CONVERSION_NO_TRANSACTIONS_LEFT".Localise(), ts );
	}

	public bool IsOpen()
	{
		return ui != null;
	}
	
	public void Open()
	{
		if ( ui == null )
		{
			Pull( () =>
			{
				if ( Transactions < maxTransactions )
				{
					Transform t = null;
					if ( FrontEnd.Instance )
					{
						t = FrontEnd.Instance.ShopUILayer;
					}
					else if ( Game.Instance )
					{
						t = Game.Instance.MainCanvas.transform;
					}
					if ( t != null )
					{
						var go = GameObject.Instantiate( uiPrefab.gameObject );
						go.transform.SetParent( t, false );
						ui = go.GetComponent<GoldConversionUI>();
					}
				}
				else
				{
					// Passes the method itself as the text source, along with a predicate that
					// becomes true once the countdown has run out.
					Singleton<MessageBoxManager>.Instance.Enqueue( NoTransactionLeft, true, new List<MessageBox.ButtonData>
					{
						new MessageBox.ButtonData( "FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic ),
					}, () =>
					{
						return SecondsToRefresh <= 0;
					} );
				}
			} );
		}
	}
	
	public void Close()
	{
		if ( ui != null )
		{
			// Once Unity finishes destroying the GameObject, ui compares equal to null, and IsOpen
			// and Open depend on that.
			GameObject.Destroy( ui.gameObject );
		}
	}
}
