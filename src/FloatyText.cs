/*
 * Shows a text that follows an anchor object, rises, fades in and out, and then hands its parts
 * back to CombatantLog. Init fills and places the text object and starts iTween tweens that call
 * UpdateOffsetPos, UpdateScale and UpdateAlpha by name. LateUpdate keeps the text over the anchor
 * every frame. When the last fade completes it sets WantsToDie, and Update then calls Kill, which
 * returns the text object and the anchor through CombatantLog's static return methods.
 */
using UnityEngine;
using System.Linq;
using TMPro;

public class FloatyText : MonoBehaviour 
{
	#region Private Member Variables 

	GameObject TextObject;
	ParticleSystemAutoDestroy Destroyer;

	CanvasGroup CanvasGroup;

	Vector3 OffsetPos = Vector3.zero;
	bool WantsToDie = false;
	/// <summary>
	/// Set when the anchor's world position can't be mapped into the UI. While it is set,
	/// UpdateAlpha keeps the text invisible.
	/// </summary>
	bool Hidden = false;
	bool UI = false;

	#endregion Private Member Variables 

	#region Member Properties, Getters/Setters

	public Game.FloatyTextType TextType { get; set; }
	public CombatantLog Logger { get; set; }

	#endregion Member Properties

	#region Unity Interface

	void Awake()
	{
	}	

	/// <summary>
	/// A null text_object leaves everything untouched except the WantsToDie and UI flags.
	/// </summary>
	public void Init( string text, GameObject text_object, float base_y, float rise_amount, float fade_in_time = 0.3f, float show_time = 0.7f, float fade_out_time = 0.3f, bool ui = false  )
	{
		WantsToDie = false;
		UI = ui;

		if( text_object )
		{
			TextObject = text_object;

			OffsetPos = Vector3.zero;

           	Destroyer = TextObject.GetComponent<ParticleSystemAutoDestroy>();

			CanvasGroup = TextObject.GetComponent<CanvasGroup>();

			if( CanvasGroup )
			{
				CanvasGroup.alpha = 0;
			}

			TextMeshProUGUI tui = TextObject.GetComponentInChildren<TextMeshProUGUI>();

			if( tui )
			{
				tui.text = text;
			}

			TextMesh tm = TextObject.GetComponentInChildren<TextMesh>();

			if( tm )
			{
				tm.text = text;
			}

			// The false argument keeps the text object's local transform values as they are when
			// it moves under the game's UI layer.
			TextObject.transform.SetParent( Game.Instance.GameUILayer, false );

			var pos = this.transform.position;
			
			// UI anchors are placed by world position directly. Other anchors are mapped to a UI
			// local position, and the text is hidden when that mapping fails.
			if( UI )
			{
				TextObject.transform.position = pos + OffsetPos;
			}
			else if( Game.Instance.WorldPosToUI( this.transform.position, ref pos ) )
			{
				TextObject.transform.localPosition = pos + OffsetPos;
				
				Hidden = false;
			}
			else
			{
				Hidden = true;
			}

			// With the default times the rise lasts 0.3 + 0.7 + 0.3 = 1.3 s. The fade-out below
			// starts after 0.3 + 0.7 = 1.0 s and lasts 0.3 s, so it ends together with the rise.
			iTween.ValueTo( gameObject, iTween.Hash( "from", new Vector3( 0, base_y, 0 ), "to", new Vector3( 0, base_y + rise_amount, 0 ), "time", fade_in_time + show_time + fade_out_time, "onupdate", "UpdateOffsetPos", "easetype", iTween.EaseType.linear ) );
			iTween.ValueTo( gameObject, iTween.Hash( "from", new Vector3( 0, 0,0 ), "to", new Vector3( 1, 1,1 ), "time", fade_in_time, "onupdate", "UpdateScale", "easetype", iTween.EaseType.easeOutBack ) );
			iTween.ValueTo( gameObject, iTween.Hash( "from", 0.0f, "to", 1.0f, "time", fade_in_time, "onupdate", "UpdateAlpha", "easetype", iTween.EaseType.easeInCubic ) );
			iTween.ValueTo( gameObject, iTween.Hash( "from", 1.0f, "to", 0.0f, "time", fade_out_time, "delay", (show_time + fade_in_time), "onupdate", "UpdateAlpha", "oncomplete", "SetWantsToDie", "easetype", iTween.EaseType.easeInCubic ) );

            GameObject flare = null;

			// If several children are named Flare, the last one found is used.
			foreach( Transform trans in text_object.transform )
			{
				if( trans.name == "Flare" ) 
				{
					flare = trans.gameObject;
				}
			}

			if( flare )
			{
				flare.transform.localScale = Vector3.zero;

				iTween.ScaleTo( flare, iTween.Hash( "scale", Vector3.one, "time", fade_in_time, "easetype", iTween.EaseType.easeOutBack  ) );
				iTween.ScaleTo( flare, iTween.Hash( "scale", new Vector3( 0, 0.5f, 0 ), "time", fade_out_time, "delay", (fade_in_time + show_time), "easetype", iTween.EaseType.easeInCubic ) );
			}
		}
	}

	void LateUpdate()
	{
		if( TextObject && !WantsToDie )
		{
			var pos = this.transform.position;
			
			if( UI )
			{
				TextObject.transform.position = pos + OffsetPos;
			}
			else if( Game.Instance.WorldPosToUI( this.transform.position, ref pos ) )
			{
				TextObject.transform.localPosition = pos + OffsetPos;
				
				Hidden = false;
			}
			else
			{
				Hidden = true;
			}
		}
	}

	void Update()
	{
		// Kill runs only when no ParticleSystemAutoDestroy was found on the text object.
		if( WantsToDie && Destroyer == null )
		{
			Kill();
		}
	}	

	#endregion Unity Interface

	#region Interface

	public void SetWantsToDie()
	{
		WantsToDie = true;
	}

	public void UpdateAlpha( float alpha )
	{
		if( CanvasGroup )
		{
			if( Hidden )
			{
				CanvasGroup.alpha = 0;
			}
			else
			{
				CanvasGroup.alpha = alpha;
			}
		}
	}

	public void UpdateOffsetPos( Vector3 offset_pos )
	{
		OffsetPos = offset_pos;
	}

	public void UpdateScale( Vector3 scale )
	{
		if( TextObject )
		{
			TextObject.transform.localScale = scale;
		}
	}

	#endregion Interface 
	
	#region Private

	void Kill()
	{
		if( TextObject )
		{
			CombatantLog.ReturnTextObject( this.TextType, TextObject );   
		}

		CombatantLog.ReturnAnchor( Logger, gameObject );

		// Clearing the flag stops Update from calling Kill again on later frames.
		WantsToDie = false;
	}

	#endregion Private
}
