/*
 * Fetches opponents from the matchmaking server, builds a child Player object for each one, and
 * reports back through a callback. FindMatches clears old results, sends the request and shows the
 * connecting UI. The response handler runs OnFoundMatches as a coroutine, which loads the players,
 * orders and filters the list, trims decks through ValidateDecks, hides the UI and calls on_match.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using BestHTTP;
using UnityEngine;

using Newtonsoft.Json;

public class Matchmaking : Singleton<Matchmaking> {
	public class Opponent {
		public Pit.MatchDifficulty difficulty;
		public string playerId;
		public Player player;
	}

	public Player playerPrefab;

	public int maxLevelGap;

	public int cardLevelOffset = 0;
	public float cardLevelPercent = 0.5f;

	public List<Opponent> Opponents { get; set; }

	public void FindMatches(Action on_match) {
		Opponents = null;

		//destroy old players
		foreach (Transform child in transform) {
			Destroy(child.gameObject);
		}

		// Returning here skips both the request and the UI push, so on_match is never called.
		if (Singleton<Pit>.Instance == null) {
			return;
		}


		string path = string.Format("v1/matchmaking/getmatches?player={0}&sessionKey={1}", Singleton<Session>.Instance.PlayerId, Singleton<Session>.Instance.SessionKey);
		HTTPRequest http_meta = new HTTPRequest(new Uri(Singleton<Session>.Instance.GetUri(path)), HTTPMethods.Get, (request, response) => {
			if (response != null) {
				APPDebug.Log(APPDebug.Category.ServerRequestDebug, response.DataAsText);
				StartCoroutine(OnFoundMatches(response, on_match));
			}
			else {
				// On failure the UI is popped here; on success OnFoundMatches pops it.
				Singleton<ConnectingUI>.Instance.Pop();
			}
		});
		Singleton<HTTPRequestManager>.Instance.AddRequest(http_meta, true);
		Singleton<ConnectingUI>.Instance.Push();
	}

	IEnumerator OnFoundMatches(HTTPResponse response, Action on_match) {
		// Each entry maps one difficulty to one player id to that player's data, and only the
		// first key at each level is read.
		var matches = JsonConvert.DeserializeObject<List<Dictionary<Pit.MatchDifficulty, Dictionary<string, Dictionary<string, object>>>>>(response.DataAsText);

		Opponents = new List<Opponent>();
		foreach (var match in matches) {
			var o = new Opponent();
			o.difficulty = match.Keys.First();
			o.playerId = match.Values.First().Keys.First();

			var go = Instantiate(playerPrefab.gameObject);
			go.transform.SetParent(transform);
			// Each player finishes deserializing before the next one starts, so players load one
			// after another.
			yield return StartCoroutine(go.GetComponent<Player>().Deserialize(JsonConvert.SerializeObject(match.Values.First().Values.First())));
			o.player = go.GetComponent<Player>();

			Opponents.Add(o);
		}

		// Orders by the difficulty's integer value, lowest first.
		Opponents.Sort((x, y) => (int)x.difficulty - (int)y.difficulty);

		Opponents.RemoveAll(x => x.player.Archetypes.Count < 2);

		ValidateDecks(Opponents);

		Singleton<ConnectingUI>.Instance.Pop();

		on_match();
	}

	public void ValidateDecks(List<Opponent> opponents) {
		foreach (var opponent in opponents) {
			if (opponent.player) {
				foreach (var archetype in opponent.player.Archetypes) {
					// Iterating backwards keeps RemoveAt from skipping the card after a removed
					// one.
					for (int i = archetype.Deck.Count - 1; i >= 0; --i) {
						Card card = archetype.Deck[i];
						if (!archetype.CanEquip(card)) {
							archetype.Deck.RemoveAt(i);
						}
					}

					// Started once per archetype and not waited on, so any part after its first
					// yield runs after on_match.
					opponent.player.StartCoroutine(opponent.player.FillMissingDeckSlotsWithStartingCards());
				}
			}
		}
	}
}
