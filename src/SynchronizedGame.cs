using System;
using System.Collections.Generic;
using UnityEngine;
using Onboarding;

public class SynchronizedGame : MonoBehaviour, ICombatantActivityManager
{
    public enum State
    {
        Invalid,
        Intro,
        SelectingCards,
        Charging,
        PerformingActions,
        WaitingForDeathAnimations,
        WaitingForCelebrationAnimations,
        CompletionScreen,
        WaitingForReplacement,
    }

    State _CurrentState;
    public State CurrentState
    {
        get
        {
            return _CurrentState;
        }
        private set
        {
            // Turn length is recalculated before the state changes. It therefore reads the lists
            // as they are at the moment of transition, not as the new state will leave them.
            SetDynamicTurnTime();

            // Leaving PerformingActions is the only place, besides BeginRound finding nothing to
            // play, that clears the start-of-round flag. Without this, later actions would still
            // suppress OnActionComplete.
            if ( _CurrentState == State.PerformingActions && _CurrentState != value )
            {
                //when transitioning out of performing actions state clear this special flag
                PerformingStartOfRoundActions = false;
            }
            _CurrentState = value;

        }
    }

    List<SynchronizedGameParticipant> CardPlayList;
    List<SynchronizedGameParticipant> ChargeList;
    List<SynchronizedGameParticipant> PerformActionList;

    TimeCharge Timer;

    // flag for initial attacks to skip charging when the game first starts
    bool NotchAdvanced = false;
    bool PerformingStartOfRoundActions = false;

    public ICardController OnboardingCardController = null;

    void Log(object message)
    {
        APPDebug.Log(APPDebug.Category.Combat, message, this);
    }
    void LogError(object message)
    {
        APPDebug.LogError(APPDebug.Category.Combat, message, this);
    }

    public float RemainingNotchCharge
    {
        get
        {
            if( Timer )
                return -Timer.Value;
            return 0;
        }
    }

    // Use this for initialization
    void Awake()
    {
        CurrentState = State.Invalid;
        CardPlayList = new List<SynchronizedGameParticipant>();
        ChargeList = new List<SynchronizedGameParticipant>();
        PerformActionList = new List<SynchronizedGameParticipant>();

        Timer = GetComponent<TimeCharge>();
        if ( Timer == null )
        {
            Timer = gameObject.AddComponent<TimeCharge>();
            Timer.ChargeCounter.EndValue = Singleton<CardSpeeds>.Instance.SecondsPerNotch;
        }

        OnboardingCardController = Singleton<OnboardingManager>.Instance.GetStep( typeof( ICardController ) ) as ICardController;
    }

    // Initialises the turn list for the round
    public void InitialiseRound()
    {
        CardPlayList.Clear();
        ChargeList.Clear();
        PerformActionList.Clear();

        CurrentState = State.Intro;
        UpdateTurnsUI();
    }

    public void WaitForReplacement()
    {
        CurrentState = State.WaitingForReplacement;
    }

