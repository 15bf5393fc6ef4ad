/*
 * Plays a scripted two-sided conversation: a list of items shown one at a time, each making a left
 * or right character enter, leave or speak in a bubble. Init stores the items and sets
 * WaitingToStart, and the next Update runs Begin, which configures and shows each side the list
 * uses. Update then steps a small state machine that waits on the show/hide animations. It
 * advances on its own after entries and exits, but after each dialogue line it waits for an
 * outside ShowNextItem call. Close starts the outro, and OnFinished fires once the characters are
 * hidden and the letterbox is off.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using TMPro;

using AdvancedInspector;

public class ConversationUI : MonoBehaviour
{
	/// <summary>
	/// Copied from the caller's list in Init; CurrentItem indexes into it, with -1 meaning nothing
	/// has been shown yet.
	/// </summary>
	public List<Item> Items;

	/// <summary>
	/// Invoked once from the Outro case in Update, after the characters have hidden.
	/// </summary>
	public System.Action OnFinished = null;
	/// <summary>
	/// Receives the index about to be shown from ShowNextItem; index 0 is never passed, and
	/// Items.Count can be passed when the list runs out without a next button.
	/// </summary>
	public System.Action<int> OnAdvance = null;

	/// <summary>
	/// Init resets this to false, so it must be set after Init; when true, Close and the Outro wait
	/// leave the letterbox alone.
	/// </summary>
	public bool LeaveLetterboxed { get; set; }
	
    // We want to be able to change narrator appearance, so we'll use out version of ENarrator
	[Collection(typeof(Onboarding.OnboardingStep.ENarrator))]
	public Sprite[] NarratorIconSmall;

	/// <summary>
	/// These narrator arrays are indexed by (int)narrator in Actor.SetNarrator and read only when
	/// no OnboardingManager instance exists, so each needs an entry for every narrator the items
	/// use.
	/// </summary>
	[Collection(typeof(Onboarding.OnboardingStep.ENarrator))]
	public Sprite[] NarratorIcon;

	[Collection(typeof(Onboarding.OnboardingStep.ENarrator))]
	public Sprite[] NarratorBanner;

	[Collection(typeof(Onboarding.OnboardingStep.ENarrator))]
	public Color[] NarratorTextColor;

	[Collection(typeof(Onboarding.OnboardingStep.ENarrator))]
	public Color[] NarratorBubbleTint;

	[Collection(typeof(Onboarding.OnboardingStep.ENarrator))]
	public Color[] NarratorBodyTextColor;

	[Collection(typeof(Onboarding.OnboardingStep.ENarrator))]
	public string[] NarratorName;

	[Collection(typeof(Onboarding.OnboardingStep.ENarrator))]
	public int[] CharacterHorizontalOffset;

	/// <summary>
	/// Indexed by (int)ESide, so element 0 is the left actor and 1 the right; Awake and the loops
	/// here touch only these two.
	/// </summary>
	[Collection(typeof(ESide))]
	public Actor[] ActorUI;

	/// <summary>
	/// When present and active, the conversation does not close itself after the last item; Init
	/// enables it from explicit_close and ShowNextItem reveals it on the last item.
	/// </summary>
	public GameObject NextButton;

	/// <summary>
	/// ActiveSide picks which actor is full size and undesaturated, and CurrentState drives the
	/// switch in Update.
	/// </summary>
	int CurrentItem = 0;
	ESide ActiveSide = ESide.Left;
	EState CurrentState = EState.Inactive;

	/// <summary>
	/// ActiveScaleSpeed times deltaTime is the per-frame Lerp factor: at 60 fps, 20 gives about
	/// 0.33, closing a third of the remaining gap each frame.
	/// </summary>
	public float InactiveScale = 0.9f;
	public float ActiveScaleSpeed = 20.0f;

	/// <summary>
	/// Wires each actor back to this component for SetNarrator and caches, for both sides, the
	/// components and rest values that Set, SetBubbleYPos and the scale code read later, so it must
	/// run before any item is applied.
	/// </summary>
	void Awake()
	{
		for (int i = 0; i < ActorUI.Length; ++i)
		{
			ActorUI[i].Conversation = this;
		}

		for (int i = 0; i < 2; ++i)
		{
            ActorUI[i].CharacterDesaturate = ActorUI[i].NarratorIcon.gameObject.GetComponent<UIDesaturate>();
            ActorUI[i].CharacterLayout = ActorUI[i].NarratorIcon.transform.parent.gameObject.GetComponent<UnityEngine.UI.HorizontalLayoutGroup>();
            ActorUI[i].CharacterShowHide = ActorUI[i].NarratorIcon.transform.parent.gameObject.GetComponent<UIShowHide>();
            ActorUI[i].BubbleImage = ActorUI[i].Bubble.gameObject.GetComponentInChildren<UnityEngine.UI.Image>();
            ActorUI[i].DefaultScale = ActorUI[i].NarratorIcon.transform.localScale;
            ActorUI[i].BubbleDefaultPos = (ActorUI[i].Bubble.transform as RectTransform).anchoredPosition;
        }
	}

	/// <summary>
	/// Shows nothing itself: it hides both containers and sets WaitingToStart so that the next
	/// Update calls Begin.
	/// </summary>
	public void Init(List<Item> items, bool explicit_close, System.Action on_finished, System.Action<int> onAdvance = null)
	{
		OnFinished = on_finished;
		OnAdvance = onAdvance;

		// A copy, so later changes to the caller's list do not reach a running conversation.
		Items = new List<Item>(items);

		for (int i = 0; i < 2; ++i)
		{
			ActorUI[i].Container.gameObject.SetActive(false);
		}

		CurrentState = EState.WaitingToStart;

		if (NextButton)
		{
			NextButton.SetActive(explicit_close);
		}

		LeaveLetterboxed = false;
	}

	[Inspect]
	public void Begin()
	{
		// -1 so that the first ShowNextItem lands on index 0.
		CurrentItem = -1;
		if (Items.Count > 0)
		{
			// Forced to None first because SetActiveSide ignores a side equal to the current one;
			// otherwise desaturation left from a previous conversation could stay in place.
			ActiveSide = ESide.None;
			SetActiveSide(Items[0].Side);

			bool actor_used_0 = false;
			bool actor_used_1 = false;

			// Each side is configured from its first item only, so its opening position and
			// narrator match that side's first appearance; sides that no item uses keep their
			// containers hidden.
			for (int i = 0; i < Items.Count; ++i)
			{
				if( Items[i].Side == ESide.Left )
				{
					if (!actor_used_0)
					{
						ActorUI[0].Set(Items[i]);
					}
					actor_used_0 = true;
				}

				if( Items[i].Side == ESide.Right )
				{
					if (!actor_used_1)
					{
						ActorUI[1].Set(Items[i]);
					}
					actor_used_1 = true;
				}
			}
			ActorUI[0].Container.gameObject.SetActive(actor_used_0);
			ActorUI[1].Container.gameObject.SetActive(actor_used_1);

            // Character and bubble are snapped to Hidden before the character is shown, so the
            // intro always animates from the hidden state even if the actor was left visible.
            if (actor_used_0)
            {
                ActorUI[0].CharacterShowHide.Initialise();
                ActorUI[0].CharacterShowHide.SetState(UIShowHide.EState.Hidden);
                ActorUI[0].Bubble.Initialise();
                ActorUI[0].Bubble.SetState(UIShowHide.EState.Hidden);
                ActorUI[0].CharacterShowHide.Show();
            }

            if (actor_used_1)
            {
                ActorUI[1].CharacterShowHide.Initialise();
                ActorUI[1].CharacterShowHide.SetState(UIShowHide.EState.Hidden);
                ActorUI[1].Bubble.Initialise();
                ActorUI[1].Bubble.SetState(UIShowHide.EState.Hidden);
                ActorUI[1].CharacterShowHide.Show();
            }

			// Scales are set at once here; Update only lerps them once an item is on screen.
			for (int i = 0; i < 2; ++i)
			{
				float scale = ((int)ActiveSide == i) ? 1.0f : InactiveScale;
				ActorUI[i].NarratorIcon.transform.localScale = ActorUI[i].DefaultScale * scale;
			}
		}

		// With an empty list both containers stay inactive, so the Intro case finishes on its
		// first frame and goes straight to ShowNextItem.
		CurrentState = EState.Intro;

		// Letterbox
		if( Singleton<LetterBox>.Instance )
		{
			Singleton<LetterBox>.Instance.TurnOn(false);
		}
	}

	void Update()
	{
		switch( CurrentState )
		{
			case EState.WaitingToStart:
			{
				Begin();
			}
			break;

			// Waits until every used character reaches Showing, then shows item 0 with no input
			// needed.
			case EState.Intro:
			{
				bool finished = true;

				for (int i = 0; i < 2; ++i)
				{
					if (ActorUI[i].Container.gameObject.activeSelf)
					{
						if (ActorUI[i].CharacterShowHide.GetState() != UIShowHide.EState.Showing)
						{
							finished = false;
						}
					}
				}

				if (finished)
				{
                    CurrentState = EState.ReadyForNext;
                    ShowNextItem();
				}
			}
			break;

			// Entered after an Enter or Leave item: both characters must be at rest, Hidden or
			// Showing, before the next item is shown automatically, and both are checked even if a
			// container is inactive.
			case EState.WaitingForMovement:
			{
				if (ActorUI[0].CharacterShowHide.GetState() == UIShowHide.EState.Hidden || ActorUI[0].CharacterShowHide.GetState() == UIShowHide.EState.Showing)
				{
					if (ActorUI[1].CharacterShowHide.GetState() == UIShowHide.EState.Hidden || ActorUI[1].CharacterShowHide.GetState() == UIShowHide.EState.Showing)
					{
						CurrentState = EState.ReadyForNext;
						ShowNextItem();
					}
				}
			}
			break;

			// Dialogue does not auto-advance; this only marks the bubble as ready, and the next
			// item waits for an outside ShowNextItem call.
			case EState.ShowingNewItem:
			{
				if (ActorUI[(int)ActiveSide].Bubble.GetState() == UIShowHide.EState.Showing)
				{
					CurrentState = EState.ReadyForNext;
				}
			}
			break;

			// Ends when every used character is Hidden and, unless LeaveLetterboxed, the letterbox
			// reports fully off; the state then returns to Inactive so OnFinished runs only once.
			case EState.Outro:
			{
				bool finished = true;

				for (int i = 0; i < 2; ++i)
				{
					if (ActorUI[i].Container.gameObject.activeSelf)
					{
						if (ActorUI[i].CharacterShowHide.GetState() != UIShowHide.EState.Hidden)
						{
							finished = false;
						}
					}
				}

				if (Singleton<LetterBox>.Instance && !LeaveLetterboxed && !Singleton<LetterBox>.Instance.IsFullyOff())
				{
					finished = false;
				}

				if (finished)
				{
					CurrentState = EState.Inactive;
					if (OnFinished != null)
					{
						OnFinished();
					}
				}
			}
			break;
		}

		// Eases scales toward their targets only while an item is on screen, so a speaker change
		// animates the size shift; Vector3.Lerp clamps the factor at 1, so at 20 speed a frame
		// slower than 20 fps snaps.
		if( CurrentState == EState.ShowingNewItem || CurrentState == EState.ReadyForNext )
		{
			for (int i = 0; i < 2; ++i)
			{
				float scale = ((int)ActiveSide == i) ? 1.0f : InactiveScale;
				ActorUI[i].NarratorIcon.transform.localScale = Vector3.Lerp(ActorUI[i].NarratorIcon.transform.localScale, ActorUI[i].DefaultScale * scale, Time.deltaTime * ActiveScaleSpeed);
			}
		}
	}

	/// <summary>
	/// Does nothing when the side is unchanged. The speaking side gets desaturation 0 and the other
	/// 1, and None greys out both, which a Leave item uses.
	/// </summary>
	void SetActiveSide(ESide active_side)
	{
		if( ActiveSide != active_side )
		{
			switch( active_side )
			{
				case ESide.Left:
				{
					ActorUI[1].CharacterDesaturate.SetDesaturation(1.0f);
					ActorUI[0].CharacterDesaturate.SetDesaturation(0.0f);
				}
				break;

				case ESide.Right:
				{
					ActorUI[0].CharacterDesaturate.SetDesaturation(1.0f);
					ActorUI[1].CharacterDesaturate.SetDesaturation(0.0f);
				}
				break;
				
				case ESide.None:
				{
					ActorUI[0].CharacterDesaturate.SetDesaturation(1.0f);
					ActorUI[1].CharacterDesaturate.SetDesaturation(1.0f);
				}
				break;
			}
			
			ActiveSide = active_side;
		}
	}
	
	/// <summary>
	/// Can be called at any state, and ShowNextItem calls it after the last item when no next
	/// button is active; it starts the hide animations and leaves finishing to the Outro case in
	/// Update.
	/// </summary>
	[Inspect]
	public void Close()
	{
		// Uses CurrentItem to hide the current bubble; at -1 no item is shown, so none is hidden.
		if (CurrentItem >= 0)
		{
			ActorUI[(int)Items[CurrentItem].Side].Bubble.Hide();
		}

		for (int i = 0; i < 2; ++i)
		{
			if (ActorUI[i].Container.gameObject.activeSelf)
			{
				ActorUI[i].CharacterShowHide.Hide();
			}
		}

		CurrentState = EState.Outro;

		// Letterbox
		if( Singleton<LetterBox>.Instance && !LeaveLetterboxed )
		{
			Singleton<LetterBox>.Instance.TurnOff(false);
		}

		if (NextButton)
		{
			NextButton.SetActive(false);
		}
	}

	/// <summary>
	/// Acts only in ReadyForNext, so calls made while something is animating are dropped. It tidies
	/// the current bubble, applies the next item to its side's actor and picks the next state from
	/// the item type; running past the end closes the conversation.
	/// </summary>
	[Inspect]
	public void ShowNextItem()
	{
		if (CurrentState == EState.ReadyForNext)
		{
			// With the next button up, the last item stays on screen: with 3 items and CurrentItem
			// 2 this returns. With an empty list, -1 equals Count - 1 too, so nothing happens.
			if (NextButton && NextButton.activeSelf && CurrentItem == Items.Count - 1)
			{
				return;
			}

			int next = CurrentItem + 1;

			if (OnAdvance != null && next != 0)
			{
				OnAdvance( next );
			}

			if (Singleton<SoundManager>.Instance != null)
			{
				if (next < Items.Count && Items[next].Type == Item.EType.Dialogue)
				{
					Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.SPEECH_BUBBLE);
				}
			}

			// The outgoing bubble animates away when the list ends, the speaker changes or the
			// same speaker leaves; when the same side speaks again it is snapped to Hidden so the
			// following Show replays with the new text.
			if( CurrentItem >= 0 )
			{
				if( next >= Items.Count )
				{
					ActorUI[(int)Items[CurrentItem].Side].Bubble.Hide();
				}
				else
				{
					if( Items[CurrentItem].Side != Items[next].Side	)
					{
						ActorUI[(int)Items[CurrentItem].Side].Bubble.Hide();
					}
					else if( Items[CurrentItem].Side == Items[next].Side && Items[next].Type == Item.EType.Leave )
					{
						ActorUI[(int)Items[CurrentItem].Side].Bubble.Hide();
					}
					else
					{
						ActorUI[(int)Items[CurrentItem].Side].Bubble.SetState(UIShowHide.EState.Hidden);
					}
				}
			}
			
			if( next < Items.Count )
			{
				Item item = Items[next];
				CurrentItem = next;
				
				// Set repositions the actor and reapplies the narrator visuals on every item, so
				// one side can change narrator within a conversation.
				ActorUI[(int)item.Side].Set(item);

				// Enter and Leave both move to WaitingForMovement, which Update resolves by
				// advancing once the character stops moving.
				if( item.Type == Item.EType.Enter )
				{
					SetActiveSide(item.Side);

					ActorUI[(int)item.Side].CharacterShowHide.Show();
					CurrentState = EState.WaitingForMovement;
				}
				else if( item.Type == Item.EType.Leave )
				{
					SetActiveSide(ESide.None);
					ActorUI[(int)item.Side].Bubble.Hide();
					ActorUI[(int)item.Side].CharacterShowHide.Hide();

					CurrentState = EState.WaitingForMovement;
				}
				else
				{
					SetActiveSide(item.Side);
					ActorUI[(int)item.Side].Bubble.Show();
					ActorUI[(int)item.Side].MessageBody.text = item.BodyText.Localise();

					CurrentState = EState.ShowingNewItem;
				}

				// On the last item the next button is revealed through its own show/hide
				// component.
				if (NextButton && NextButton.activeSelf && CurrentItem == Items.Count - 1)
				{
					NextButton.GetComponent<UIShowHide>().Show();
				}
			}
			else
			{
                if (!NextButton || !NextButton.activeSelf)
                {
                    Close();
                }
			}

		}
	}
	
	/// <summary>
	/// ReadyForNext is the only state in which ShowNextItem acts; Update does nothing in Inactive.
	/// </summary>
	public enum EState
	{
		Inactive,
		WaitingToStart,
		Intro,
		ShowingNewItem,
		ReadyForNext,
		WaitingForMovement,
		Outro
	}

	/// <summary>
	/// Left and Right double as indices 0 and 1 into ActorUI; None marks no speaker.
	/// </summary>
	public enum ESide
	{
		Left,
		Right,
		None
	}

	/// <summary>
	/// One conversation step: YPos places the actor container, BubbleYPos offsets the bubble from
	/// its cached rest position, and BodyText is localised and shown only for Dialogue items.
	/// </summary>
	[System.Serializable]
	public class Item
	{
        public Onboarding.OnboardingStep.ENarrator Narrator;

		public enum EType
		{
			Dialogue,
			Enter,
			Leave
		}
		
		public EType Type;
		
        [Inspect("IsDialogue")]
		public string BodyText;
		
		public ESide Side;

		public int YPos = 0;
		public int BubbleYPos = 0;

		/// <summary>
		/// Referenced by name from the Inspect attribute on BodyText.
		/// </summary>
		bool IsDialogue()
		{
			return Type == EType.Dialogue;
		}
	}
	
	/// <summary>
	/// Serialized references for one side; the HideInInspector fields and Conversation are filled
	/// by ConversationUI.Awake.
	/// </summary>
	[System.Serializable]
	public class Actor
	{
		public Actor()
		{
		}

		public TextMeshProUGUI NarratorName;
		public UnityEngine.UI.Image NarratorIcon;

		[HideInInspector]
		public UIDesaturate CharacterDesaturate;

		[HideInInspector]
		public UIShowHide CharacterShowHide;

		[HideInInspector]
		public UnityEngine.UI.HorizontalLayoutGroup CharacterLayout;

		public UIShowHide Bubble;
		public UnityEngine.UI.Image NarratorBanner;
		public TextMeshProUGUI MessageBody;
		public RectTransform Container;

		[HideInInspector]
		public Vector3 DefaultScale;

		[HideInInspector]
		public Vector2 BubbleDefaultPos;

		[HideInInspector]
		public UnityEngine.UI.Image BubbleImage;

		public ConversationUI Conversation
		{
			get;
			set;
		}

		/// <summary>
		/// Applies an item's layout and narrator only; showing and hiding are left to the caller.
		/// </summary>
		public void Set(Item item)
		{
			SetYPos( item.YPos );
			SetBubbleYPos( item.BubbleYPos );
            SetNarrator(item.Narrator);
		}

		public void SetYPos(int y)
		{
			// x is forced to 0, so the container only moves vertically.
			Container.anchoredPosition = new Vector2( 0.0f, (float)y );
		}

		/// <summary>
		/// Offsets from BubbleDefaultPos rather than the current position, so repeated calls do not
		/// add up: BubbleYPos 30 with a rest position of (10, -50) gives (10, -20).
		/// </summary>
		public void SetBubbleYPos(int y)
		{
			(Bubble.transform as RectTransform).anchoredPosition = BubbleDefaultPos + new Vector2( 0.0f, (float)y );
		}

        /// <summary>
        /// Reads the narrator's name, colours, sprites and offset from the OnboardingManager when
        /// one exists and from this conversation's own arrays otherwise; both are indexed by
        /// (int)narrator.
        /// </summary>
        public void SetNarrator(Onboarding.OnboardingStep.ENarrator narrator)
        {
            int offset = 0;
            if (Onboarding.OnboardingManager.Instance == null)
            {
                NarratorName.text = Conversation.NarratorName[(int)narrator].Localise();
                NarratorName.color = Conversation.NarratorTextColor[(int)narrator];
                NarratorBanner.sprite = Conversation.NarratorBanner[(int)narrator];
                MessageBody.color = Conversation.NarratorBodyTextColor[(int)narrator];
                BubbleImage.color = Conversation.NarratorBubbleTint[(int)narrator];
                NarratorIcon.sprite = Conversation.NarratorIcon[(int)narrator];
                offset = Conversation.CharacterHorizontalOffset[(int)narrator];
            }
            else
            {
                NarratorName.text = Onboarding.OnboardingManager.Instance.NarratorName[(int)narrator].Localise();
                NarratorName.color = Onboarding.OnboardingManager.Instance.NarratorTextColor[(int)narrator];
                NarratorBanner.sprite = Onboarding.OnboardingManager.Instance.NarratorBanner[(int)narrator];
                MessageBody.color = Onboarding.OnboardingManager.Instance.NarratorBodyTextColor[(int)narrator];
                BubbleImage.color = Onboarding.OnboardingManager.Instance.NarratorBubbleTint[(int)narrator];
                NarratorIcon.sprite = Onboarding.OnboardingManager.Instance.NarratorIcon[(int)narrator];
                offset = Onboarding.OnboardingManager.Instance.CharacterHorizontalOffset[(int)narrator];
            }

            // The offset becomes left padding on the icon's parent layout, shifting the character
            // sideways; this is skipped if the parent has no layout group.
            if (CharacterLayout)
            {
                CharacterLayout.padding.left = offset;
            }
        }
	}
	
}
