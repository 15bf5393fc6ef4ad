/*
 * Text component that turns HTML-style anchor tags into clickable areas. Each link's URL becomes a
 * transparent Button child that opens it, and the tags are removed from the shown text. Setting
 * text and Start both pass the string through OnBeforeValueChange, which first destroys the
 * buttons made before.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class TextWithHyperlinks : Text
{
	public override string text
	{
		get
		{
			return base.text;
		}
		set
		{
			if (String.IsNullOrEmpty(value))
			{
				// Clearing text that is already empty does nothing; clearing other text only needs
				// the vertices rebuilt.
				if (String.IsNullOrEmpty(text))
					return;
				base.text = OnBeforeValueChange(String.Empty);
				SetVerticesDirty();
			}
			else if (base.text != value)
			{
				base.text = OnBeforeValueChange(value);
				SetAllDirty();
			}
		}
	}

	protected override void Start()
	{
		base.Start();
		// Text from the inspector also gets its links turned into buttons; text set before Start
		// has them already.
		if (linkButtons.Count == 0)
			base.text = OnBeforeValueChange(base.text);
	}

	/// <summary>
	/// Split returns the captured groups between chunks: 'see &lt;a href="u"&gt;x&lt;/a&gt; now'
	/// gives "see ", "u", "x", "&lt;/a&gt;", " now", so the URL is the chunk two before the closing
	/// tag.
	/// </summary>
	private static Regex hrefRegex = new Regex("<a href=\"([^>\\n\\s]+)\">(.*?)(</a>)", RegexOptions.Compiled);
	private static string ClosingLinkTag = "</a>";
	private readonly List<GameObject> linkButtons = new List<GameObject>();

	private string OnBeforeValueChange(string stringToParse)
	{
		var newStringBuilder = new StringBuilder();

		foreach (var oldButton in linkButtons)
		{
			if (oldButton == null)
				continue;
			if (Application.isPlaying)
				Destroy(oldButton);
			else
				DestroyImmediate(oldButton);
		}
		linkButtons.Clear();

		string[] lines = hrefRegex.Split(stringToParse);
		for (int i = 0; i < lines.Length; i++)
		{
			var chunk = lines[i];
			if (i + 2 < lines.Length && !chunk.EndsWith("</a") && lines[i + 2] == ClosingLinkTag)
			{
				var gameObj = new GameObject(chunk);
				linkButtons.Add(gameObj);
				gameObj.AddComponent<Button>().onClick.AddListener(() =>
				{
					// chunk is declared inside the loop, so each button opens its own URL.
					Debug.Log("Button pressed: " + chunk);
					Application.OpenURL(chunk);
				});
				gameObj.AddComponent<Image>();
				// A fully transparent image keeps the button invisible while it still takes
				// clicks.
				gameObj.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
				var rTransform = gameObj.GetComponent<RectTransform>();
				rTransform.SetParent(this.transform, false);
				Vector2 zero = Vector2.zero;
				// Stretched to fill the whole text area, not only the link's words.
				rTransform.anchorMin = zero;
				rTransform.offsetMax = zero;
				rTransform.offsetMin = zero;
				rTransform.anchorMax = new Vector2(1, 1);
			}
			else if (chunk != ClosingLinkTag && chunk != String.Empty)
			{
				newStringBuilder.Append(chunk);
			}
		}

		return newStringBuilder.ToString();
	}

	protected override void OnPopulateMesh(VertexHelper toFill)
	{
		base.OnPopulateMesh(toFill);
	}
}