    // Begins the turn
    public void BeginRound()
    {
        Singleton<OnboardingManager>.Instance.SendEvent( "BeginFight" );
        CurrentState = State.SelectingCards;

        //take a copy of our card play list to avoid modification collisions further down during the enumerations below
        const bool enableManualTiming = false;
        // Participants listed here are moved to the front of CardPlayList, and their
        // start-of-round card is auto-played below.
        List<SynchronizedGameParticipant> copyOfCardPlayList = new List<SynchronizedGameParticipant>();

        //any participants with a manual trigger play card (i.e. ground zero shield), apply to participant at start of round
        foreach ( SynchronizedGameParticipant participant in CardPlayList )
        {
            ArchetypeAbilityPlayCard manualTrigger = participant.Combatant.GetComponentInChildren<ArchetypeAbilityPlayCard>();
            if ( manualTrigger )
            {
                // The play card fires at most once per room. It also requires the combatant to
                // have no card in play and an ability level of at least 0.
                if ( manualTrigger.IsAppliedEachRound() && manualTrigger.HasTriggeredForRound( Singleton<DungeonFlow>.Instance.CurrentRoomNumber ) == false )
                {
                    if ( manualTrigger.skipFirstRound == false || Singleton<DungeonFlow>.Instance.CurrentRoomNumber > 0 )
                    {
                        if ( participant.Combatant.CardInPlay == null )
                        {
                            if ( manualTrigger.Ability && manualTrigger.Ability.Level >= 0 )
                            {
                                manualTrigger.TriggerForRound( Singleton<DungeonFlow>.Instance.CurrentRoomNumber );
                                copyOfCardPlayList.Add( participant ); //if we add shield we will want to play it below
                            }
                        }
                    }
                }
            }

            ArchetypeAbilityPassiveBuff[] buffs = participant.Combatant.GetComponentsInChildren<ArchetypeAbilityPassiveBuff>();
            // Buffs are iterated in reverse, so the last child component is applied first.
            for ( var i = buffs.Length - 1; i >= 0; i-- )
            {
                if ( buffs[ i ].HasTriggeredForRound( Singleton<DungeonFlow>.Instance.CurrentRoomNumber ) == false )
                {
                    bool triggerBuff = true;

                    // group rounds basically can only trigger on the first round with them
                    if ( !buffs[ i ].applyEachRound && Singleton<DungeonFlow>.Instance.CurrentRoomNumber > 0 && buffs[ i ].HasTriggeredForRound( 0 ) )
                    {
                        triggerBuff = false;
                    }

                    //only if the ability is skipping the first round
                    if ( buffs[ i ].skipFirstRound && Singleton<DungeonFlow>.Instance.CurrentRoomNumber == 0 )
                    {
                        triggerBuff = false;
                    }

                    if ( triggerBuff )
                    {
                        buffs[ i ].TriggerForRound( Singleton<DungeonFlow>.Instance.CurrentRoomNumber );
                        buffs[ i ].ApplyToTargets();
                    }
                }
            }
        }

        //send any players who we played cards on automatically to the top of the order list, so they attack first
        int shieldIndex = 0;
        // Shield players are moved to the front in the order they were found, starting at index 0.
        foreach ( SynchronizedGameParticipant p in copyOfCardPlayList )
        {
            CardPlayList.Remove( p );
            CardPlayList.Insert( shieldIndex, p );
            shieldIndex++;
        }

        //play any manual trigger cards (i.e. ground zero shield)
        PerformingStartOfRoundActions = true;
        foreach ( SynchronizedGameParticipant player in copyOfCardPlayList )
        {
            ArchetypeAbilityPlayCard manualTrigger = player.Combatant.GetComponentInChildren<ArchetypeAbilityPlayCard>();
            if ( manualTrigger && player.Combatant.CardInPlay == null )
            {
                if ( manualTrigger.Ability && manualTrigger.Ability.Level >= 0 )
                {
                    GameObject newcard = player.Combatant.CreateAndSetUpCard( manualTrigger.Card.gameObject );
                    Card cardComp = newcard.GetComponent<Card>();

                    if ( manualTrigger.Ability )
                    {
                        cardComp.Level = manualTrigger.Ability.Level;

                        //and then tell all the card level up comps to adjust their cached values
                        Component[] lups = cardComp.GetComponents( typeof( ICardLevelUp ) );
                        foreach ( ICardLevelUp lup in lups )
                        {
                            APPDebug.Log("Level up: " + lup);
                            lup.ComputeLevelValues( manualTrigger.Ability.Level );
                        }

                        //set the ability references in the effects we want our card to trigger to point to the ability we're using, otherwise we end up with a null
                        List<CardEffectBase> efs = cardComp.GetEffectsToCast<CardEffectBase>();
                        foreach ( CardEffectBase ef in efs )
                        {
                            ef.Ability = manualTrigger.Ability;
                        }
                    }

                    player.Combatant.UseCard( cardComp, enableManualTiming );
                }
            }
        }

        //reorder the combatants correctly for any stuff initiated by the start of round
        if ( copyOfCardPlayList.Count > 0 )
        {
            SortLists();
            CurrentState = State.PerformingActions;
        }
        else
        {
            PerformingStartOfRoundActions = false;
        }
    }

    public bool IsWaitingToStart()
    {
        return (CurrentState == State.Intro );
    }

    // waits for any death animations
    public void WaitForDeathAnimations()
    {
        CurrentState = State.WaitingForDeathAnimations;

        if ( Game.Instance.BattleProgressUI )
        {
            Game.Instance.BattleProgressUI.SetActive( false );
        }

        //hide cards for any characters being kept alive to celebrate
        if ( Game.Instance.ShouldDoCelebration() )
        {
            var heroes = Singleton<DungeonFlow>.Instance.PlayerTeam.GetPlayerControlledHeroes();
            foreach ( CombatTeamMember hero in heroes )
            {
                if ( hero.Combatant && hero.Combatant.CardUI )
                {
                    hero.Combatant.CardUI.SetTrigger( "Hide" );
                }
            }
        }
    }

    // can be used to count extra time while resurrecting
    public void EndResurrecting()
    {
        CurrentState = State.PerformingActions;
    }

    // Returns true if the game is playing
    public bool IsPlayingRound()
    {
        return (CurrentState == State.SelectingCards || CurrentState == State.Charging || CurrentState == State.PerformingActions);
    }

    public bool ShouldShowCard( int i )
    {
        //early out if the main conditions for showing cards are not met
        if ( !ShouldShowCards() ) return false;

        //next check onboarding rules
        //this is checking onboarding generally and therefore not dependent on the GameManager being active or whether the hand is hidden
        if (OnboardingCardController != null && !OnboardingCardController.CanShowCard(i) )
        {
            return false;
        }

        return true;
    }

    public bool ShouldShowCards()
    {
        //not if we're in action debugger
        if ( ActionDebugger.IsActive() ) return false;

        //this is checking onboarding generally and therefore not dependent on the GameManager being active or whether the hand is hidden
        if (OnboardingCardController != null && !OnboardingCardController.CanShowCards() )
        {
            return false;
        }

        //not if score update on the victory screen has focus
        if ( InfoBoxUI.Instance && InfoBoxUI.Instance.InfoCombatant )
        {
            return false;
        }

        //not if we're about to start a group round and the intro is running
        if ( CurrentState == State.Intro && Singleton<DungeonFlow>.Instance.CurrentRoomNumber <= 0  )
        {
            return false;
        }

        //not if we're about to leave battle and presenting the completion screen (end of level or game over)
        if ( CurrentState == State.CompletionScreen || CurrentState == State.WaitingForCelebrationAnimations || CurrentState == State.WaitingForDeathAnimations )
        {
            return false;
        }

        return true;
    }

    // Waits for any celebration animations
    public void WaitForCelebrationAnimations()
    {
        CurrentState = State.WaitingForCelebrationAnimations;

        if ( Game.Instance.TimeLineUI )
        {
            Game.Instance.TimeLineUI.Clear();
        }
    }

