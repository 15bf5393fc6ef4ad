/*
 * Extends the base rewards-received UI with just a horizontal layout group reference.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class RaidRewardsReceivedUI : RewardsReceivedUI
{
	public HorizontalLayoutGroup heroLayout;
}
