/*
 * A ScriptableObject that stores child GameDataAssets of one chosen type, which is kept as an
 * assembly-qualified name string that the DataType property rebuilds on each read. The inspector
 * shows the type picker until a type is set and shows the Children list afterwards. The picker
 * offers every concrete GameDataAsset subtype found in the loaded assemblies.
 */
using System.Reflection;
using AdvancedInspector;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Collections;

[AdvancedInspector(false, true)]
public class GameDataContainerAsset : ScriptableObject, IDataChanged
{
    public event GenericEventHandler OnDataChanged;
    
    private bool _IgnoreChanges = false;

	[HideInInspector][SerializeField]
    private string AssemblyQualifiedName;

    public bool HasSetType()
    {
        return AssemblyQualifiedName != null && AssemblyQualifiedName != string.Empty;
    }

    void OnEnable()
    {
        if (Children == null)
            Children = new List<GameDataAsset>();
    }

    void OnDestroy()
    {
        Children.Clear();
    }

    public void DataChanged()
    {
        // A data asset in this container changed!
    }

    [Inspect("HasSetType")]
    public List<GameDataAsset> Children;


    [Help(HelpType.Error, "You need to set the type of data you want to store in this container")]
    [Inspect("HasNotSetType"), Restrict("GetTypes", Display = RestrictDisplay.Toolbox)]
    public Type DataType
    {
        get 
        {
            if (!HasSetType()) return null;

            // Type.GetType returns null if the stored name no longer resolves, for example after
            // the class is renamed.
            return Type.GetType(AssemblyQualifiedName);
        }

        // Assigning null throws here, because the name is read from value.
        set { AssemblyQualifiedName = value.AssemblyQualifiedName; }
    }

	public bool HasNotSetType()
	{
		return !HasSetType();
	}

    IList GetTypes()
    {
        List<Type> types = new List<Type>();
        Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
        foreach (Assembly assembly in assemblies)
        {
            foreach (Type type in assembly.GetTypes())
            {
                // IsAssignableFrom accepts subclasses at any depth; abstract ones are left out
                // because they cannot be created as assets.
                if (!type.IsAbstract && typeof(GameDataAsset).IsAssignableFrom(type))
                    types.Add(type);
            }
        }

        return types;
    }
}
