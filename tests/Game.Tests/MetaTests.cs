using TMPro;
using UnityEngine;
using Xunit;

public class MetaTests
{
	// A premium time item names its duration in its own unit: days, hours or minutes.
	[Theory]
	[InlineData(PremiumTimeItem.EDurationUnit.Days, "PREMIUM_TIME_DAYS")]
	[InlineData(PremiumTimeItem.EDurationUnit.Hours, "PREMIUM_TIME_HOURS")]
	[InlineData(PremiumTimeItem.EDurationUnit.Minutes, "PREMIUM_TIME_MINUTES")]
	public void PremiumTimeItemShowsItsDurationUnit(PremiumTimeItem.EDurationUnit unit, string text)
	{
		Engine.Reset();
		PremiumTimeItem item = new GameObject("Item").AddComponent<PremiumTimeItem>();
		item.unit = unit;
		item.duration = 3;
		PremiumTimeItemUI ui = new GameObject("ItemUI").AddComponent<PremiumTimeItemUI>();
		ui.duration = new GameObject("Duration").AddComponent<TextMeshProUGUI>();

		ui.PremiumTimeItem = item;

		Assert.Equal(text, ui.duration.text);
	}

	// A reward container of an unlisted type still describes itself (no endless recursion).
	[Fact]
	public void RewardContainerOfUnlistedTypeDescribesItself()
	{
		Engine.Reset();
		RewardContainer container = new GameObject("Odd").AddComponent<RewardContainer>();
		container.type = (RewardContainerType)99;

		Assert.Contains("RewardContainer", container.ToString());
	}
}
