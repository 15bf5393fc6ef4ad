using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using static StartHelpers;
[Collection("Engine")]
public class DebugTmp
{
	[Fact]
	public void Dbg()
	{
		string prefs = NewPrefs("dbg");
		Boot(prefs);
		PlayerProfileUI.Instance.ChangeName();
		var keyboard = (TouchScreenKeyboard)typeof(TouchScreenKeyboardWrapper).GetField("keyboard", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(TouchScreenKeyboardWrapper.Instance);
		keyboard.text = "x"; keyboard.active = false; keyboard.done = true;
		Until(() => QuestUI.Instance.SM.CurrentState == "QuestList" && QuestUI.Instance.questList.GetComponentInChildren<QuestButton>() != null);
		QuestUI.Instance.questList.GetComponentInChildren<QuestButton>().button.onClick.Invoke();
		Until(() => QuestUI.Instance.SM.CurrentState == "ShowRewards");
		QuestUI.Instance.rewardsReceivedUI.tapToContinue.onClick.Invoke();
		Until(() => FrontEnd.Instance.activeRewardsReceivedUI != null);
		FrontEnd.Instance.activeRewardsReceivedUI.GetComponent<RewardsReceivedUI>().tapToContinue.onClick.Invoke();
		var c = Onboarding.OnboardingManager.Instance.ActiveConversation;
		for (int i = 0; i < 10; i++)
		{
			Example.Run(3);
			Console.WriteLine("CONV " + typeof(ConversationUI).GetField("CurrentState", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(c) + " active=" + c.gameObject.activeInHierarchy + " ch0=" + c.ActorUI[0].CharacterShowHide.GetState() + " c0=" + c.ActorUI[0].Container.gameObject.activeSelf + " c1=" + c.ActorUI[1].Container.gameObject.activeSelf+ " b=" + c.ActorUI[0].Bubble.GetState() + " text=" + c.ActorUI[0].MessageBody.text);
		}
		Stop(prefs);
	}
}
