using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The world map's header: the currency buttons (with their plus icons, which onboarding may
/// lock) and the "out of stamina" dialog.
/// </summary>
public class MapHeaderUI : Singleton<MapHeaderUI>
{
	public List<Button> currencyButtons = new List<Button>();
	public List<Image> currencyPluses = new List<Image>();

	override protected bool Persistent
	{
		get
		{
			return false;
		}
	}

	/// <summary>
	/// Tells the player there is not enough stamina; message is read again while the box shows, so
	/// its countdown stays current.
	/// </summary>
	public void DisplayMoreStaminaUI(Func<string> message)
	{
		Singleton<MessageBoxManager>.Instance.Enqueue(message, true, new List<MessageBox.ButtonData>
		{
			new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
		});
	}
}