    // Finishes combat
    public void FinishRound()
    {
        CurrentState = State.CompletionScreen;
        if ( !Singleton<DungeonFlow>.Instance.IsLastBattle() )
        {
            //return any cards still in play to the hand
            foreach ( Combatant c in Game.Instance.Combatants )
            {
                if ( c.CardInPlay )
                {
                    c.ReturnInPlayCardToHand();
                }
            }
        }
    }

    public bool IsShowingCompletion()
    {
        return CurrentState == State.CompletionScreen;
    }

    public bool IsWaitingForCelebrationAnimations()
    {
        return CurrentState == State.WaitingForCelebrationAnimations;
    }

    // Adds a participant to the lists
    public void RegisterCombatant(Combatant c)
    {
        SynchronizedGameParticipant participant = new SynchronizedGameParticipant(c);
        // Placement depends on the combatant's situation. Someone holding a card and already fully
        // charged acts. Someone with a card below full charge charges. Anyone without a card picks
        // one.
        if (c.CardInPlay) // participant has a card to play
        {
            if (c.NotchCharge && c.NotchCharge.Value >= 1.0f)
            {
                PerformActionList.Add(participant);
            }
            else
            {
                ChargeList.Add(participant);
            }
        }
        else
        {
            CardPlayList.Add(participant);
        }
    }

    // Calculates the turn order for all the lists
    public void CalculateTurnOrder()
    {
        foreach (SynchronizedGameParticipant p in CardPlayList)
        {
            Game.Instance.GetTurnOrder(p.Combatant, ref p.ActionOrder, ref p.CardPlayOrder);
        }
        foreach (SynchronizedGameParticipant p in PerformActionList)
        {
            Game.Instance.GetTurnOrder(p.Combatant, ref p.ActionOrder, ref p.CardPlayOrder);
        }
        foreach (SynchronizedGameParticipant p in ChargeList)
        {
            Game.Instance.GetTurnOrder(p.Combatant, ref p.ActionOrder, ref p.CardPlayOrder);
        }

        SortLists();
    }

    SynchronizedGameParticipant FindParticpant(Combatant c)
    {
        foreach (SynchronizedGameParticipant p in CardPlayList)
        {
            if (p.Combatant == c)
            {
                return p;
            }
        }
        foreach (SynchronizedGameParticipant p in PerformActionList)
        {
            if (p.Combatant == c)
            {
                return p;
            }
        }
        foreach (SynchronizedGameParticipant p in ChargeList)
        {
            if (p.Combatant == c)
            {
                return p;
            }
        }
        return null;
    }

    // Removes a combatant from the game play lists
    public void RemoveCombatant(Combatant c)
    {
        if (Game.Instance.TimeLineUI)
        {
            SynchronizedGameParticipant p = FindParticpant(c);
            if (p != null)
            {
                Game.Instance.TimeLineUI.KillItem(p);
            }
        }

        CardPlayList.RemoveAll(x => x.Combatant == c);
        PerformActionList.RemoveAll(x => x.Combatant == c);
        ChargeList.RemoveAll(x => x.Combatant == c);
    }

    // Sorts the lists
    public void SortLists()
    { 
        CardPlayList.Sort((x, y) => { return x.ComparePlayOrder(y); });
        PerformActionList.Sort((x, y) => { return x.CompareActionOrder(y); });
        ChargeList.Sort((x, y) => { return x.CompareChargeOrder(y); });
    }

    // Prints debug information
    public void PrintState()
    {
        Log("===============================================");
        Log("================= To Play ====================");

        foreach (SynchronizedGameParticipant p in CardPlayList)
        {
            Log(string.Format("{0}: [{1} - {2}]", p.Combatant, p.CardPlayOrder, p.ActionOrder));
        }

        Log("============ To Perform Action ===============");

        foreach (SynchronizedGameParticipant p in PerformActionList)
        {
            Log(string.Format("{0}: [{1} - {2}]", p.Combatant, p.CardPlayOrder, p.ActionOrder));
        }

        Log("================= Charging ====================");

        foreach (SynchronizedGameParticipant p in ChargeList)
        {
            Log(string.Format("{0}: [{1} - {2}]", p.Combatant, p.CardPlayOrder, p.ActionOrder));
        }

        Log("===============================================");
    }

    public void OnCombatantReady( Combatant c)
    {
        if( CurrentState == State.PerformingActions )
        {
            if( (PerformActionList.Count > 0) && (PerformActionList[ 0 ].Combatant == c) )
            {
                Singleton<OnboardingManager>.Instance.SendEvent( "AttackFinished" );

                //ignore the message when game debugger is active, because it does a lot of performances of actions
                if (ActionDebugger.IsActive() == false )
                {
                    //when we are doing start of round effects, we do not want to send the completion message, because then anything which auto countered would think we were actually performing actions
                    //there is nothing which requires this message specifically during the start of round effects (other than a hack for the trigger which happens after the health is set next to the tendency slider which can get missed out if this message is sent during start of round stuff)
                    if ( PerformingStartOfRoundActions == false )
                    {
                        foreach ( Combatant combatant in Game.Instance.Combatants )
                        {
                            //let all combatants know they attack has finished
                            combatant.BroadcastMessage( "OnActionComplete", c, SendMessageOptions.DontRequireReceiver );
                        }
                    }
                }

                // The combatant who finished acting goes back to the card play queue. The re-sort
                // places them by play order.
                SynchronizedGameParticipant synchronised = PerformActionList[ 0 ];

                PerformActionList.Remove( synchronised );
                CardPlayList.Add( synchronised );
                SortLists();

                //check to see if anyone else has an action left, if not start charging
                bool hasAction = false;
                // Charging starts only if the combatant has no further queued action. EndValue 1
                // marks them as needing a full charge.
                foreach ( var p in PerformActionList )
                {
                    if ( p.Combatant == c )
                    {
                        hasAction = true;
                    }
                }

                //start charging while our card is selected
                if ( !hasAction && synchronised.Combatant.NotchCharge )
                {
                    synchronised.Combatant.NotchCharge.EndValue = 1.0f;
                }

                // Clear timeline
                if ( Game.Instance.TimeLineUI )
                {
                    Game.Instance.TimeLineUI.KillItem( synchronised );
                }
            }
			else
			{
				LogError("Action completion is being reported out of turn");
			}
		}
		else
		{
			LogError("Combatant is ready but game is in wrong state");
		}
    }

