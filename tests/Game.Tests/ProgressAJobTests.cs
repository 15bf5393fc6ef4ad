using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

// The jobs of the progress area (onboarding, quests, daily quests, missions, milestones, progress events), each from its entry
// through src's own code; the server's side is checked on the server stand-in's record of the player.
[Collection("Engine")]
public class ProgressAJobTests
{
	// J1: a tutorial step that completes itself gives its reward, tells the server, and unlocks its follow-on, which a later
	// tutorial event completes.
	[Fact]
	public void TutorialStepCompletesRewardsAndUnlocksItsFollowOn()
	{
		Onboarding.InstantCompleteStep first = null;
		Onboarding.OnboardingReward next = null;
		Play(() =>
		{
			first = Prefab<Onboarding.InstantCompleteStep>("Welcome");
			Gold(first.gameObject, 50);
			next = Prefab<Onboarding.OnboardingReward>("Collect");
			next.Identifier = "Collected";
			first.FollowOnSteps.Add(next);
			Onboarding.OnboardingManager.Instance.steps.Add(first);
			Onboarding.OnboardingManager.Instance.unlockedSteps.Add(next);
		}, () =>
		{
			Assert.Equal(50, Session.Instance.Player.Gold);
			Onboarding.OnboardingManager.Instance.SendEvent("Collected");
			Frames(60);
			Assert.Equal(new[] { first.Id, next.Id }, ServerPlayer()["completedOnboardingSteps"].Select(x => (string)x).ToArray());
		});
	}

	// A prefab: a component on an object under an inactive root kept across scene loads (it never wakes; its copies do), with a fresh config id.
	static T Prefab<T>(string name) where T : Component
	{
		var root = new GameObject("Prefabs");
		root.SetActive(false);
		UnityEngine.Object.DontDestroyOnLoad(root);
		var go = new GameObject(name);
		go.transform.SetParent(root.transform, false);
		T c = go.AddComponent<T>();
		var config = c as IConfigResource;
		if (config != null) config.ResetId();
		return c;
	}

	static Reward Gold(GameObject go, int amount)
	{
		var r = go.AddComponent<Reward>();
		r.ResetId();
		r.rewardType = Reward.RewardType.Gold;
		r.baseAmountOffset = amount;
		return r;
	}

	// Boots a new device to the front end against the server stand-in (configure() sets the scene's managers before the boot), then runs job().
	static void Play(Action configure, Action job)
	{
		string prefs = Path.Combine(Path.GetTempPath(), "ProgressAJobTests-" + Guid.NewGuid().ToString("N") + ".json");
		StartServer();
		try
		{
			Engine.Reset();
			Example.Setup(prefs);
			configure();
			var clock = Stopwatch.StartNew();
			Example.Run(0, () => clock.Elapsed.TotalSeconds > 20 || Example.Log.Contains("GameFlow: FrontEnd"));
			Assert.Contains("GameFlow: FrontEnd", Example.Log);
			Frames(45);
			job();
		}
		finally
		{
			Engine.Reset();
			GameServer.Server.Stop();
			File.Delete(prefs);
		}
	}

	// The server's ports may be held a while by another run on this machine: wait for them.
	static void StartServer()
	{
		for (int i = 0; ; i++)
		{
			try { GameServer.Server.Start(); return; }
			catch (System.Net.HttpListenerException) when (i < 120) { GameServer.Server.Stop(); System.Threading.Thread.Sleep(500); }
		}
	}

	// Runs frames; the command queue goes out once a second.
	static void Frames(int n) { Example.Run(n); }

	static JObject ServerPlayer() { return GameServer.Server.World.Players.Values.Single().Data; }
}
