using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class GuildTests
{
	// A crest shows the chosen background's sprite, tint and border (GuildCrest.Set).
	[Fact]
	public void CrestShowsTheChosenBackground()
	{
		Engine.Reset();
		GuildUI ui = new GameObject("GuildUI").AddComponent<GuildUI>();
		Sprite bg0 = new Sprite(), bg1 = new Sprite(), border1 = new Sprite(), icon = new Sprite();
		ui.crestBackgrounds = new List<Sprite> { bg0, bg1 };
		ui.crestBackgroundBorders = new List<Sprite> { new Sprite(), border1 };
		ui.crestBackgroundColours = new List<Color> { Color.white, Color.red };
		ui.crestIcons = new List<OnDemandSprite> { new OnDemandSprite() };
		ui.crestIcons[0].SetReference(icon);

		GameObject go = new GameObject("Crest");
		GuildCrest crest = go.AddComponent<GuildCrest>();
		crest.bg = new GameObject("bg").AddComponent<Image>();
		crest.bgBorder = new GameObject("border").AddComponent<Image>();
		crest.icon = new GameObject("icon").AddComponent<Image>();
		crest.Set(1, 1, 0);

		Assert.Same(bg1, crest.bg.sprite);
		Assert.Same(border1, crest.bgBorder.sprite);
		Assert.Equal(Color.red, crest.bg.color);
		Assert.Same(icon, crest.icon.sprite);
	}

	// The membership type cycles Open, Approval, Closed and wraps both ways.
	[Fact]
	public void MembershipTypeCyclesThroughAllAccessTypes()
	{
		Engine.Reset();
		GuildUI ui = new GameObject("GuildUI").AddComponent<GuildUI>();
		EGuildAccess access = EGuildAccess.Open;
		ui.NextMembershipType(ref access);
		Assert.Equal(EGuildAccess.Approval, access);
		ui.NextMembershipType(ref access);
		Assert.Equal(EGuildAccess.Closed, access);
		ui.NextMembershipType(ref access);
		Assert.Equal(EGuildAccess.Open, access);
		ui.PrevMembershipType(ref access);
		Assert.Equal(EGuildAccess.Closed, access);
	}

	// With no guild, the gift timer waits for the first pull, and a war battle's end still hands
	// control back to the dungeon flow.
	[Fact]
	public void WithoutAGuildTheGiftTimerIsIdleAndWarBattleEndCallsBack()
	{
		Engine.Reset();
		GuildController guilds = new GameObject("GuildController").AddComponent<GuildController>();
		Assert.True(guilds.SecondsToNextGiftPointsInterval < 0);

		GuildWarController wars = new GameObject("GuildWarController").AddComponent<GuildWarController>();
		bool calledBack = false;
		wars.OnLose(40, 3, () => calledBack = true);
		Assert.True(calledBack);
	}
}