    // returns the combatant which should perform the next action
    public Combatant GetCombatantPerformingAction()
    {
        if( (CurrentState == State.PerformingActions) && (PerformActionList.Count > 0) )
        {
            return PerformActionList[ 0 ].Combatant;
        }
        return null;
    }

    // Returns the combatant which should play his card
    public Combatant GetCombatantReadyToPlayCard()
    {
        if( CurrentState == State.SelectingCards && (CardPlayList.Count > 0) )
        {
            return CardPlayList[ 0 ].Combatant;
        }
        return null;
    }

    public bool IsCombatantReadyToPlayCard(Combatant c, bool wait_for_camera = false)
    {
        if ( OnboardingCardController != null && !OnboardingCardController.CanShowCards() )
        {
            return false;
        }

        if ( wait_for_camera && Game.Instance && Game.Instance.MainCamera )
        {
            //we've been asked to check that the camera has returned to the neutral view before saying a combatant is ready
            GameCamera gc = Game.Instance.MainCamera.GetComponent<GameCamera>();
            if ( gc && !gc.IsReadyForPlayCard() )
            {
                //camera is not ready
                return false;
            }
        }

        if ( CurrentState == State.SelectingCards && (CardPlayList.Count > 0) && CardPlayList[0].Combatant == c)
        {
            // The onboarding event fires only for faction 0 and is sent on every call that returns
            // true.
            if (CardPlayList[0].Combatant.Faction == 0)
            {
                Singleton<OnboardingManager>.Instance.SendEvent("ReadyToPlayCard");
            }
            return true;
        }
        return false;
    }

    public bool IsFactionReadyToPlayCard(int faction)
    {
        if (CurrentState == State.SelectingCards && (CardPlayList.Count > 0) && CardPlayList[0].Combatant.Faction == faction)
        {
            return true;
        }
        return false;
    }

    // Returns true if the given combatant is waiting to play a card and another team mate is the one who can select
    public bool IsTeamMatePlayingCard(Combatant c)
    {
        if (CurrentState == State.SelectingCards && (CardPlayList.Count > 0) && CardPlayList[0].Combatant != c && CardPlayList[0].Combatant.Faction == c.Faction)
        {
            return true;
        }
        return false;
    }

    // returns the number of combatants of faction who are ready to play cards
    public int GetNumberOfCombatantsReadyToPlayCards(int faction)
    {
        int combatants = 0;
        if (CurrentState == State.SelectingCards)
        {
            foreach (SynchronizedGameParticipant p in CardPlayList)
            {
                if (p.Combatant.Faction == faction)
                {
                    combatants++;
                }
            }

            return combatants;
        }

        return combatants;
    }

    // this will return true when a CardHand trigger animator parameter should be tripped for this combatant, not just anytime it is a combatants turn to play a card (e.g. not for team mates who aren't ai)
    public bool IsAllyWhoseHandShouldBeShown( Combatant c )
    {
        // get the faction id
        int faction = c.Faction;

        // GATHER UP ALL OF THE COMBATTANTS WHO WANT TO SHOW THEIR HAND

        var allcombatants = new List< SynchronizedGameParticipant >();
        allcombatants.AddRange( PerformActionList );
        allcombatants.AddRange( CardPlayList );
        allcombatants.AddRange( ChargeList );

        // When any combatant wants to show a deck effect, only those combatants can be picked.
        // Otherwise the first of the faction in list order is chosen.
        var cardentries = allcombatants.FindAll( x => ( x.Combatant.CardUI && x.Combatant.CardUI.WantsToShowDeckEffect() == true ) );



        //GIVE PRIORITY TO CARD ENTRIES
        foreach ( SynchronizedGameParticipant p in allcombatants )
        {
            if ( p.Combatant.Faction == faction )
            {
                if( cardentries.Count == 0 )
                {
                    //YES - He's the first combatant we found from our faction (because there are no cards) so let's use him
                    return ( p.Combatant == c );
                }
                else
                {
                    //NO - we've found a faction card so we must be one of them to be returned true (we're the fastest actor)
                    var result = cardentries.Find( x => ( x.Combatant == c ) );
                    return ( result != null );
                }
            }
        }

        return false;
    }

    public bool IsCombatantPerformingAction(Combatant c)
    {
        if( ( CurrentState == State.PerformingActions ) && ( PerformActionList.Count > 0 ) && ( PerformActionList[ 0 ].Combatant == c ) )
        {
            return true;
        }
        return false;
    }

