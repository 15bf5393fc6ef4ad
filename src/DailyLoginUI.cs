/*
 * Runs a daily login calendar screen whose visibility is driven by a StateMachine on the same
 * object, with the states Inactive, Active, Onboarding and RewardPopUp, and events sent by name.
 * Panels are shown or hidden by an activation controller that is re-evaluated on every state
 * change and every frame. Activate wires the dismiss action, waits for the current month's
 * on-demand card to load behind a connecting overlay, and then sends "Activate". Entering Active
 * rebuilds the day grid and the month's card, computes progress and scrolls to today, while
 * entering Inactive destroys them. Update switches today's item effects on or off depending on
 * whether the item lies inside the scroll view.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using Onboarding;


public class DailyLoginUI : Singleton<DailyLoginUI> {

        public GameObject ui;
        public GameObject rewardsScrollRect;
        public Scrollbar rewardsScrollbar;
        public GameObject rewardsList;
        public GameObject rewardPrefab;
        public Button backButton;
        public GameObject cardContainer;
        public Button claimButton;
        public TMPro.TextMeshProUGUI progressText;
        public Image progressBar;
        public RewardsReceivedUI rewardPopUp;
        public GameObject effects;
        public GameObject srCardPostion;
        public GameObject onboardingWindow;
        public Button onboardingClaimNowButton;
        public GameObject srPreviewContainer;

        /// <summary>
        /// Created by ShowSRCardRewardPopUp under the overlay canvas, outside cardContainer, so
        /// CleanUpSRCard must destroy it through this reference when the screen goes Inactive.
        /// </summary>
        GameObject awardedSRCard;
        
        /// <summary>
        /// Fetched in Awake, before Start registers predicates that read it. Every state test in
        /// this class compares CurrentState strings, so renaming a state in the machine means
        /// renaming it here too.
        /// </summary>
        StateMachine _SM;
        /// <summary>
        /// Holds object/condition pairs registered in Start; Update is called on every state change
        /// and every frame, so the conditions are re-checked continuously.
        /// </summary>
        ActivationController activation = new ActivationController ();
        public StateMachine SM { get { return _SM; } }
        /// <summary>
        /// Key under which received rewards are both rendered by the pop-up and cleared from
        /// ReceivedRewardsManager.
        /// </summary>
        public string rewardCategory = "daily_login";
        /// <summary>
        /// Used only by the auto-scroll in RefreshDailyRewards: with 6 columns and an unclaimed day
        /// index of 14, the target item is 14 - 6 = 8, which leaves one row above today in view.
        /// </summary>
        public int numCols = 6;
        //Controls overall view within daily login
        bool ShouldShowEffects = true;

        protected override void Awake ()
        {
            base.Awake();
            _SM = GetComponent<StateMachine>();
        }

        public void Start ()
        {
            // The main calendar stays hidden in Inactive and Onboarding, and also while the player
            // is in the fragments onboarding, whatever the state.
            activation.Add (ui, () =>
                _SM.CurrentState != "Inactive"
                && _SM.CurrentState != "Onboarding"
                && !Singleton<Session>.Instance.Player.PlayerCurrentlyOnFragmentsOnboarding ());
            // The onboarding window and the reward pop-up are each tied to exactly one state, so
            // they are never shown together.
            activation.Add (onboardingWindow, () =>
                _SM.CurrentState == "Onboarding");
            activation.Add (rewardPopUp.gameObject, () =>
                _SM.CurrentState == "RewardPopUp");

        }

        // singleton
        override protected bool Persistent { get { return false; } }

        public void Activate ()
        {
            // One action serves every dismiss control: once today is claimed it closes the screen;
            // before that it claims today's reward, or the SR card on the last day.
            SetupDismissButtons (() => {
                if (Singleton<DailyLogin>.Instance.CurrentDayAlreadyClaimed ()){
                    Deactivate ();
                }
                else
                {
                    GiveTodaysReward ();
                }
            });
            // The state machine receives "Activate" only after the month's card has loaded, so no
            // Active-state refresh runs against an unloaded card.
            StartCoroutine (ActivateFirstTime ());
        }

        public bool IsActive()
        {
            return _SM.CurrentState != "Inactive";
        }

        IEnumerator ActivateFirstTime ()
        {
            // The card for the current month is loaded on demand; the overlay pushed here is
            // popped only after IsLoaded turns true, which is polled once per frame.
            var index = Singleton<DailyLogin>.Instance.GetCurrentMonth ();
            var on_demand_card = Singleton<DailyLogin>.Instance.cards[index];
            Singleton<ConnectingUI>.Instance.Push();

            StartCoroutine (on_demand_card.Load (this));

            while (!on_demand_card.IsLoaded) {
                yield return null;
            }
            Singleton<ConnectingUI>.Instance.Pop();
            DoActivate ();
        }

        public void DoActivate()
        {
            _SM.SendEvent ("Activate");
        }

        public void Deactivate()
        {       
            // The state change runs first, so OnStateMachineStateChange clears the SR card and the
            // day items before the onboarding manager reacts.
            _SM.SendEvent ("Deactivate");
            //Trigger the onboarding that leads to the map as well
            //The call is just broadcasted, will have no effect if it's not valid
            OnboardingManager.Instance.SendEvent("Map");
        }

        void DeactivateEffectsTodaysReward() {
            // The current day is a zero-based child index into rewardsList, because
            // RefreshDailyRewards adds one child per day in order. With fewer children, for
            // example after clean-up, nothing happens.
            var current_day = Singleton<DailyLogin>.Instance.GetCurrentDay();
            if (rewardsList &&
                rewardsList.transform.childCount > current_day)
            {
                //Need to deactivate current card's effects to work around rendering issue
                var daily_login_item = rewardsList.transform.GetChild(current_day).GetComponent<DailyLoginItem> ();
                daily_login_item.DeactivateEffects();
            }
        }

        public void ShowRewardPopUp() {
            // The shared effects object and today's item effects are hidden before the event, so
            // they do not render over the pop-up that the RewardPopUp state builds.
            effects.SetActive(false);
            rewardPopUp.title.text = string.Format("DAILY_LOGIN_CALENDAR_TODAYS_REWARD").Localise();
            DeactivateEffectsTodaysReward();
            _SM.SendEvent("ShowRewardPopUp");
        }

        public void ShowSRCardRewardPopUp(GameObject srcard_ref) {
            effects.SetActive(true);
            // The awarded card is a display copy of srcard_ref placed on the overlay canvas at
            // srCardPostion's local position, with effects switched on behind it.
            rewardPopUp.title.text = string.Format("DAILY_LOGIN_CALENDAR_SUPER_RARE_CARD").Localise();
            awardedSRCard = InstantiateCard(srcard_ref, FrontEnd.Instance.OverlayCanvas.transform, srCardPostion.transform.localPosition);
            _SM.SendEvent("ShowRewardPopUp");
        }
             
        public void Back()
        {
            _SM.SendEvent ("Back");
        }

        public void OnStateMachineStateChange (StateMachine.StateChange change)
        {
            // Visibility is updated before any rebuild, so the panels already match the new state
            // when their content is created.
            activation.Update ();
            if (change.To == "Active")
            {
                if (change.From == "Onboarding")
                {
                    // Returning from Onboarding keeps the existing items and only toggles the list
                    // off and on, the same layout-recalculation trick used in Update.
                    rewardsList.gameObject.SetActive(false);
                    rewardsList.gameObject.SetActive(true);
                }
                else
                {
                    //Refresh only if the daily login is open and it's not because of onboarding win
                    if(change.From != "RewardPopUp") {
                        // Returning from the reward pop-up keeps the existing SR card; the day
                        // grid below is still rebuilt so the newly claimed day shows as past.
                        RefreshSRCard();
                    }
                    RefreshDailyRewards();
                    var preferred_height = UnityEngine.UI.LayoutUtility.GetPreferredHeight(this.rewardsList.transform as RectTransform);
                    // The scrollbar appears only when the content is taller than the viewport: a
                    // preferred height of 900 in a 600-high rect shows it, and 500 hides it.
                    rewardsScrollbar.gameObject.SetActive (preferred_height > rewardsScrollRect.GetComponent<RectTransform> ().rect.height);
                    //Show calendar feature at most once
                    if (!OnboardingManager.Instance.HasCompleted("ShowCalendarLoginTease")) {
                        // Sent on every entry into Active until the onboarding manager records
                        // that tease as completed.
                        _SM.SendEvent ("ShowCalendarLoginTease");
                    }
                }
            }
            else if (change.To == "Onboarding"){
                // The preview card lives in srPreviewContainer and is removed by CleanUpSRCard
                // when the screen returns to Inactive.
                SetupSRCardPreview();
            }
            else if (change.To == "Inactive")
            {
                // Entering Inactive destroys the SR card and all day items; the next Active entry
                // recreates them from DailyLogin.
                CleanUpSRCard();
                CleanUpDailyRewards();
            }
            else if (change.To == "RewardPopUp")
            {
               // The pop-up is built from the rewards stored under rewardCategory, and the
               // category is cleared only after GenerateUI has read them.
               rewardPopUp.GenerateUI(rewardCategory);
               rewardPopUp.GetComponent<RewardsReceivedUI>().SetupDismissButtons (() => {
                    // Dismissing the pop-up closes the whole calendar rather than returning to the
                    // Active state.
                    Deactivate();
                    Destroy(rewardPopUp);
                });
                Singleton<ReceivedRewardsManager>.Instance.Clear(rewardCategory);
            }
        }

        void Update()
        {
            // The visibility is sampled before activation.Update, so a switch from hidden to shown
            // within this frame can be detected below.
            var is_active = rewardsScrollRect.activeInHierarchy;
            activation.Update ();

            //We need to recalculate the anchor and bounding when button is enabled
            //since UI can take a frame to scale. Could just be a problem with scalewithscreen size.
            if (!is_active && rewardsScrollRect.activeInHierarchy) {
                rewardsList.gameObject.SetActive(false);
                rewardsList.gameObject.SetActive(true);
            }
       
        // Today's effects are managed only while Active, while no card-details window has cleared
        // ShouldShowEffects, and while today is still unclaimed.
        if (_SM.CurrentState == "Active" && ShouldShowEffects && !Singleton<DailyLogin>.Instance.CurrentDayAlreadyClaimed())
            {
               var current_day = Singleton<DailyLogin>.Instance.GetCurrentDay();
                if(rewardsList &&
               rewardsList.transform.childCount > current_day)
                {
                    // scroll_position is the item's offset below the viewport top. With the item
                    // at y -700 and the list scrolled to y 300, it is 400, which lies within a
                    // 600-high viewport, so the effects are on. With the list at 0 it is 700,
                    // which is outside, so they are turned off.
                    var rect = rewardsList.transform.GetChild(current_day).transform as RectTransform;
                    var reward_list_rect = rewardsList.transform as RectTransform;
                    var scroll_rect_rect = rewardsScrollRect.transform as RectTransform;

                    //Need to deactivate current card's effects to work around rendering issue
                    var scroll_position = -(rect.anchoredPosition.y + reward_list_rect.anchoredPosition.y);
                    var daily_login_item = rewardsList.transform.GetChild(current_day).GetComponent<DailyLoginItem> ();
                    if(scroll_position < 0 || scroll_position > scroll_rect_rect.rect.height)
                    {
                        daily_login_item.DeactivateEffects();
                    }
                    else
                   {
                        daily_login_item.ActivateEffects();
                    }
                }
            }    
            
            if (_SM.CurrentState == "Inactive")
                return;
        }

        GameObject InstantiateCard(GameObject reference, Transform parent, Vector3 localPosition)
        {  
            // Builds a clickable card. A fresh global card button is created and placed at
            // localPosition under parent, with local values kept because worldPositionStays is
            // false. A copy of reference is then nested inside it and bound through SetCard. The
            // button instance is returned, not the card copy.
            var card_prefab_instance = Instantiate(Singleton<Globals>.Instance.cardPrefab);
            CardButton card_button = card_prefab_instance.GetComponent<CardButton> ();
            card_button.transform.SetParent(parent.transform, false);
            card_button.transform.localPosition = localPosition;
            if (card_button) 
            {
                GameObject card_instance = Instantiate(reference); 
                // The copy is put through SetAllMaxedOut before display, so the source prefab
                // passed in is left untouched.
                card_instance.GetComponent<Card>().SetAllMaxedOut();
                foreach (Transform child in card_instance.transform) {
                    // Only direct children are checked; any child with a Targeting component is
                    // deactivated on the copy.
                    if (child.GetComponent<Targeting> () != null) {
                        child.gameObject.SetActive (false);
                    }
                }
                card_instance.transform.SetParent(card_button.transform, false);
                Card card = card_instance.GetComponent<Card>();
                card_button.SetCard (card);
            }
            return card_prefab_instance;
        }

        void SetupSRCardPreview() {
            var cards = Singleton<DailyLogin>.Instance.cards;
            var current_month = Singleton<DailyLogin>.Instance.GetCurrentMonth();
            // The preview appears only when the cards list has an entry for the current month
            // index; otherwise the container stays empty.
            if (cards.Count > current_month) 
            {
                var card_prefab_instance = InstantiateCard(cards[current_month].GetReference(),srPreviewContainer.transform, Vector3.zero );
                // Existing click listeners on the button are cleared, so a tap only opens the
                // read-only details window.
                card_prefab_instance.GetComponent<Button>().onClick.RemoveAllListeners();
                card_prefab_instance.GetComponent<Button>().onClick.AddListener(() => { ShowCardDetails(card_prefab_instance.GetComponentInChildren<Card>()); });
            }
        }
        
        void SetupDismissButtons (System.Action action) {
            // click on BG
             if (backButton != null) {
                backButton.onClick.RemoveAllListeners();
                backButton.onClick.AddListener(() =>  { action();});
                if(Singleton<DailyLogin>.Instance.CurrentDayAlreadyClaimed()) {
                    backButton.gameObject.SetActive(true);
                }
                else {
                    backButton.gameObject.SetActive(false);
                }
            }
            Button button = ui.GetComponent<Button>();
            if (button != null) {
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() =>  { action();});
            }
        }

          public void SetupOnboardingDismissButtons (System.Action action) {
             // click on BG
             if (onboardingClaimNowButton != null) {
                // Onboarding counterpart of SetupDismissButtons: the claim-now button and the
                // onboarding window's own Button share the caller's action, and earlier listeners
                // are replaced.
                onboardingClaimNowButton.onClick.RemoveAllListeners();
                onboardingClaimNowButton.onClick.AddListener(() => { action(); });
            }
            Button onboardingButton = onboardingWindow.GetComponent<Button>();
            if (onboardingButton != null) {
                onboardingButton.onClick.RemoveAllListeners();
                onboardingButton.onClick.AddListener(() =>  { action();});
            }
        }

        void GiveTodaysReward() {
            // The last day pays out the month's SR card in place of a regular daily reward.
            if (Singleton<DailyLogin>.Instance.IsLastDay())
            {
                GiveSRCard();
            }
            else 
            {
                Singleton<DailyLogin>.Instance.ClaimTodaysReward();
            }
        }

        void GiveSRCard() {
            Singleton<DailyLogin>.Instance.ClaimSRCard();
        }

        void CleanUpSRCard() {
            // Each container is emptied only when it holds exactly one child, which is the single
            // card that RefreshSRCard or SetupSRCardPreview adds; with zero or several children
            // nothing is destroyed there.
            if (cardContainer && cardContainer.transform.childCount == 1) {
                Destroy(cardContainer.transform.GetChild(0).gameObject);
            } 

            if(awardedSRCard) {
                Destroy(awardedSRCard);
            }

            if (srPreviewContainer && srPreviewContainer.transform.childCount == 1) {
                Destroy(srPreviewContainer.transform.GetChild(0).gameObject);
            } 
        }

        void CleanUpDailyRewards() {
            if (rewardsList) { 
                // Destroy is deferred to the end of the frame, so children are detached first and
                // no longer count towards the list's layout or child indices.
                for (int i = rewardsList.transform.childCount - 1; i >= 0; i--) {
                    var child = rewardsList.transform.GetChild(i);
                    child.SetParent(null, false);
                    Destroy(child.gameObject);
                }
            }

        }

        //Animated button for claiming last day SR prize
        void ChangeClaimButtonStatus(bool active) {
            // When active, desaturation is set to 0, the button is enabled, and a single UIPulse
            // is added. When inactive, the pulse is destroyed and desaturation is set to 1.
            // claimButton.enabled switches the Button component itself, so clicks are ignored
            // while it is false.
            var claim_button_desaturate = claimButton.GetComponent<UIDesaturate>();
            float saturation = 1;
            bool interactable = false;
            if (active) {
                saturation = 0;
                interactable = true;
                // The GiveSRCard handler is attached only when cardContainer holds exactly one
                // card, which RefreshSRCard normally places there before the grid refresh.
                if (cardContainer && cardContainer.transform.childCount == 1) {
                    // Old listeners are cleared so each refresh leaves a single GiveSRCard handler.
                    claimButton.onClick.RemoveAllListeners();
                    claimButton.onClick.AddListener(() => { GiveSRCard(); });
                }
                if (!claimButton.gameObject.GetComponent<UIPulse>()) {
                    claimButton.gameObject.AddComponent<UIPulse>();
                }
            }
            else {
                Destroy(claimButton.gameObject.GetComponent<UIPulse>());
            }
            claim_button_desaturate.SetDesaturation(saturation);
            claimButton.enabled = interactable;
        }

        void RefreshSRCard() {
            // The old card is cleared before the new one is placed, so repeated Active entries
            // never stack cards in cardContainer.
            if (!DailyLogin.Instance) {
                APPDebug.Log ("Error! DailyLogin hasn't been instantiated");
                return;
            }
            CleanUpSRCard();
            //Get the current card of the month, from the pool 
            var cards = Singleton<DailyLogin>.Instance.cards;
            var current_month = Singleton<DailyLogin>.Instance.GetCurrentMonth();
            if (cards.Count > current_month) 
            {
                var card_prefab_instance = InstantiateCard(cards[current_month].GetReference(), cardContainer.transform, Vector3.zero );
                card_prefab_instance.GetComponent<Button>().onClick.RemoveAllListeners();
                card_prefab_instance.GetComponent<Button>().onClick.AddListener(() => { ShowCardDetails(card_prefab_instance.GetComponentInChildren<Card>()); });
            }
        }

        void InstantiateGO( RewardContainer reward, Transform parent) {
            // CreateRewardGO may return nothing. A result without RewardUI is destroyed, so only
            // items whose background can be hidden are kept, and those are placed at the container
            // origin.
            var reward_item_go = reward.CreateRewardGO(true, false);
            if (!reward_item_go) {
                return;
            }
            //The reward shouldn't be behind anything, set BG to inactive
             
            RewardUI reward_ui = reward_item_go.GetComponent<RewardUI> ();
            if (!reward_ui) {
                Destroy (reward_item_go);
                return;
            }

            reward_ui.BG.gameObject.SetActive (false);

            reward_item_go.transform.SetParent(parent.transform, false);
            reward_item_go.transform.localPosition = Vector3.zero;
            

        }

        //On Demand card is decoupled from the others rewards, so we handle it differently
        void InstantiateReward(int day, Transform parent) {
            // A day with no reward leaves the item's reward container empty, and the item still
            // shows its past, current or future styling.
            var reward = Singleton<DailyLogin>.Instance.GetReward(day);
            if (!reward) {
               return;
            }
            // An on-demand card reward that is not yet loaded is added by a coroutine, so it
            // appears later than the other rewards, inside the item slot that already exists.
            if (reward.IsOnDemandCard () && !reward.onDemandCard.IsLoaded) {
                StartCoroutine(InstantiateCardReward(reward, parent));
            } else {
                InstantiateGO(reward, parent);
            }
        }

        /// <summary>
        /// IsLoaded is checked again here, so a card that finished loading before the coroutine
        /// started adds no overlay push. Each waiting coroutine pushes and pops its own overlay.
        /// </summary>
        IEnumerator InstantiateCardReward(RewardContainer reward, Transform parent) {
            if (!reward.onDemandCard.IsLoaded) {
                Singleton<ConnectingUI>.Instance.Push();
                StartCoroutine (reward.onDemandCard.Load (this));
                while (!reward.onDemandCard.IsLoaded) {
                    yield return null;
                }
                Singleton<ConnectingUI>.Instance.Pop();
            }    
            InstantiateGO(reward, parent);
        }

        public void RefreshDailyRewards () {
            // Rebuilds the grid: the old items are destroyed, one item is created per daily
            // reward, collected rewards are counted, the progress text, bar and claim button are
            // updated, and the list scrolls to a target item.
            if (!DailyLogin.Instance) {
                APPDebug.Log ("Error! DailyLogin hasn't been instantiated");
                return;
            }
            CleanUpDailyRewards();
            int num_rewards = 0;
            var current_day = Singleton<DailyLogin>.Instance.GetCurrentDay();
            RectTransform rect = null;
            int rewards_to_scroll_down = -1;

            // The scroll target is current_day - numCols when today is unclaimed and at least two
            // rows in, and item 0 otherwise. With 6 columns, day 13 targets item 7 and day 11
            // targets item 0.
            if(current_day >= 2 * numCols  &&
                !Singleton<DailyLogin>.Instance.CurrentDayAlreadyClaimed()) {
                rewards_to_scroll_down = current_day - this.numCols;
            }
            else {
                rewards_to_scroll_down = 0;
            }

            // Item i stands for day i, zero-based, and becomes child i of rewardsList, the
            // indexing that Update and DeactivateEffectsTodaysReward rely on.
            for (int i = 0; i < Singleton<DailyLogin>.Instance.GetNumDailyRewards();i++) 
            {
                var rewardGO = Instantiate(rewardPrefab);
                var daily_login_item = rewardGO.GetComponent<DailyLoginItem>();
                if (!daily_login_item) {
                    Destroy (rewardGO);
                    continue;
                }
                rewardGO.transform.SetParent(rewardsList.transform, false);
                rewardGO.transform.localPosition = Vector3.zero;

                // Days before today are always shown with their reward and counted as collected.
                if (i < current_day)
                {
                    InstantiateReward(i, daily_login_item.rewardContainer.transform);
                    daily_login_item.SetPastReward();
                    num_rewards++;
                }
                else if (i == current_day) 
                {   //Current day has already been claimed, show it as a past reward
                    // A claimed today is styled and counted exactly like a past day.
                    if (Singleton<DailyLogin>.Instance.CurrentDayAlreadyClaimed()) {
                        InstantiateReward(i, daily_login_item.rewardContainer.transform);
                        daily_login_item.SetPastReward();
                        num_rewards++;
                    }
                    else {
                        // For an unclaimed today, only gem and wildcard days show their reward
                        // object; other days fall back to the item's sprite. Today is not counted,
                        // and its label is one-based, so index 4 shows 5.
                        bool set_sprite = true;
                        //Instantiate day GO, but don't add it to num rewards
                        if (Singleton<DailyLogin>.Instance.IsGemsDay(i) || Singleton<DailyLogin>.Instance.IsWildcardDay(i))
                        {
                            InstantiateReward(i, daily_login_item.rewardContainer.transform);
                            set_sprite = false;
                        }
                        daily_login_item.SetCurrentReward(i+1, set_sprite);
                        //Button for current reward
                        var button = daily_login_item.GetComponentInChildren<Button>();
                        button.enabled = true;
                        // The listener goes onto a freshly instantiated item, so the grid adds
                        // only this one GiveTodaysReward handler to it.
                        button.onClick.AddListener (() => { GiveTodaysReward(); });
                    }
                }
                else 
                {
                    // Future days follow the same gem/wildcard-or-sprite rule as an unclaimed
                    // today, with no click handler.
                    bool set_sprite = true;
                    if (Singleton<DailyLogin>.Instance.IsGemsDay(i) || Singleton<DailyLogin>.Instance.IsWildcardDay(i))
                    {
                        InstantiateReward(i, daily_login_item.rewardContainer.transform);
                        set_sprite = false;
                    }
                    daily_login_item.SetFutureReward(i+1, set_sprite);
                }
                if (rewards_to_scroll_down == i) {
                    rect = rewardGO.gameObject.transform as RectTransform;
                }
            }
            //DailyLogin reward is particular as it gets give only for the visible rewards, and there is only one SR card
            if (Singleton<DailyLogin>.Instance.CurrentSRCardAlreadyClaimed()) {
                num_rewards++;
            }

            //Describes how many rewards we have collected
            progressText.text = string.Format("DAILY_LOGIN_CALENDAR_COLLECTED".Localise(), num_rewards, Singleton<DailyLogin>.Instance.GetNumTotalRewards());
            // The bar fill uses the same ratio as the text, so 11 of 31 total rewards fills about
            // 0.35 of the bar.
            progressBar.fillAmount = ((float)num_rewards)/Singleton<DailyLogin>.Instance.GetNumTotalRewards();
            // The claim button is lit only on the last day while the SR card is still unclaimed.
            ChangeClaimButtonStatus(Singleton<DailyLogin>.Instance.IsLastDay() && !Singleton<DailyLogin>.Instance.CurrentSRCardAlreadyClaimed());
            
            //Scroll to the corresponding day
            if (rect != null) {
                // Layout is forced first so that the freshly created items have real positions,
                // and forced again after the move so the new offset takes effect in this frame.
                Canvas.ForceUpdateCanvases ();
                var vertical = this.rewardsList.gameObject.transform as RectTransform;
                // The list and the item positions are compared in scroll rect space, minus half
                // the item size. With the list at y 0 and an item 200 high at y -700, pos.y is 0 +
                // 700 - 100 = 600, so the list is moved up 600 while its x is kept.
                var pos = (Vector2)this.rewardsScrollRect.transform.InverseTransformPoint(vertical.position)
                    - (Vector2)this.rewardsScrollRect.transform.InverseTransformPoint(rect.position)
                    - rect.sizeDelta/2;
                vertical.anchoredPosition = new Vector2 (vertical.anchoredPosition.x, pos.y);
                Canvas.ForceUpdateCanvases ();
            }
        }

        void ShowCardDetails(Card card)
        {
            // Today's effects are switched off, and ShouldShowEffects stops Update from switching
            // them back on while the details window is open.
            DeactivateEffectsTodaysReward();
            ShouldShowEffects = false;
            //We only want to show the details, not have the opportunity to upgrade, SR cards have no upgrades
            GameObject window = Instantiate(Globals.GetGlobals().cardDetailsWindow);
            window.transform.SetParent(transform, false);
            window.GetComponent<CardDetails>().detailsElements.mode = CardDetailsSharedElements.Mode.CardPackOpening;
            window.GetComponent<CardDetails>().Card = card;
            // The window can close in three ways: its background button, tapToContinue, or the
            // onClose callback registered with ButtonInputManager. Each restores ShouldShowEffects
            // before destroying the window.
            window.GetComponent<Button>().onClick.AddListener (() => { 
                ShouldShowEffects = true;
                Destroy(window) ; 
            });
            window.GetComponent<CardDetails>().tapToContinue.onClick.AddListener (() => {  
                ShouldShowEffects = true;
                Destroy(window) ; 
            });
            ButtonInputManager.Instance.AddUIToClose(window.GetComponent<CardDetails>());
            window.GetComponent<CardDetails>().onClose = () => {
                ShouldShowEffects = true;
                Destroy(window) ; 
            };
        }
}
