/*
 * A ScriptableObject holding a list of scene objects; SceneNames builds and returns a new list on
 * each call.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class DungeonScenesEnum : ScriptableObject
{
	public List<Object> scenes;

	private static DungeonScenesEnum scenesEnum;

	public static List<string> SceneNames
	{
		get
		{
			List<string> scene_names = new List<string>();

			return scene_names;
		}
	}
}