    // Called by a player when they have selected a card
    public void OnCombatantPlayed(Combatant c)
    {
        if( CurrentState != State.SelectingCards  ) LogError( "Playing cards when game is in the wrong state" );

        //while action debugger is playing just play cards on characters it is asking us to - it decides priority
        if (ActionDebugger.IsActive())
        {
            if( CardPlayList.Count > 0 )
            {
                SynchronizedGameParticipant currentActor = null;
                foreach( SynchronizedGameParticipant participant in CardPlayList )
                {
                    if( participant.Combatant == c )
                    {
                        currentActor = participant;
                    }
                }

                if( currentActor != null )
                {
                    CardPlayList.Remove( currentActor );

                    NotchCharge nc = c.NotchCharge;
                    // This mirrors the normal path, but matches the combatant anywhere in the
                    // list, because the debugger decides the order.
                    if( ( nc ) && ( nc.EndValue == 0.0f ) )
                    {
                        //NotchCharge can be null for ground zero deck skill action
                        PerformActionList.Add( currentActor );
                    }
                    else
                    {
                        ChargeList.Add( currentActor );
                    }
                }
            }
            return;
        }
        //end action debugger testing

        if( (CardPlayList.Count > 0) && (CardPlayList[ 0 ].Combatant == c) )
        {
            SynchronizedGameParticipant synchronised = CardPlayList[ 0 ];
            CardPlayList.Remove( synchronised );

            // Add to timeline
            if ( Game.Instance.TimeLineUI )
            {
                if ( c.IsPlayerControlled() )
                {
                    Game.Instance.TimeLineUI.FinalisePreview( c );
                }
                else
                {
                    Game.Instance.TimeLineUI.AddItem( synchronised, false );
                }
            }

            //NotchCharge can be null for ground zero deck skill action
            if ( c.NotchCharge && c.NotchCharge.EndValue == 0.0f )
            {
                PerformActionList.Add( synchronised );
            }
            else
            {
                ChargeList.Add( synchronised );
            }

            // The camera moves on to the next picker as soon as this one has played.
            if ( CardPlayList.Count > 0 )
            {
                LookAtTarget = CardPlayList[ 0 ].Combatant.Performer.GetAttachment( AttachmentPoint.ProjectileTarget );
            }
        }
        else
        {
            LogError("Combatant playing when its not thier turn - how did that happen?");
        }
    }

    public float GetCombatantCharge(Combatant c)
    {
        if( c.NotchCharge )
        {
            NotchCharge charger = ( c.FrozenCharge == null ) ? c.NotchCharge : c.FrozenCharge;
            // Displayed charge is the stored notch value plus how far the current turn timer has
            // run, as a fraction of that charger's counter. With a value of 0.5, a timer at 1 and
            // an EndValue of 4, the result is 0.75. A frozen combatant reads from its FrozenCharge
            // instead.
            return charger.Value + Timer.Value / charger.ChargeCounter.EndValue;
        }
        return 0;
    }

    public bool CanCombatantCharge(Combatant c)
    {
        if (CurrentState == State.Charging)
        {
            foreach (var p in ChargeList)
            {
                if (p.Combatant == c)
                {
                    return true;
                }
            }
        }
        return false;
    }

    public bool IsInCardChargingPhase()
    {
        return (CurrentState == State.Charging);
    }

    // ICombatantActivityManager
    public void Reset()
    {
    }

    public int GetActiveCombatants()
    {
        return 0;
    }

    Transform _LookAtTarget;
    public Transform LookAtTarget
    {
        get { return _LookAtTarget; }
        set
        {
            // The camera is retargeted only on change. Null returns the camera to the neutral view
            // with its own timing.
            if (_LookAtTarget != value)
            {
                _LookAtTarget = value;
                GameCamera gc = Game.Instance.MainCamera.GetComponent<GameCamera>();
                if (gc)
                {
                    if (_LookAtTarget != null)
                    {
                        gc.LookAt( _LookAtTarget, gc.TimeToLookAtCharacter );
                    }
                    else
                    {
                        gc.LookAt( _LookAtTarget, gc.TimeToLookAtNeutral );
                    }
                }
            }
        }
    }
    public void SetLookAtTarget( Transform t, float time )
    {
        if (_LookAtTarget != t)
        {
            _LookAtTarget = t;
            GameCamera gc = Game.Instance.MainCamera.GetComponent<GameCamera>();
            if (gc)
            {
                gc.LookAt( t, time );
            }
        }
    }

