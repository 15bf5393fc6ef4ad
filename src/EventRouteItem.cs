/*
 * Serializable inspector entry routing one event to another after a delay; ToString gives a
 * summary like "A > B (0.5s delay) One Off".
 */
using UnityEngine;
using AdvancedInspector;

[System.Serializable]
[AdvancedInspector]
public class EventRouteItem
{
	[Inspect] public string InEvent;
	[Inspect] public string OutEvent;
	[Inspect] public float Delay;
	[Inspect] public bool IgnoreInEvent;
	[Inspect] public bool OneOff;

	public override string ToString()
	{
		var str = string.Format("{0} > {1} ({2}s delay)", InEvent, OutEvent, Delay);
		if(IgnoreInEvent) {
			str += " Ignore In Event";
		}
		if(OneOff) {
			str += " One Off";
		}
		return str;
	}
}
