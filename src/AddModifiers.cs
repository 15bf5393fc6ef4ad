/*
 * A card effect component that keeps a list of modifier tag strings, copies it into and out of a
 * config object, and rebuilds it from buff types. UpdateModifiers reports whether the rebuild
 * changed the list.
 */
using System;
using AdvancedInspector;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

[AddComponentMenu("Card/Effects/AddModifiers")]
public class AddModifiers : CardEffectBase, IDataChanged
{

	protected class AddModifiersConfig : CardEffectBaseConfig
	{
		public List<string> modifierTypes;
	}

	public List<BuffType> ModifierTypes;

	[ReadOnly]
	public List<string> Modifiers;

	public event GenericEventHandler OnDataChanged;

	public override void GetConfig (ref ConfigBase o)
	{
		if (o == null) {
			// With no config passed in, the subclass config is created here so the base can fill
			// shared fields and the cast below succeeds.
			o = new AddModifiersConfig ();
		}

		base.GetConfig (ref o);

		AddModifiersConfig config = o as AddModifiersConfig;
		// A new list is built so the config and the component never share one list instance.
		config.modifierTypes = new List<string> (Modifiers);
	}

	public override void LoadConfig (object o)
	{
		base.LoadConfig (o);

		AddModifiersConfig cfig = o as AddModifiersConfig;
		Modifiers = new List<string> (cfig.modifierTypes);
	}	

	public override void ApplyConfigPatches ()
	{
		if (ConfigPatchManager.Instance != null) {
			ConfigPatchManager.Instance.ApplyConfigPatches<AddModifiersConfig> (this, false);
		}
	}
		
	public void DataChanged ()
	{
	}

	public bool UpdateModifiers(List<BuffType> buff_types)
	{
		List<string> previous_modifiers = new List<string>(); 
		previous_modifiers.AddRange(Modifiers);
		// The old tags are copied first because clearing empties the same list.
		Modifiers.Clear ();

		foreach (BuffType type in buff_types)
		{
			string value = type.GetTag();
			if (value != string.Empty)
			{
				Modifiers.Add (value); 
			}
		}

		// Passed-in tags come first, then this component's own types, and empty tags are skipped.
		foreach (BuffType type in ModifierTypes)
		{
			string value = type.GetTag();
			if (value != string.Empty)
			{
				Modifiers.Add (value); 
			}
		}

		bool modified = false;

		// SequenceEqual is order-sensitive, so ["a","b"] becoming ["b","a"] counts as modified.
		if (!Modifiers.SequenceEqual(previous_modifiers))
		{
			modified = true;
		}

		return modified;
	}
}