    void Update()
    {
        // The timer only accumulates while charging. Zeroing it every frame in any other state
        // keeps GetCombatantCharge from adding stale progress.
        if ( CurrentState != State.Charging && Timer )
        {
            Timer.Value = 0.0f;
        }

        if( Game.Instance )
        {
            if( Game.Instance.TurnsFill )
            {
                // RemainingNotchCharge already negates Timer.Value, so negating it again yields
                // the timer progress. The fill therefore runs from 1 down to 0 while the outline
                // fills the remainder. For example, a timer at 0.25 gives a fill of 0.75 and an
                // outline of 0.25.
                float fillAmount = -Game.Instance.GameManager.RemainingNotchCharge;
                fillAmount = 1.0f - fillAmount;
                Game.Instance.TurnsFill.fillAmount = fillAmount;
                Game.Instance.TurnsFillOutline.fillAmount = 1.0f - fillAmount;
            }
        }

        switch( CurrentState )
        {
        case State.SelectingCards:
        {
            // This flag is never set here, so the phase checks below always run, even on a frame
            // that just auto-played a card.
            bool playPassiveCardsFirst = false;
            foreach ( SynchronizedGameParticipant p in CardPlayList )
            {
                ArchetypeAbilityPlayCard c = null;
                if( p.Combatant )
                {
                    ArchetypeAbilityPlayCard[] cardComponents = p.Combatant.GetComponentsInChildren<ArchetypeAbilityPlayCard>();
                    foreach (ArchetypeAbilityPlayCard cc in cardComponents)
                    {
                        // Only abilities with a level of at least 0, the OnAllyDead condition and
                        // a set target qualify. One card per frame is played, then the loop
                        // breaks.
                        if( cc.Ability && ( cc.Ability.Level >= 0 ) && ( cc.playCondition == ArchetypeAbilityPlayCard.EPlayCondition.OnAllyDead ) && ( cc.target != null ) )
                        {
                            c = cc;
                            break;
                        }
                    }
                }

                if (c)
                {
                    // card to play
                    GameObject newcard = p.Combatant.CreateAndSetUpCard( c.Card.gameObject );
                    Card cardComp = newcard.GetComponent< Card >();

                    // set the ability level before we trigger the card
                    if( c.Ability )
                    {
                        cardComp.Level = c.Ability.Level;

                        //and then tell all the card level up comps to adjust their cached values
                        Component[] lups = cardComp.GetComponents( typeof( ICardLevelUp ) );
                        foreach( ICardLevelUp lup in lups )
                        {
                            APPDebug.Log("Level up: " + lup);
                            lup.ComputeLevelValues( c.Ability.Level );
                        }
                    }

                    //explicitly set our target as the resurrect ability does no automatic target determination or anything
                    p.Combatant.TargetCombatant = c.target;

                    //we want to stay at front of the card play list until we've played all of our passive cards
                    CardPlayList.Remove( p );
                    CardPlayList.Insert( 0, p );

                    //use facedown means we don't want the cards to cascade down the horizontal line
                    p.Combatant.UseCard( cardComp, false );
                    // The play component is destroyed once used, so the same revive card is not
                    // created again on the next frame.
                    Destroy( c );

                    break;
                }
            }

            if (playPassiveCardsFirst == false)
            {
                // An empty CardPlayList ends selection. Queued actions take priority over
                // charging, and the timer restarts when charging begins.
                if (CardPlayList.Count == 0)
                {
                    if (PerformActionList.Count > 0)
                    {
                        CurrentState = State.PerformingActions;
                    }
                    else
                    {
                        CurrentState = State.Charging;
                        Timer.Value = 0.0f;
                    }
                    SortLists();
                }
                else if (CardPlayList[0].Combatant.CardUI && CardPlayList[0].Combatant.CardUI.DraggedCard != null) // target can be null for weapons targeting themselves
                {
                    GameCamera gc = Game.Instance.MainCamera.GetComponent<GameCamera>();
                    if (gc)
                    {
                        SetLookAtTarget( null, gc.TimeToLookAtNeutralWhenDragging );
                    }
                }
                else if (CardPlayList[0].Combatant && CardPlayList[0].Combatant.Performer)
                {
                    LookAtTarget = CardPlayList[ 0 ].Combatant.Performer.GetAttachment( AttachmentPoint.ProjectileTarget );
                }
            }
        }
        break;

        case State.Charging:
        {
            break;
        }

        case State.PerformingActions:
        {
            if (PerformActionList.Count > 0)
            {
                SynchronizedGameParticipant actieParticipant = PerformActionList[ 0 ];
                if( actieParticipant != null && actieParticipant.Combatant && actieParticipant.Combatant.Performer )
                {
                    LookAtTarget = actieParticipant.Combatant.Performer.GetAttachment( AttachmentPoint.ProjectileTarget );
                }

                if (ActionDebugger.IsActive())
                {
                    if ( actieParticipant.Combatant.CardInPlay == null )
                    {
                        //if you've played a card with action debugger - we need to remove you from the performing actions list, so we don't get endless attacks
                        PerformActionList.Remove( actieParticipant );
                        CardPlayList.Add( actieParticipant );
                        SortLists();
                    }
                    else if (actieParticipant.Combatant && !actieParticipant.Combatant.PerformingCardAction )
                    {
                        GameCamera gc = Game.Instance.MainCamera.GetComponent<GameCamera>();
                        if ( gc && gc.IsReadyForAction() )
                        {
                            actieParticipant.Combatant.PerformCardAction();
                        }
                    }
                }
                else
                {
                        GameCamera gc = Game.Instance.MainCamera.GetComponent<GameCamera>();
                        // Actions start only when the camera has finished moving and the combatant
                        // is not already mid-action. Without this check, PerformCardAction would
                        // be called every frame.
                        if( gc && gc.IsReadyForAction() && actieParticipant.Combatant && !actieParticipant.Combatant.PerformingCardAction )
                        {
                            // A combatant whose charge dropped below full while queued, or who is
                            // frozen, goes back to charging instead of acting. The
                            // PerformActionList head therefore always has someone who can act.
                            if ( actieParticipant.Combatant.NotchCharge.Value < 1.0f )
                            {
                                PerformActionList.Remove( actieParticipant );
                                ChargeList.Add( actieParticipant );
                            }
                            else if ( IsFrozen( actieParticipant.Combatant ) )
                            {
                                PerformActionList.Remove( actieParticipant );
                                ChargeList.Add( actieParticipant );
                            }
                            else
                            {
                                //run our onboarding logic, to hold back any enemies who want to attack before the opening conditions are met
                                bool allowAction = true;
                                // Enemies, faction 1, are held at the head of the queue until the
                                // onboarding step completes. Everyone behind them waits too.
                                if ( actieParticipant.Combatant.Faction == 1 && !Singleton<OnboardingManager>.Instance.HasCompleted( "EnemyReadyToAttack" ) )
                                {
                                    allowAction = false;
                                }

                                if (allowAction)
                                {
                                    actieParticipant.Combatant.PerformCardAction();
                                }
                            }
                    }
                }
            }
            else
            {
                List<SynchronizedGameParticipant> charged = new List<SynchronizedGameParticipant>();
                List<SynchronizedGameParticipant> frozen = new List<SynchronizedGameParticipant>();

                if (ActionDebugger.IsActive() == false)
                {
                    // Activated any charged participants
                    foreach (SynchronizedGameParticipant p in ChargeList)
                    {
                        if (IsFrozen( p.Combatant ))
                        {
                            frozen.Add( p );
                        }
                        else if (p.Combatant.NotchCharge && p.Combatant.NotchCharge.Value >= 1.0f)
                        {
                            charged.Add(p);
                        }
                    }
                }

                if (charged.Count > 0)
                {
                    foreach (SynchronizedGameParticipant p in charged)
                    {
                        ChargeList.Remove(p);
                        PerformActionList.Add(p);
                    }
                    CurrentState = State.PerformingActions;
                    SortLists();
                }
                else
                {
                    // go back to selecting cards if there is anyone left to play
                    if (NotchAdvanced)
                    {
                        if (Singleton<DungeonFlow>.Instance)
                        {
                            UpdateTurnsUI();
                            AdvanceNotches();
                        }
                        NotchAdvanced = false;
                    }

                    //if we're in here and we have charged players, and they haven't gone into action skip
                    //then it's because they are players we have unfrozen box ahead of the main turn list
                    charged.Clear();
                    if ( ActionDebugger.IsActive() == false)
                    {
                        // Frozen participants were collected before this pass. Any that have since
                        // thawed and are full get queued ahead of returning to card selection.
                        foreach ( SynchronizedGameParticipant p in frozen )
                        {
                            if ( !IsFrozen( p.Combatant ) && p.Combatant.NotchCharge && p.Combatant.NotchCharge.Value >= 1.0f )
                            {
                                charged.Add( p );
                            }
                        }
                    }

                    if ( charged.Count > 0 )
                    {
                        foreach ( SynchronizedGameParticipant p in charged )
                        {
                            ChargeList.Remove( p );
                            PerformActionList.Add( p );
                        }
                        CurrentState = State.PerformingActions;
                        SortLists();
                    }
                    else
                    {
                        // Nobody is ready to act, so selection reopens. Card players go first,
                        // then the game falls back to Charging once CardPlayList is empty.
                        CurrentState = State.SelectingCards;
                        SortLists();
                    }
                }
            }
        }
        break;
        }
    }

