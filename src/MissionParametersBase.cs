/*
 * Gives mission parameter types Json.NET round-tripping; T is the concrete type Deserialize
 * returns, so subclasses pass themselves.
 */
using UnityEngine;
using Newtonsoft.Json;

[System.Serializable]
public abstract class MissionParametersBase<T>
{
	public abstract string GetMissionDescription (int quantity);

	public string Serialize()
	{
		return JsonConvert.SerializeObject(this);
	}

	public static T Deserialize(string json)
	{
		return JsonConvert.DeserializeObject<T>(json);
	}

}
