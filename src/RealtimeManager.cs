/*
 * Calls the registered callbacks once per elapsed wall-clock second, passing the whole seconds
 * passed since the last call. It also offers static helpers that turn hours or minutes into
 * seconds and format a TimeSpan.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// Makes sure certain actions get triggered every X seconds
/// </summary>
public class RealtimeManager : MonoBehaviour {
	
	const int secondsInMinute = 60;
	const int minutesInHour = 60;
	
	struct TimerItem 
	{
		public Action<int> updateFunc;
		
		public TimerItem(Action<int> update_func)
		{
			updateFunc = update_func;
		}
	}
	
	DateTime startTime = new DateTime();
	int lastTransmittedSeconds = 0;
	List<Action<int>> Items;
	
	void Awake()
	{
		startTime = DateTime.Now;
		// Items is created here, so Add cannot be called before this component's Awake has run.
		Items = new List<Action<int>>();
	}
	
	public void Add(Action<int> update_func)
	{
		Items.Add(update_func);
	}
	
	// Update is called once per frame
	void Update () {
		DateTime time = DateTime.Now;
		TimeSpan timeDiff = time.Subtract(startTime);
		int secondsPassed = (int)Mathf.Floor((float)timeDiff.TotalSeconds);
		
		if (secondsPassed > lastTransmittedSeconds) 
		{
			for (int i = 0; i < Items.Count; ++i) 
			{
				// Callbacks receive the change, not the total. Example: if the last call was at 10
				// s and a frame comes at 13.4 s, secondsPassed is 13 and each callback receives 3.
				Items [i].Invoke(secondsPassed - lastTransmittedSeconds);
			}
			lastTransmittedSeconds = secondsPassed;
		}
	}
	
	public static int HoursToSeconds(int hours)
	{
		return hours * minutesInHour * secondsInMinute;
	}
	
	public static int MinutesToSeconds(int minutes)
	{
		return minutes * secondsInMinute;
	}
	
	public static string TimeSpanToString(TimeSpan ts)
	{
		if(ts.Days > 0)
		{
			// A span of one day or more uses the localised days-and-hours format; shorter spans
			// use the default TimeSpan format, such as 01:02:03.
			return string.Format("MB_EXPIRY_DAYS_HOURS".Localise(), ts.Days, ts.Hours);
		}
		else
		{
			return ts.ToString();
		}
	}
}