    // Returns true if the combatant is frozen
    bool IsFrozen(Combatant c)
    {
        if (!c)
            return false;

        // Frozen means a FrozenCharge exists and has not yet refilled to 1.
        if (c.FrozenCharge != null && c.FrozenCharge.Value < 1.0f)
            return true;

        return false;
    }

    void AdvanceNotches()
    {
        foreach( SynchronizedGameParticipant p in ChargeList )
        {
            p.Combatant.SendMessageToActiveEffects( "AdvanceNotches" );
        }
        foreach (SynchronizedGameParticipant p in CardPlayList)
        {
            p.Combatant.SendMessageToActiveEffects( "AdvanceNotches" );
        }
    }
    void UpdateTurnsUI()
    {
        if ( Singleton<DungeonFlow>.Instance && Game.Instance && Game.Instance.CurrentTurnText )
        {
            Game.Instance.CurrentTurnText.text = string.Format( "HUD_TURN".Localise(), Singleton< DungeonFlow >.Instance.CurrentTurn );
        }
    }

    public void OnFullyCharged( Charge charge )
    {
        // Full-charge callbacks outside the Charging phase are ignored entirely. That means no
        // charge advance, no turn increment and no crescendo update.
        if( CurrentState == State.Charging )
        {
            //update our charge states
            foreach( SynchronizedGameParticipant p in ChargeList )
            {
                //We do not want to recharge frozen combatants
                if (IsFrozen( p.Combatant ))
                    continue;

                if ( p.Combatant.NotchCharge )
                {
                    bool doCharge = true;
                    // The action debugger can hold individual combatants at their current charge
                    // while the others advance.
                    if (ActionDebugger.IsActive())
                    {
                        //if the action debugger is configured to prevent charging on this combatant, don't charge
                        if (ActionDebugger.Instance.PreventCharging( p.Combatant ) )
                            doCharge = false;
                    }

                    if( doCharge )
                        p.Combatant.NotchCharge.Advance();
                }
            }

            //sync any who have reached 100% to now see if anyone's ready to go into perform action
            List< SynchronizedGameParticipant > newPerformActionList = new List< SynchronizedGameParticipant >();
            // This runs after all charges advance, so a combatant who reaches 1.0 on this tick
            // moves to act in the same tick. Frozen combatants are skipped even when full, and
            // they stay in ChargeList.
            foreach( SynchronizedGameParticipant synchronised in ChargeList )
            {
                //We do not want to recharge frozen combatants
                if (IsFrozen( synchronised.Combatant ))
                    continue;

                if ( synchronised.Combatant.NotchCharge && synchronised.Combatant.NotchCharge.Value >= 1.0f )
                {
                    newPerformActionList.Add( synchronised );
                }
            }

            // increment the turn counter
            Singleton<DungeonFlow>.Instance.CurrentTurn++;

            UpdateTurnsUI();

            Singleton<BragManager>.Instance.OnTurnsElapsed( Singleton<DungeonFlow>.Instance.CurrentTurn );

            // Update Crescendo
            if ( Singleton<BattleCrescendoManager>.Instance.IsValidGameMode( Singleton<DungeonFlow>.Instance.GameMode ) )
            {
                // Get the ability level for this turn
                List< Combatant > combatants = Game.Instance.Combatants;
                for ( int iIndex = 0; iIndex < combatants.Count; iIndex++ )
                {
                    Combatant combatant = combatants[ iIndex ];

                    if ( combatant.CrescendoAbility != null && combatant.CrescendoBuff != null)
                    {
                        // Every eligible combatant gets the same level, taken from the current
                        // turn. The call is repeated per combatant but returns the turn-wide
                        // value.
                        int abilityLevel = Singleton< BattleCrescendoManager >.Instance.GetAbilityLevelForCurrentTurn();

                        // Ensure the percentage value is 0 so it doesn't compound
                        combatant.CrescendoBuff.PercentageValue = 0.0f;

                        // Update the value
                        combatant.CrescendoAbility.Level = abilityLevel;
                        combatant.CrescendoBuff.ComputeLevelValues( abilityLevel );

                        // Refresh the card values
                        combatant.RefreshCardValues = true;
                    }
                }
            }

            // Setting NotchAdvanced defers AdvanceNotches until the action queue drains in Update.
            // When nobody is ready, notches advance immediately instead, so each turn advances
            // them exactly once.
            if( newPerformActionList.Count > 0 )
            {
                NotchAdvanced = true;

                //advance spot in turn order, ready to perform actions
                foreach( var p in newPerformActionList )
                {
                    ChargeList.Remove( p );
                    PerformActionList.Add( p );
                }

                CurrentState = State.PerformingActions;
                SortLists();
            }
            else
            {
                if( Singleton<DungeonFlow>.Instance )
                {
                    AdvanceNotches();
                }
                SetDynamicTurnTime();
            }

            // The timer restarts only after the state changes, so the next cycle starts from zero.
            Timer.Value = 0.0f;
        }
    }
    void SetDynamicTurnTime()
    {
        if( Timer != null )
        {
            float speedup = GetTurnChargeSpeed();

            // Turn length shrinks from SecondsPerNotch down to 30% of it as speedup rises. With
            // 2.0 seconds per notch and speedup 0.6, the turn takes 2.0 + (0.6 - 2.0) * 0.6 = 1.16
            // seconds. Speedup 0 keeps the full 2.0 seconds.
            Timer.ChargeCounter.EndValue = Mathf.Lerp( 
                    Singleton< CardSpeeds >.Instance.SecondsPerNotch, 
                    Singleton< CardSpeeds >.Instance.SecondsPerNotch * 0.3f, 
                    speedup );
        }
    }

