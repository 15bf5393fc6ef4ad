/*
 * Eases two letterbox bars toward a target height of 0 or 150 each frame, and snaps them once they
 * are within one unit. TurnOn and TurnOff only change the target unless instant is set. The status
 * methods compare the target height with the current height.
 */
using UnityEngine;
using AdvancedInspector;
using UnityEngine.UI;

public class LetterBox : Singleton<LetterBox>
{
	public Image Top;
	public Image Bottom;
	int DesiredHeight;
	float CurrentHeight;

	protected override bool Persistent
	{
		get
		{
			return false;
		}
	}
	protected override void Awake()
	{
		base.Awake();
		UpdateBars();
	}
	void Update()
	{
		if(IsTransitioning())
		{
			// At 60 fps the factor is about 0.17, so bars opening from 0 rise about 25 units in
			// the first frame.
			CurrentHeight = Mathf.Lerp(CurrentHeight,DesiredHeight,Time.deltaTime * 10f);
			UpdateBars();
		}
		else
		{
			CurrentHeight = DesiredHeight;
			UpdateBars();
		}
	}
	void UpdateBars()
	{
		var topPos = (Top.transform as RectTransform).sizeDelta;
		var botPos = (Bottom.transform as RectTransform).sizeDelta;
		topPos.y = CurrentHeight;
		botPos.y = CurrentHeight;
		(Top.transform as RectTransform).sizeDelta = topPos;
		(Bottom.transform as RectTransform).sizeDelta = botPos;
	}
	[Inspect]
	public void TurnOn(bool instant=false)
	{
		// Repeat calls return early, so instant does not snap a transition already heading to this
		// target.
		if(DesiredHeight == 150)
			return;		
		DesiredHeight = 150;
		if(instant)
		{
			CurrentHeight = DesiredHeight;
			UpdateBars();
		}
	}
	[Inspect]
	public void TurnOff(bool instant=false)
	{
		if(DesiredHeight == 0)
			return;		
		DesiredHeight = 0;
		if(instant)
		{
			CurrentHeight = DesiredHeight;
			UpdateBars();
		}
	}
	
	
	public bool IsTransitioning()
	{
		return Mathf.Abs(CurrentHeight - DesiredHeight) > 1f;
	}
	public bool IsFullyOn()
	{
		return DesiredHeight > 0 && !IsTransitioning();
	}
	public bool IsFullyOff()
	{
		return DesiredHeight == 0 && !IsTransitioning();
	}
}
