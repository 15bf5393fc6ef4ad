// Stand-in for UnityEngine.UI.Selectable, ColorBlock, Button, Toggle, ToggleGroup, Slider, Scrollbar and InputField (Unity UI): they hold values and call their listeners; a click presses a button or turns a toggle over (in a group that allows no switch-off, the one toggle on stays on).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	[Serializable]
	public struct ColorBlock
	{
		[SerializeField] Color m_NormalColor;

		public Color normalColor { get { return m_NormalColor; } set { m_NormalColor = value; } }
	}

	public class Selectable : UIBehaviour
	{
		[SerializeField] bool m_Interactable = true;
		[SerializeField] ColorBlock m_Colors = new ColorBlock { normalColor = Color.white };

		public bool interactable { get { return m_Interactable; } set { m_Interactable = value; } }
		public ColorBlock colors { get { return m_Colors; } set { m_Colors = value; } }
	}

	public class Button : Selectable, IPointerClickHandler
	{
		[Serializable]
		public class ButtonClickedEvent : UnityEvent { }

		[SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

		public ButtonClickedEvent onClick { get { return m_OnClick; } set { m_OnClick = value; } }

		/// <summary>A click on an active, interactable button calls its onClick listeners.</summary>
		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (IsActive() && interactable)
				m_OnClick.Invoke();
		}
	}

	public class Toggle : Selectable, IPointerClickHandler
	{
		[Serializable]
		public class ToggleEvent : UnityEvent<bool> { }

		[SerializeField] bool m_IsOn;
		[SerializeField] ToggleGroup m_Group;

		public ToggleEvent onValueChanged = new ToggleEvent();

		/// <summary>The group this toggle is one of.</summary>
		public ToggleGroup group { get { return m_Group; } set { m_Group = value; } }

		/// <summary>Setting a different value calls the onValueChanged listeners with it; turned on, the group's other toggles are turned off first;
		/// the one toggle on in a group that allows no switch-off stays on.</summary>
		public bool isOn
		{
			get { return m_IsOn; }
			set
			{
				if (m_IsOn == value)
					return;
				if (!value && m_Group != null && !m_Group.allowSwitchOff && IsActive() && !m_Group.AnyOtherTogglesOn(this))
					return;
				m_IsOn = value;
				if (value && m_Group != null)
					m_Group.NotifyToggleOn(this);
				onValueChanged.Invoke(value);
			}
		}

		/// <summary>A click on an active, interactable toggle turns it over.</summary>
		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (IsActive() && interactable)
				isOn = !isOn;
		}
	}

	/// <summary>Toggles of which one at a time is on: the active toggles whose group it is; unless it allows switch-off, one stays on.</summary>
	public class ToggleGroup : UIBehaviour
	{
		[SerializeField] bool m_AllowSwitchOff;

		public bool allowSwitchOff { get { return m_AllowSwitchOff; } set { m_AllowSwitchOff = value; } }

		public bool AnyOtherTogglesOn(Toggle toggle)
		{
			foreach (Toggle t in FindObjectsOfType<Toggle>())
				if (t != toggle && t.group == this && t.isOn) return true;
			return false;
		}

		public void NotifyToggleOn(Toggle toggle)
		{
			foreach (Toggle t in FindObjectsOfType<Toggle>())
				if (t != toggle && t.group == this) t.isOn = false;
		}
	}

	public class Slider : Selectable
	{
		[Serializable]
		public class SliderEvent : UnityEvent<float> { }

		[SerializeField] float m_MinValue;
		[SerializeField] float m_MaxValue = 1f;
		[SerializeField] float m_Value;
		[SerializeField] SliderEvent m_OnValueChanged = new SliderEvent();

		public SliderEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }

		/// <summary>Kept between minValue and maxValue; a change calls the onValueChanged listeners.</summary>
		public float value { get { return m_Value; } set { Set(value); } }

		public float minValue
		{
			get { return m_MinValue; }
			set { if (m_MinValue != value) { m_MinValue = value; Set(m_Value); } }
		}

		public float maxValue
		{
			get { return m_MaxValue; }
			set { if (m_MaxValue != value) { m_MaxValue = value; Set(m_Value); } }
		}

		void Set(float input)
		{
			float lo = Math.Min(m_MinValue, m_MaxValue), hi = Math.Max(m_MinValue, m_MaxValue);
			float v = Math.Clamp(input, lo, hi);
			if (m_Value == v)
				return;
			m_Value = v;
			m_OnValueChanged.Invoke(v);
		}
	}

	public class Scrollbar : Selectable
	{
		[Serializable]
		public class ScrollEvent : UnityEvent<float> { }

		[SerializeField] ScrollEvent m_OnValueChanged = new ScrollEvent();

		public ScrollEvent onValueChanged { get { return m_OnValueChanged; } set { m_OnValueChanged = value; } }
	}

	public class InputField : Selectable
	{
		public enum LineType
		{
			SingleLine,
			MultiLineSubmit,
			MultiLineNewline
		}

		[SerializeField] string m_Text = String.Empty;
		[SerializeField] LineType m_LineType;

		public string text { get { return m_Text; } set { m_Text = value ?? String.Empty; } }
		public LineType lineType { get { return m_LineType; } set { m_LineType = value; } }
	}
}