    public float GetTurnChargeSpeed()
    {
        if( (PerformActionList != null) && (CardPlayList != null ) && (ChargeList != null ) && (Timer != null ) )
        {
            // Anyone picking a card or acting pins the speedup at zero, so turns only shorten
            // while everybody is charging.
            if( ( PerformActionList.Count > 0 ) || ( CardPlayList.Count > 0 ) )
            {
                return 0.0f;
            }

            // Five notches is the scale ceiling. The closest charger sets max, so one combatant
            // two notches from full gives 2 / 5 = 0.4 speedup. An empty ChargeList leaves max at 5
            // and gives full speedup.
            int max = 5;
            foreach( var p in ChargeList )
            {
                int chargenum = 0;
                int chargeden = 0;
                p.Combatant.GetChargeNotches( ref chargenum, ref chargeden );

                // This is the number of notches still to charge. A negative value goes straight
                // into the Lerp in SetDynamicTurnTime, and Mathf.Lerp clamps it to zero, so the
                // turn keeps full length.
                int rem = ( chargenum - chargeden );
                if( rem < max )
                {
                    max = rem;
                }
            }

            return ( (float)max / (float)5 );
        }
        return 0.0f;
    }

    public void DebugPlayCard( Combatant combatant, Card card )
    {
        bool play = false;

        if( CurrentState == State.SelectingCards )
        {
            play = true;
        }
        else if( CurrentState == State.Charging )
        {
            play = true;
            foreach( var p in ChargeList )
            {
                // While charging, a debug card plays only if the debugger prevents charging for
                // every charger.
                if( !ActionDebugger.Instance.PreventCharging( p.Combatant ) )
                {
                    play = false;
                }
            }

            if( play == true )
            {
                CurrentState = State.SelectingCards;
            }
        }

        if( play == true )
        {
            combatant.UseCard( card );

            // After the debug play, the state goes back to Charging if anyone is charging.
            // Otherwise it moves on to acting.
            if( ChargeList.Count > 0 )
            {
                CurrentState = State.Charging;
            }
            else
            {
                CurrentState = State.PerformingActions;
            }
        }
    }

    public void PreviewCardTiming( Combatant c )
    {
        SynchronizedGameParticipant pt = null;
        foreach (SynchronizedGameParticipant p in CardPlayList)
        {
            if (p.Combatant == c)
            {
                pt = p;
            }
        }
        if (pt != null && Game.Instance.TimeLineUI)
        {
            Game.Instance.TimeLineUI.AddItem( pt, true );
        }
    }

    public bool HasRunOutOfTurns()
    {
        return false;
    }
}
