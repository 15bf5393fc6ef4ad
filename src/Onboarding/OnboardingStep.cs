/*
 * Serves as the base for tutorial steps. Each step owns a state machine on the same GameObject,
 * shows a sequence of narrated message panels and pooled conversations on the onboarding UI layer,
 * and saves and restores its links to other steps as ID-based config. Subclasses drive their flow
 * by overriding SendEvent and OnStateMachineStateChange and by calling CreateNextMessageUI or
 * CreateNextConversation. Those two methods use Messages and Converstations in index order through
 * the CurrentMessage and CurrentConversation counters. The one live message panel is held in
 * UIElementInstance and registered with the manager as ActiveMessage. Every Update and LateUpdate
 * decides again whether it is visible, based on the shop and letterbox state.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using AdvancedInspector;
using System.Collections.Generic;

namespace Onboarding
{
	[AdvancedInspector.AdvancedInspector(InspectDefaultItems = true)]
	public abstract class OnboardingStep : MonoBehaviour, IConfigResource
	{
		/// <summary>
		/// Root of the message panel currently shown, or null; IsShowingOnboardingMessage and
		/// UpdateUIActivation both key off it.
		/// </summary>
		protected GameObject							UIElementInstance;
		/// <summary>
		/// Component on UIElementInstance; cleared together with it in DestroyUIElement.
		/// </summary>
		protected OnboardingMessageUI					OnboardingMessageUIInstance;
		
		[System.Serializable]
		public class OnboardingMessage
		{
			public OnboardingMessageUI					UIPrefab;
			public List<GameObject>						ExtraUIElements;
			/// <summary>
			/// Zero or less keeps the prefab's preferred width for the body text.
			/// </summary>
			public float								OverrideWidth;
			/// <summary>
			/// Vector2.zero means keep the prefab position, so an exact (0,0) override cannot be
			/// expressed.
			/// </summary>
			public Vector2								OverridePos;
			
			public string								BodyText;
			public bool									OkButton;
			/// <summary>
			/// When set, this message's OK button opens the following message instead of running
			/// the caller's callback.
			/// </summary>
			public bool									ChainNextMessage;
			
			/// <summary>
			/// Gives the dimmer an alpha of 0.75 instead of 0, and keeps the OK button's Image and
			/// CanvasRenderer when OkButton is off.
			/// </summary>
			public bool									UseDimmer;
			public bool									LetterBox;
			
			public ENarrator							Narrator;
		}
		
		public List<OnboardingMessage>					Messages;
		/// <summary>
		/// Index of the next message to create; CreateNextMessageUI post-increments it, so while a
		/// message is shown the value is one past that message and UpdateUIActivation reads
		/// Messages[CurrentMessage-1].
		/// </summary>
		public int										CurrentMessage = 0;
		
		[System.Serializable]
		public class ConversationList
		{
			public bool									ExplicitClose;
			public List<ConversationUI.Item>			Items;
		}

		public List<ConversationList>					Converstations;
		/// <summary>
		/// Index of the next conversation; CreateNextConversation post-increments it.
		/// </summary>
		public int										CurrentConversation = 0;

		/// <summary>
		/// Values are used as indexes into the manager's narrator name, color, icon and banner
		/// arrays, so those arrays need an entry for every value from 0 to 10.
		/// </summary>
		public enum ENarrator
		{
			Tomlyn								=0,
			Bree=1,
			Monty=2,
			Amethyst=3,
			DoomPatrolCaptain=4,
			Brom=5,
			LurcherArmy=6,
			SpindleQueen=7,
			Jobsworth=8,
			MrsMiggins=9,
			Artisan=10,
		}
            
		[AdvancedInspector.Inspect]
		[AdvancedInspector.Expandable]
		public OnboardingManager.OnboardingStringDictionary		Strings;
		
		public List<OnboardingStep>						FollowOnSteps;
		public List<OnboardingStep>						MustAlsoCompleteSteps;
		public OnboardingStep							requiredActiveStep;
		public bool										analyticsStep;
		public string									tutorialType;
		public string									tutorialDescription;
		public bool										isFinal;
		
		[System.Serializable]
		public class SubStepAnalytics
		{
			public string		stateName;
			public string		eventName;
		}
		
		/// <summary>
		/// State names that report an analytics sub-step when the state machine enters them; the
		/// list index becomes the sub-step number.
		/// </summary>
		public List<SubStepAnalytics>					subSteps;
		
		protected StateMachine							SM;
		
		/// <summary>
		/// ID-based form of the step links, saved and patched in place of direct object references.
		/// </summary>
		protected class OnboardingStepConfig : ConfigBase
		{
			public List<string> followOnSteps = new List<string>();
			public List<string> mustAlsoCompleteSteps = new List<string>();
			public string requiredActiveStep;
			public bool analyticsStep;			
			public string tutorialType;
			public string tutorialDescription;
			public bool isFinal;
		}
		
		public abstract bool SendEvent(string e);
		
		public bool IsShowingOnboardingMessage()
		{
			return UIElementInstance != null;
		}
		
        public bool ForceActivation { get; set; }

        /// <summary>
        /// Fills o with this step's settings and creates a base config when o is null; subclasses
        /// pass in a derived config first, so the same object carries their fields too. IDs are
        /// appended to the lists, so they add to any already present in o.
        /// </summary>
        public virtual void GetConfig(ref ConfigBase o)
        {
            if (o == null)
            {
                o = new OnboardingStepConfig();
            }

            OnboardingStepConfig config = o as OnboardingStepConfig;

            foreach (OnboardingStep step in FollowOnSteps)
            {
                config.followOnSteps.Add(step.Id);
            }
            foreach (OnboardingStep step in MustAlsoCompleteSteps)
            {
                config.mustAlsoCompleteSteps.Add(step.Id);
            }
			// An unset required step is stored as an empty string, which LoadConfig turns back
			// into null.
			if (requiredActiveStep != null) {
				config.requiredActiveStep = requiredActiveStep.Id;
			} else {
				config.requiredActiveStep = string.Empty;
			}
			config.analyticsStep = analyticsStep;
			config.tutorialType = tutorialType;
			config.tutorialDescription = tutorialDescription;
			config.isFinal = isFinal;
        }

        /// <summary>
        /// Rebuilds the object references from IDs through ConfigResourceManager; an ID that does
        /// not resolve is logged and dropped, so the lists can come back shorter than they were
        /// saved.
        /// </summary>
        public virtual void LoadConfig(object o)
        {
            OnboardingStepConfig config = o as OnboardingStepConfig;

            FollowOnSteps.Clear();
            foreach (string configID in config.followOnSteps)
            {
                OnboardingStep g = ConfigResourceManager.Instance.GetResource<OnboardingStep>(configID);
                if (g != null)
                {
                    FollowOnSteps.Add(g);
                }
                else
                {
                    APPDebug.LogError(APPDebug.Category.Data, "Failed to find OnboardingStep with ID " + configID);
                }
            }
            MustAlsoCompleteSteps.Clear();
            foreach (string configID in config.mustAlsoCompleteSteps)
            {
                OnboardingStep g = ConfigResourceManager.Instance.GetResource<OnboardingStep>(configID);
                if (g != null)
                {
                    MustAlsoCompleteSteps.Add(g);
                }
                else
                {
                    APPDebug.LogError(APPDebug.Category.Data, "Failed to find OnboardingStep with ID " + configID);
                }
            }
			if (config.requiredActiveStep == string.Empty) {
				requiredActiveStep = null;
			} else {
				requiredActiveStep = ConfigResourceManager.Instance.GetResource<OnboardingStep>(config.requiredActiveStep);
				if(requiredActiveStep == null) {
					APPDebug.LogError(APPDebug.Category.Data, "Failed to find OnboardingStep with ID " + config.requiredActiveStep);
				}
			}
			analyticsStep = config.analyticsStep;
			tutorialType = config.tutorialType;
			tutorialDescription = config.tutorialDescription;
			isFinal = config.isFinal;
        }


        [SerializeField]
        private ConfigId configId;


        /// <summary>
        /// Null until a ConfigId has been assigned, for example through ResetId.
        /// </summary>
        public string Id
        {
            get
            {
                return configId == null ? null : configId.Value;
            }
        }

        public void ResetId()
        {
            configId = new ConfigId();
            configId.ResetValue();
        }

        /// <summary>
        /// Unity calls Reset when the component is added or reset in the editor, so each new step
        /// gets a fresh ID.
        /// </summary>
        void Reset()
        {
            ResetId();
        }
		   
		
		/// <summary>
		/// Patches are applied before the state machine is fetched; subclasses override
		/// ApplyConfigPatches to patch with their own config type.
		/// </summary>
		protected virtual void Awake()
		{
			ApplyConfigPatches();
			SM = GetComponent<StateMachine>();
		}
		
		public virtual bool AllowUIDuringShop
		{
			get 
			{
				return false;
			}
		}
		
		
		
		
		/// <summary>
		/// The visibility check runs in both Update and LateUpdate, so anything other code changes
		/// during the frame is applied again late in the frame.
		/// </summary>
		protected virtual void LateUpdate()
		{
			 UpdateUIActivation();
		}
		
		
		protected virtual void Update()
		{
			UpdateUIActivation();
		}

		/// <summary>
		/// Acts only while a panel exists. The panel is hidden while a shop is open unless
		/// AllowUIDuringShop is true. It is also hidden while the letterbox has not finished moving
		/// to the state the shown message asks for; for example, a message with LetterBox true
		/// stays hidden until IsFullyOn returns true, then it is reactivated.
		/// </summary>
		private void UpdateUIActivation(){
			if(UIElementInstance)
			{
				//If we are in the shop - for now always hide the new ui messages
				//  This hack is needed as the IsShowingTutorial stops the shop opening...
				//  ... whereas the old system still allowed shop interactions
				if(ShopUI.Instance && !AllowUIDuringShop)
				{
					UIElementInstance.SetActive(false);
					return;
				}
				//Scene clean up can stomp on the onboarding ui
				if (LetterBox.Instance != null && OnboardingMessageUIInstance != null && CurrentMessage > 0)
				{
					if (Messages[CurrentMessage-1].LetterBox == true && LetterBox.Instance.IsFullyOn() == false)
					{
						UIElementInstance.SetActive(false);
						return;
					}
					else if (Messages[CurrentMessage-1].LetterBox == false && LetterBox.Instance.IsFullyOff() == false)
					{
						UIElementInstance.SetActive(false);
						return;
					}			
				}			
				UIElementInstance.SetActive(true);				
			}			
		}


        /// <summary>
        /// Does nothing when there is no ConfigPatchManager.
        /// </summary>
        public virtual void ApplyConfigPatches()
        {
            if (ConfigPatchManager.Instance != null)
            {
                ConfigPatchManager.Instance.ApplyConfigPatches<OnboardingStepConfig>(this);
            }
        }
		
		
		///<summary>
		/// Call when the player does something not allowed: to halt them at that
		/// step, perhaps only if they haven't, or are not ready for, completed
		/// the step.
		///</summary>
		public virtual bool NeedsToComplete(string e)
		{
			return false;
		}
		
		
		/// <summary>
		/// Parents with worldPositionStays false, so the instance takes the container's local
		/// layout rather than keeping its world transform.
		/// </summary>
		protected GameObject CreateUI(GameObject prefab, Transform container)
		{
			GameObject UIElement = GameObject.Instantiate(prefab); 
			UIElement.transform.SetParent(container, false);
            return UIElement;
		}

        /// <summary>
        /// Find and IndexOf both return the first entry whose stateName matches, so duplicate state
        /// names only ever report the first entry's index and event.
        /// </summary>
        public virtual void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			SubStepAnalytics subStep = subSteps.Find(delegate(SubStepAnalytics x) {
				return x.stateName == change.To;
			});
			if(subStep != null) {
				Analytics.OnCompleteOnboardingSubStep(this, subSteps.IndexOf(subStep), subStep.eventName);
			}		
		}
		
		
		
		/// <summary>
		/// Clears the manager's ActiveMessage even when no panel exists, so the manager is not left
		/// pointing at a destroyed message.
		/// </summary>
		protected void DestroyUIElement()
		{
			if(UIElementInstance != null)
			{
				GameObject.Destroy(UIElementInstance);
				UIElementInstance = null;
			}
			Singleton<OnboardingManager>.Instance.ActiveMessage = null;
			OnboardingMessageUIInstance = null;
		}
		
		
		
		
		/// <summary>
		/// Builds message message_i under container and returns its OnboardingMessageUI, or null
		/// when the index is out of range. It does not touch CurrentMessage; callers choose the
		/// index.
		/// </summary>
		protected OnboardingMessageUI CreateMessage( int message_i, Transform container)
		{
			if(Messages.Count > 0 && message_i < Messages.Count)
			{				
				//actual creation of the game object
				UIElementInstance = CreateUI(Messages[message_i].UIPrefab.gameObject, container);
				
				// The letterbox is switched to the message's setting before any content is filled
				// in; UpdateUIActivation keeps the panel hidden until that change completes.
				if(LetterBox.Instance != null)
				{
					if(Messages[message_i].LetterBox == true)
					{
						LetterBox.Instance.TurnOn();
					}
					else
					{
						LetterBox.Instance.TurnOff();
					}
				}				
				
				OnboardingMessageUI messageUI = UIElementInstance.GetComponent<OnboardingMessageUI>();
				OnboardingMessageUIInstance = messageUI;
				
				//We want to store the ui elements we create as they can be destroyed and require tweaking at certain times
				messageUI.ExtraUIElementInstances = new List<GameObject>();
				
				//The manager needs to be aware of the active message to enable it to tween out when requested.
				Singleton<OnboardingManager>.Instance.ActiveMessage = messageUI;
				
				//Tweak message ui to appear correctly
				UIShowHide[] uiShowHide = UIElementInstance.GetComponentsInChildren<UIShowHide>(); 
				foreach(UIShowHide uiSHComponent in uiShowHide) 
				{
					// The narrator icon starts already showing when this message has the same
					// narrator as the one before. For example, messages 2 and 3 from one narrator
					// keep the icon steady instead of animating it in again; message 0 always
					// animates it.
					bool sameNarrator = false;
					if(message_i > 0)
					{
						if(Messages[message_i].Narrator == Messages[message_i - 1].Narrator)
						{
							sameNarrator = true;
						}
					}
					
					if(uiSHComponent.gameObject == OnboardingMessageUIInstance.NarratorIcon.gameObject && sameNarrator)
					{
						uiSHComponent.InitialState = UIShowHide.EState.Showing;
					}
					
					uiSHComponent.Initialise();
					uiSHComponent.Show();
				} 

				//Scene clean up can stomp on the onboarding ui
				if (LetterBox.Instance != null && OnboardingMessageUIInstance != null && CurrentMessage > 0)
				{
					// Same letterbox check as UpdateUIActivation, applied straight away so the
					// panel is hidden from creation while the letterbox is still changing.
					if (Messages[message_i].LetterBox == true && LetterBox.Instance.IsFullyOn() == false)
					{
						UIElementInstance.SetActive(false);
					}
					else if (Messages[message_i].LetterBox == false && LetterBox.Instance.IsFullyOff() == false)
					{
						UIElementInstance.SetActive(false);
					}			
				}

				//If we have set up an OnboardingMessageUI component then tweak
				if(messageUI)//legacy - text will be set in prefab
				{
					// Extra elements are parented to the message and recorded so
					// Show/HideExtraUIElements can toggle them later.
					foreach( GameObject g in Messages[message_i].ExtraUIElements)
					{
						GameObject UIElementInstanceTemp = GameObject.Instantiate(g); 
						UIElementInstanceTemp.transform.SetParent(messageUI.transform, false);
						messageUI.ExtraUIElementInstances.Add(UIElementInstanceTemp);
					}
					
					// Without an OK button, the Button and tap-anywhere objects are removed so the
					// message cannot be dismissed by tapping. The Image and CanvasRenderer are
					// removed as well, but only when no dimmer is used.
					if(!Messages[message_i].OkButton)
					{
						if(!Messages[message_i].UseDimmer)
						{
							GameObject.Destroy(messageUI.OkButton.GetComponent<Image>());
							GameObject.Destroy(messageUI.OkButton.GetComponent<CanvasRenderer>());
						}
						GameObject.Destroy(messageUI.TapAnywhere);
						GameObject.Destroy(messageUI.OkButton.GetComponent<Button>());
						messageUI.OkButton.gameObject.SetActive(false);
						
					}
					
					Color dimmerColor= messageUI.Dimmer.color;
					dimmerColor.a = Messages[message_i].UseDimmer?0.75f:0.0f;
					messageUI.Dimmer.color = dimmerColor;
					
					// Body text and narrator name are localised; narrator color, icon and banner
					// come from manager arrays indexed by the narrator value.
					messageUI.MessageBody.text = Messages[message_i].BodyText.Localise();
					messageUI.NarratorName.text = Singleton<OnboardingManager>.Instance.NarratorName[(int)Messages[message_i].Narrator].Localise();
					messageUI.NarratorName.color = Singleton<OnboardingManager>.Instance.NarratorTextColor[(int)Messages[message_i].Narrator];
					
					messageUI.NarratorIcon.sprite = Singleton<OnboardingManager>.Instance.NarratorIconSmall[(int)Messages[message_i].Narrator];
				
					// A missing banner slot or a null banner sprite leaves the prefab's banner
					// unchanged.
					if(messageUI.NarratorBanner != null && Singleton<OnboardingManager>.Instance.NarratorBanner[(int)Messages[message_i].Narrator] != null)
					{
						messageUI.NarratorBanner.sprite = Singleton<OnboardingManager>.Instance.NarratorBanner[(int)Messages[message_i].Narrator];
					}
					
					LayoutElement le = messageUI.MessageBody.GetComponent<LayoutElement>();
					// 0 leaves the prefab width.
					if(le != null && Messages[message_i].OverrideWidth > 0)
					{
						le.preferredWidth = Messages[message_i].OverrideWidth;
					}
					
					if(Messages[message_i].OverridePos != Vector2.zero)
					{
						RectTransform rt = messageUI.Container.transform as RectTransform;
						rt.anchoredPosition = Messages[message_i].OverridePos;
					}
					
					return messageUI;
				}
			}
			
			return null;
		}
		
		
		
		/// <summary>
		/// True while CurrentMessage is a valid index. With 3 messages, CurrentMessage 2 gives 3
		/// &gt; 3, which is false, so the result is true; CurrentMessage 3 gives 4 &gt; 3, so the
		/// result is false.
		/// </summary>
		protected bool HasNextMessage()
		{
			return Messages.Count>0 && !(CurrentMessage+1 > Messages.Count);
		}
		
		
		
		
		
		/// <summary>
		/// Shows message CurrentMessage and then advances the counter, so consecutive calls walk
		/// through Messages in order.
		/// </summary>
		protected OnboardingMessageUI CreateNextMessageUI(Action on_click_ok = null)
		{
			OnboardingMessageUI messageUI = CreateMessageUI(CurrentMessage++, on_click_ok);
			return messageUI;
		}
		
		/// <summary>
		/// Always destroys the previous panel first, so only one message exists at a time. The UI
		/// layer comes from Game when present, otherwise from FrontEnd; with neither, nothing is
		/// created and null is returned.
		/// </summary>
		protected OnboardingMessageUI CreateMessageUI( int message_i, Action on_click_ok = null)
		{
			DestroyUIElement();
			
			
			Transform parent = null;
			if(Game.Instance != null)
			{
				parent = Game.Instance.OnboardingUILayer;
			}
			else if(FrontEnd.Instance != null)
			{
				parent = FrontEnd.Instance.OnboardingUILayer;
			}
			
			if(parent)
			{
				OnboardingMessageUI messageUI = CreateMessage(message_i, parent);
				
				if(messageUI)
				{
					if(messageUI.OkButton)
					{
						// A chained message's OK button opens the next message by CurrentMessage
						// and hands on_click_ok along, so the callback only runs from the last
						// message of a chain. For example, with message 0 chained and message 1
						// not, OK on 0 shows 1 and OK on 1 runs the callback.
						if(Messages[message_i].ChainNextMessage)
						{
							messageUI.OkButton.onClick.AddListener(() => CreateNextMessageUI(on_click_ok));
						}
						else
						{					
							messageUI.OkButton.onClick.AddListener(()=> 
								{
									if(on_click_ok != null) 
									{
										on_click_ok();
									}
							   	}
							);	
						}
					}
				}
				else
				{
					APPDebug.LogError("Trying to create next message (" + message_i + ") but there isnt one...");
				}

				return messageUI;
			}

			APPDebug.LogError("Unable to find canvas to create onbording ui...");
			return null;
		}
		
		
		/// <summary>
		/// True while CurrentConversation &lt; Converstations.Count, the same check HasNextMessage
		/// makes for messages.
		/// </summary>
		protected bool HasNextConversation()
		{
			return Converstations.Count>0 && !(CurrentConversation+1 > Converstations.Count);
		}
				
		/// <summary>
		/// Takes the conversation panel from the manager's pool and registers it as
		/// ActiveConversation. When it closes, the panel goes back to the pool and
		/// ActiveConversation is cleared before on_click_ok runs. Returns null when no UI layer or
		/// no ConversationUI component is found.
		/// </summary>
		protected ConversationUI CreateConversationUI(int conversation_i, Action on_click_ok, Action<int> onAdvance = null)
		{
			Transform parent = null;
			if(Game.Instance)
			{
				parent = Game.Instance.OnboardingUILayer;
			}
			else if(FrontEnd.Instance)
			{
				parent = FrontEnd.Instance.OnboardingUILayer;
			}
			
			if(parent)
			{
				GameObject go = OnboardingManager.Instance.GetPooledUI(OnboardingManager.Instance.ConversationUIPrefab);
				go.transform.SetParent(parent, false);

				ConversationUI conversationUI = go.GetComponent<ConversationUI>();
				if(conversationUI)
				{
					OnboardingManager.Instance.ActiveConversation = conversationUI;
					conversationUI.Init(Converstations[conversation_i].Items, 
					                    Converstations[conversation_i].ExplicitClose,
					                    () => {
						OnboardingManager.Instance.ReturnPooledUI(go);
						OnboardingManager.Instance.ActiveConversation = null;

							if(on_click_ok != null) 
							{
								on_click_ok();
							}
					},
					onAdvance);
					
					return conversationUI;
				}				
			}			
			return null;
		}
		
		
		
		/// <summary>
		/// Post-increments CurrentConversation, as CreateNextMessageUI does for messages.
		/// </summary>
		protected ConversationUI CreateNextConversation(Action on_click_ok = null, Action<int> onAdvance = null)
		{
			ConversationUI conversationUI = CreateConversationUI(CurrentConversation++, on_click_ok, onAdvance);
			return conversationUI;
		}
		
		
		/// <summary>
		/// Reactivates the current message's extra elements; SecondDungeonA calls it by name
		/// through Invoke after a delay, so renaming it breaks that call.
		/// </summary>
		public void ShowExtraUIElements()
		{
			if(OnboardingMessageUIInstance)
			{
				foreach(GameObject g in OnboardingMessageUIInstance.ExtraUIElementInstances)
				{
					g.SetActive(true);
				}	
			}
		}
		
		public void HideExtraUIElements()
		{
			if(OnboardingMessageUIInstance)
			{
				foreach(GameObject g in OnboardingMessageUIInstance.ExtraUIElementInstances)
				{
					g.SetActive(false);
				}
			}
		}

		/// <summary>
		/// Copies every key/value pair in Strings into the manager's string table.
		/// </summary>
		public void AddStrings()
		{
			if(Strings != null)
			{
				foreach( string k in Strings.Keys)
				{
					OnboardingManager.Instance.AddString(k, Strings[k]);
				}
			}
		}
		
		
		
		
		/// <summary>
		/// Fully desaturates go, adding UIDesaturate if it is missing. Only the first Button found
		/// in go or its children, inactive ones included, is made non-interactable.
		/// </summary>
		protected void DisableButton(GameObject go)
		{
			UIDesaturate uid = go.GetComponent<UIDesaturate>();
			if(uid == null)
			{
				uid = go.AddComponent<UIDesaturate>();
			}
			uid.SetDesaturation(1.0f);
			
			Button[] buttons = go . GetComponentsInChildren <Button> (true);
			if(buttons.Length > 0)
			{
				buttons[0].interactable = false;
			}
		}
		
		/// <summary>
		/// Mirrors DisableButton, but does not add UIDesaturate when it is absent.
		/// </summary>
		protected void EnableButton(GameObject go)
		{
			UIDesaturate uid = go.GetComponent<UIDesaturate>();
			if(uid)
			{
				uid.SetDesaturation(0.0f);
			}
			
			Button[] buttons = go.GetComponentsInChildren<Button>(true);
			if(buttons.Length > 0)
			{
				buttons[0].interactable = true;
			}
		}
		
		
		/// <summary>
		/// The front-end card shop and missions side buttons get the FrontEnd side-button
		/// highlight; any other object gets a single UIPulse component, added only if it has none.
		/// </summary>
		protected void AddPulse(GameObject go)
		{
			if(FrontEnd.Instance != null && go == FrontEnd.Instance.cardShopSideButton)
			{
				FrontEnd.Instance.CreateSideButtonHightlight(FrontEnd.Instance.cardShopSideButton );
			}
			else if(FrontEnd.Instance != null && go == FrontEnd.Instance.missionsSideButton)
			{
				FrontEnd.Instance.CreateSideButtonHightlight(FrontEnd.Instance.missionsSideButton );
			}
			else
			{
				UIPulse uip = go.GetComponent<UIPulse>();
				if(uip == null)
				{
					uip = go.AddComponent<UIPulse>();
				}
			}
		}
		
		
		/// <summary>
		/// Undoes AddPulse by the same rules; an object without UIPulse is left as it is.
		/// </summary>
		protected void RemovePulse(GameObject go)
		{
			if(FrontEnd.Instance != null && go == FrontEnd.Instance.cardShopSideButton)
			{
				FrontEnd.Instance.DestroySideButtonHightlight(FrontEnd.Instance.cardShopSideButton);
			}
			else if(FrontEnd.Instance != null && go == FrontEnd.Instance.missionsSideButton)
			{
				FrontEnd.Instance.DestroySideButtonHightlight(FrontEnd.Instance.missionsSideButton);
			}
			else
			{
				UIPulse uip = go.GetComponent<UIPulse>();
				if(uip != null)
				{
					uip.Remove();
				}
			}
		}
		
		
		/// <summary>
		/// Only the latest highlight is held, so DestroyHighlight removes just the one from the
		/// most recent HighlightUIItem call.
		/// </summary>
		private GameObject Highlighter;
		
		//Does highlight in SCREEN SPACE!!!
		// - must be within a canvas
		protected void HighlightUIItem(GameObject go, float time)
		{	
			Transform parent = null;
			if(Game.Instance)
			{
				parent = Game.Instance.OnboardingUILayer;
			}
			else if(FrontEnd.Instance)
			{
				parent = FrontEnd.Instance.OnboardingUILayer;
			}
			
			Vector3 from = Vector3.one * 12;
			Vector3 to = Vector3.one * 1.5f;

			// The highlight is first parented to go so that anchoredPosition zero places it on go.
			// It is then moved to the onboarding layer, keeping that world position.
			Highlighter = GameObject.Instantiate(Singleton<OnboardingManager>.Instance.HighlightPrefab);
			Highlighter.transform.SetParent(go.transform, false);
			(Highlighter.transform as RectTransform).anchoredPosition = Vector3.zero;
			Highlighter.transform.localScale = from;	
			Highlighter.transform.SetParent(parent, true);
			// Scale tweens from 12 down to 1.5 over time seconds with easeOutCubic; iTween calls
			// UpdateHighlightScale by name on this GameObject on each update, so that method's
			// name must not change.
			iTween.ValueTo(this.gameObject, iTween.Hash("from", from, "to", to, "time", time, "easetype", iTween.EaseType.easeOutCubic, "onupdate", "UpdateHighlightScale"));
		}
		
		
		protected void DestroyHighlight()
		{
			GameObject.Destroy(Highlighter);
		}
		
		
		
		void UpdateHighlightScale(Vector3 scale)
		{
			if(Highlighter)
			{
				Highlighter.transform.localScale = scale;
			}
		}        
	}
}
