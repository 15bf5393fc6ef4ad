/*
 * Stores serialized recipes, each a named list of evolution levels shown by name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class EvoRecipeBook : MonoBehaviour
{
	[Serializable]
	public class NamedRecipe
	{
		public string name;
		public List<EvolutionLevel> recipe;

		public override string ToString ()
		{
			return name;
		}
	}

	public List<NamedRecipe> recipes;
}
