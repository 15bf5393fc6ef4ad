// Stand-in for the AdvancedInspector editor plug-in's attributes and helper types: editor-only markers with no behaviour at run time.
using System;

namespace AdvancedInspector
{
	public enum InspectorLevel { Basic, Advanced, Debug }
	public enum HelpType { None, Info, Information = Info, Warning, Error }
	public enum RestrictDisplay { DropDown, Toolbox }

	public delegate void GenericEventHandler();

	/// <summary>Raised by inspected data when it changes in the editor.</summary>
	public interface IDataChanged
	{
		event GenericEventHandler OnDataChanged;
		void DataChanged();
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = true)]
	public class AdvancedInspectorAttribute : Attribute
	{
		public bool InspectDefaultItems { get; set; }
		public bool ShowScript { get; set; } = true;
		public AdvancedInspectorAttribute() { }
		public AdvancedInspectorAttribute(bool inspectDefaultItems) { InspectDefaultItems = inspectDefaultItems; }
		public AdvancedInspectorAttribute(bool inspectDefaultItems, bool showScript) { InspectDefaultItems = inspectDefaultItems; ShowScript = showScript; }
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method, AllowMultiple = false)]
	public class InspectAttribute : Attribute
	{
		public string MethodName { get; set; }
		public bool Inverted { get; set; }
		public InspectorLevel Level { get; set; }
		public int Priority { get; set; }
		public InspectAttribute() { }
		public InspectAttribute(string methodName) { MethodName = methodName; }
		public InspectAttribute(string methodName, object[] parameters, bool inverted) { MethodName = methodName; Inverted = inverted; }
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class CollectionAttribute : Attribute
	{
		public Type EnumType { get; set; }
		public int Size { get; set; } = -1;
		public CollectionAttribute() { }
		public CollectionAttribute(Type enumType) { EnumType = enumType; }
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method)]
	public class GroupAttribute : Attribute
	{
		public string[] Names { get; set; }
		public bool Expandable { get; set; } = true;
		public int Priority { get; set; }
		public GroupAttribute(string name) { Names = new[] { name }; }
		public GroupAttribute(string[] names) { Names = names; }
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class ReadOnlyAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Field | AttributeTargets.Property)]
	public class ExpandableAttribute : Attribute
	{
		public bool Expandable { get; set; } = true;
		public ExpandableAttribute() { }
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class)]
	public class DisplayAsParentAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class)]
	public class BackgroundAttribute : Attribute
	{
		public string MethodName { get; set; }
		public float R { get; set; }
		public float G { get; set; }
		public float B { get; set; }
		public BackgroundAttribute(string methodName) { MethodName = methodName; }
		public BackgroundAttribute(float r, float g, float b) { R = r; G = g; B = b; }
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
	public class HelpAttribute : Attribute
	{
		public HelpType Type { get; set; } = HelpType.Info;
		public string Message { get; set; }
		public HelpAttribute(string message) { Message = message; }
		public HelpAttribute(HelpType type, string message) { Type = type; Message = message; }
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class RestrictAttribute : Attribute
	{
		public string MethodName { get; set; }
		public RestrictDisplay Display { get; set; }
		public RestrictAttribute(string methodName) { MethodName = methodName; }
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class RangeValueAttribute : Attribute
	{
		public float Min { get; set; }
		public float Max { get; set; }
		public RangeValueAttribute(float min, float max) { Min = min; Max = max; }
	}

	/// <summary>A pair of floats edited as a min-max range.</summary>
	[Serializable]
	public struct RangeFloat
	{
		public float min;
		public float max;
		public RangeFloat(float min, float max) { this.min = min; this.max = max; }
	}
}
