/*
 * Base component for config resources that are active within a date window. The start and end
 * dates are stored in the serialized doubles start and end as milliseconds since 1970-01-01. They
 * are converted back to DateTime after deserialization or config loading, so IsAvailable and
 * GetSecondsToEndDate can compare them with a server time given in seconds. Awake applies config
 * patches through the subclass.
 */
using UnityEngine;
using System;

using AdvancedInspector;

public abstract class TimedResource : MonoBehaviour, ISerializationCallbackReceiver, IConfigResource
{
	/// <summary>
	/// Marked NonSerialized because Unity does not serialize DateTime; the start double carries
	/// this value instead.
	/// </summary>
	[NonSerialized]
	[Inspect("HasStartDate")]
	public DateTime startDate;

	[NonSerialized]
	[Inspect("HasEndDate")]
	public DateTime endDate;

	[SerializeField][HideInInspector]
	public double start;

	[SerializeField][HideInInspector]
	public double end;

	[SerializeField]
	private ConfigId configId = null;

	public bool hasStartDate = false;

	bool HasStartDate()
	{
		return hasStartDate;
	}

	public bool hasEndDate = false;

	bool HasEndDate()
	{
		return hasEndDate;
	}

	public void OnBeforeSerialize()
	{
		// Let's prepare ourselves for the serialization time!
		DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);

		TimeSpan stime = startDate - unixEpoch;
		this.start = stime.TotalMilliseconds;

		TimeSpan etime = endDate - unixEpoch;
		this.end = etime.TotalMilliseconds;
	}

	public void OnAfterDeserialize()
	{
		// When Unity is in deserialization mode calls this on all components of all objects it deserialized to ensure things are serialized correctly.
		DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);

		TimeSpan stime = TimeSpan.FromMilliseconds(this.start);
		this.startDate = unixEpoch + stime;

		TimeSpan etime = TimeSpan.FromMilliseconds(this.end);
		this.endDate = unixEpoch + etime;
	}

	public virtual void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new TimedResourceConfig();
		}
		TimedResourceConfig c = (o as TimedResourceConfig);

		// The millisecond doubles are truncated to long when copied into the config.
		c.start = (long)this.start;
		c.end = (long)this.end;
	}

	public virtual void LoadConfig(object o)
	{
		TimedResourceConfig c = o as TimedResourceConfig;
		this.start = c.start;
		this.end = c.end;

		// Rebuilds startDate and endDate from the loaded milliseconds; without this call the dates
		// would keep their previous values.
		OnAfterDeserialize();
	}

	protected class TimedResourceConfig: ConfigBase
	{
		public long start;
		public long end;
	}

	public string Id { get { return this.configId == null ? null : this.configId.Value; } }

	public void ResetId()
	{
		this.configId = new ConfigId();
		this.configId.ResetValue();
	}

	protected virtual void Reset()
	{
		this.ResetId();
	}

	protected virtual void Awake()
	{
		ApplyConfigPatches();
	}
	public abstract void ApplyConfigPatches();

	public bool IsAvailable(long server_seconds)
	{
		DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);

		// The bounds are inclusive, so a server time exactly equal to startDate or endDate still
		// counts as available.
		var server_time = unixEpoch + TimeSpan.FromMilliseconds(server_seconds * 1000L);

		if (this.hasStartDate)
		{
			if (server_time < this.startDate) return false;
		}

		if (this.hasEndDate)
		{
			if (server_time > this.endDate) return false;
		}

		return true;
	}
	public int GetSecondsToEndDate(long server_seconds)
	{
		int seconds = 0;

		if (this.hasEndDate)
		{
			// The result truncates toward zero and becomes negative once the end has passed; for
			// example, end 5,000,000 ms at server second 4,000 gives 1,000. Without an end date
			// the result stays 0.
			seconds = (int)((this.end - (server_seconds * 1000L)) / 1000);
		}
		return seconds;
	}
}
