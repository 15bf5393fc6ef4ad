/*
 * Drives the team-selection screen: a scrollable row of team slots plus a collection of hero cards
 * that the player taps or drags into those slots before a battle. Show resets the window for a
 * game mode, filters the offered archetypes, and calls Initialise to rebuild both lists and load
 * any saved order. UpdateTeamList then redraws the slots and cards after each change to the team.
 * While a drag is in progress, edits go to PreviewTeam, a scratch copy of SelectedTeam, and
 * CommitPreviewTeam copies it back. Update and LateUpdate poll every frame to drive the battle
 * button, cooldown overlays, panel tweens and the visibility rules registered in Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

#region Serialized Classes
/// <summary>
/// Owns two parallel slot lists, SelectedTeam and PreviewTeam, both sized to the maximum team size
/// by Initialise, plus the collection items, whose indices line up with Archetypes. Most methods
/// index these lists together and assume Initialise has already run.
/// </summary>
public class TeamOrderWindow : MonoBehaviour
{
    #region Properties

    public GameObject CollectionItemPrefab;
    public GameObject TeamItemPrefab;
    public TextMeshProUGUI InfoText;

    public GameObject InfoPanel;

    public Button EditTeamButton;

    public GameObject CollectionPanel;
    public GameObject CollectionList;
    public GameObject TeamList;

    public Button toggleShowCollectionButton;
    public GameObject collectionButtonUpArrow;
    public GameObject collectionButtonDownArrow;
    public TextMeshProUGUI collectionButtonText;
    public GameObject elementWheel;

    /// <summary>
    /// Built by Initialise in the same order as Archetypes, so CollectionItems[i] displays
    /// Archetypes[i].
    /// </summary>
    private List<HeroCollectionItem> CollectionItems;
    /// <summary>
    /// One entry per team slot; entry i shows SelectedTeam[i], or PreviewTeam[i] while a drag is in
    /// progress.
    /// </summary>
    private List<NewHeroTeamItem> TeamItems;

    public RectTransform MaskRect;
    public RectTransform TeamRect;
    public ScrollRect TeamScroll;

    /// <summary>
    /// The heroes offered for the current Show, kept in ArchetypeManager order rather than in the
    /// order passed to Show.
    /// </summary>
    [HideInInspector]
    public List<Archetype> Archetypes;

    /// <summary>
    /// One entry per slot. A null entry means an empty slot, and so does a TeamMember whose
    /// Archetype is null, as loaded from a saved order, for HasCompleteTeam and IsTeamSlotFilled.
    /// </summary>
    [HideInInspector]
    public List<TeamMember> SelectedTeam;

    /// <summary>
    /// Scratch copy of the team that is edited during a drag and has the same length as
    /// SelectedTeam; nothing in it reaches SelectedTeam until CommitPreviewTeam runs.
    /// </summary>
    [HideInInspector]
    public List<Archetype> PreviewTeam;   

    private ActivationController Activation;

    private bool displaying;
    /// <summary>
    /// Reports false whenever the Pit leaderboard is up, even while the window is logically open.
    /// </summary>
    public bool Displaying
    {
        get
        {
            if (Singleton<PitUI>.Instance && Singleton<PitUI>.Instance.showLeaderboard)
            {
                return false;
            }
            return displaying;
        }
    }

    /// <summary>
    /// Set only by Show, when a Catacombs attempt supplies a fixed party.
    /// </summary>
    private bool TeamLocked;

    private Button EnterBattleButton;

    private DungeonFlow.EGameMode gameMode;
    public DungeonFlow.EGameMode GameMode {
        get { return gameMode; }
    }

    private bool showCollection;

    private Quest.PartyRequirement Restriction;
    /// <summary>
    /// For the ArchetypeElement restriction, an archetype must carry every element in this list to
    /// pass.
    /// </summary>
    private List<Card.ECardElement> ElementRestrictions = new List<Card.ECardElement>();
    private Archetype ArchetypeRestriction;
    #endregion

    /// <summary>
    /// Flips whether the collection is shown in preview mode and relabels the toggle button; the
    /// actual slide happens in Update through ShouldShowHeroCollection.
    /// </summary>
    public void ToggleShowCollection()
    {
        showCollection = !showCollection;
        collectionButtonText.text = showCollection ? "MB_CLOSE".Localise() : "FE_SHOW_HEROES".Localise();
    }

    void Start() {
        // Each registered object is paired with a predicate. Activation.Update, called from
        // LateUpdate, re-evaluates these predicates, so the objects follow the window's state
        // without explicit show or hide calls.
        Activation = new ActivationController();
        Activation.Add(EditTeamButton.gameObject, () => AllowEditingTeam() && !EditingTeam);
        Activation.Add(InfoPanel.gameObject, () => AllowEditingTeam() && EditingTeam);
        if (CollectionPanel) {
            Activation.Add(CollectionPanel.gameObject, () => IsHeroCollectionActive(), false);
        }
        Activation.Add(toggleShowCollectionButton.gameObject, () => PreviewMode);
        Activation.Add(collectionButtonUpArrow, () => { return !showCollection; });
        Activation.Add(collectionButtonDownArrow, () => { return showCollection; });
        // The team mask is hidden in Pit preview mode, which leaves only the collection toggle on
        // screen there.
        Activation.Add(MaskRect.gameObject, () => { return !PreviewMode; });

        // Clearing first drops any listeners wired elsewhere, so one click flips EditingTeam
        // exactly once. That flip swaps the edit button for the info panel through the predicates
        // above.
        EditTeamButton.onClick.RemoveAllListeners();
        EditTeamButton.onClick.AddListener(() => {
            EditingTeam = !EditingTeam;
        });

        
    }

    /// <summary>
    /// Resets to no restriction but does not redraw the cards; the next UpdateTeamList picks the
    /// change up. ArchetypeRestriction keeps its value, and it is read only under
    /// SpecificArchetype.
    /// </summary>
    public void ClearPartyRestriction()
    {
        Restriction = Quest.PartyRequirement.None;
        ElementRestrictions = new List<Card.ECardElement>();
    }

    /// <summary>
    /// Each overload stores the restriction and redraws at once, so it needs the lists that Show
    /// and Initialise build.
    /// </summary>
    public void SetPartyRestriction(Quest.PartyRequirement restriction, Archetype archetypeRestriction)
    {
        Restriction = restriction;
        ArchetypeRestriction = archetypeRestriction;
        UpdateTeamList();
    }

    public void SetPartyRestriction(Quest.PartyRequirement restriction, Card.ECardElement elementRestrictions)
    {
        Restriction = restriction;
        ElementRestrictions = new List<Card.ECardElement>() { elementRestrictions };
        UpdateTeamList();
    }

    /// <summary>
    /// The list is kept by reference, so later changes the caller makes to it also change what the
    /// restriction requires.
    /// </summary>
    public void SetPartyRestriction(Quest.PartyRequirement restriction, List<Card.ECardElement> elementRestrictions)
    {
        Restriction = restriction;
        ElementRestrictions = elementRestrictions;
        UpdateTeamList();
    }

    /// <summary>
    /// A null archetype never passes. For ArchetypeElement, the archetype must carry every
    /// restricted element: with restrictions {A, B} and archetype elements {A}, the intersection
    /// has 1 item against 2 required, so the check fails. An empty restriction list compares 0 with
    /// 0, so every archetype passes. Requirement kinds not listed in the switch fall through to
    /// false.
    /// </summary>
    private bool DoesArchetypeSatisfyCurrentRestriction(Archetype archetype)
    {
        if (archetype != null)
        {
            switch (Restriction)
            {
                case Quest.PartyRequirement.None:
                    return true;
                case Quest.PartyRequirement.ArchetypeElement:
                    return ElementRestrictions.Intersect(archetype.elements).Count() == ElementRestrictions.Count();
                case Quest.PartyRequirement.SpecificArchetype:
                    return archetype.archetypeName == ArchetypeRestriction.archetypeName;
            }
        }
        return false;
    }

    #region Team Order Visibility

    /// <summary>
    /// Hides the collection when editing is not allowed. In Campaign it is also hidden when there
    /// is exactly one slot and one hero, because Show places that hero automatically.
    /// </summary>
    private bool IsHeroCollectionActive()
    {
        if (!AllowEditingTeam()) {
            return false;
        }

        if (gameMode == DungeonFlow.EGameMode.Campaign &&
            SelectedTeam != null && SelectedTeam.Count == 1 && Archetypes.Count == 1) {
            return false;
        }

        return true;
    }

    /// <summary>
    /// In Pit preview mode the toggle button decides; elsewhere the collection slides in only while
    /// the team is being edited.
    /// </summary>
    private bool ShouldShowHeroCollection()
    {
        if (PreviewMode) {
            return showCollection;
        }

        return EditingTeam;
    }

    private bool EditingTeam { get; set; }

    /// <summary>
    /// Campaign blocks editing when only one hero is offered or on the first dungeon sequence.
    /// Catacombs blocks editing while an attempt is running, because Show fixes that party.
    /// </summary>
    private bool AllowEditingTeam()
    {
        if (gameMode == DungeonFlow.EGameMode.Campaign) {
            if (Archetypes.Count == 1) {
                return false;
            }

            // Can't edit team on sequence 1
            if (Singleton<FrontEnd>.Instance.dungeonsUI && Singleton<FrontEnd>.Instance.dungeonsUI.DungeonSequence &&
                Singleton<FrontEnd>.Instance.dungeonsUI.DungeonSequence.Id == Singleton<DungeonManager>.Instance.dungeonSequences[0].Id) {
                return false;
            }
        }

        if (gameMode == DungeonFlow.EGameMode.Catacombs && Singleton<Catacombs>.Instance.CurrentAttempt != null) {
            return false;
        }

        return true;
    }

    /// <summary>
    /// True only while the Pit screen's state machine is in ChooseOpponent or MatchMaking. In that
    /// case the team mask is hidden and the collection follows the toggle button.
    /// </summary>
    public bool PreviewMode {
        get {
            if (Singleton<PitUI>.Instance) {
                if (Singleton<PitUI>.Instance.SM.CurrentState == "ChooseOpponent" ||
                    Singleton<PitUI>.Instance.SM.CurrentState == "MatchMaking") {
                    return true;
                }
            }
            return false;
        }
    }
    #endregion
    
    #region External Interfaces
    /// <summary>
    /// Resets the window for one screen visit. gameMode and Archetypes are set before Initialise,
    /// which reads both to build the cards and decide drag support. The saved order that Initialise
    /// loads is then topped up by the Catacombs and Campaign auto-fills below.
    /// </summary>
    public void Show(DungeonFlow.EGameMode game_mode, int max_team_size, List<Archetype> archetypes, Button enter_battle_button, RectTransform layout_transform)
    {
        Debug.Log("Showing TeamOrderWindow");

        if(gameMode == DungeonFlow.EGameMode.Pit) {
            showCollection = false;
        }
        // Both panels snap to hidden, so the tweens in Update start from a known place on every
        // visit.
        CollectionPanel.GetComponent<UIShowHide>().SetInHiddenPos();
        elementWheel.GetComponent<UIShowHide>().SetInHiddenPos();

        TeamLocked = false;

        displaying = true;
        gameMode = game_mode;
        // With no quest the Quest setter leaves the team untouched, so this only clears the stored
        // quest.
        Quest = null;

        Archetypes.Clear();

        // Looping over the global list rather than the argument keeps the cards in
        // ArchetypeManager order and adds each archetype at most once. Archetypes missing from the
        // argument are skipped, and the matching object from the argument is stored, not the
        // global one.
        foreach (var a in Singleton<ArchetypeManager>.Instance.archetypes)
        {
            var global_archetype = a;
            var match = archetypes.Find(x => x.Id == global_archetype.Id);

            if (match != null) {
                Archetypes.Add(match);
            }
        }

        Initialise(max_team_size);

        EnterBattleButton = enter_battle_button;

        InfoText.text = "TAP_TO_ADD_TO_TEAM".Localise();

        // Catacombs has fixed parties
        if (game_mode == DungeonFlow.EGameMode.Catacombs &&
            Singleton<Catacombs>.Instance.CurrentAttempt != null) {
            // Marks the party as fixed; the adds below fill whatever slots the saved order left
            // empty.
            TeamLocked = true;
            foreach (var item in Singleton<Catacombs>.Instance.CurrentAttempt.archetypes) {
                AddArchetypeToTeam(item);
            }
        }

        // A single team member is automatically added in normal mode
        if (game_mode == DungeonFlow.EGameMode.Campaign) {
            // The single hero goes into the only slot.
            if (max_team_size == 1 && Archetypes.Count == 1) {
                AddArchetypeToTeam(archetypes[0]);
            }
            // Autofill if there are only two possible members of the team
            else if (max_team_size == 2 && Archetypes.Count == 2) {
                // With two slots and two heroes, any hero not already loaded from the saved order
                // is added, so a partial saved order gets completed.
                for (int i = 0; i < Archetypes.Count; i++) {
                    if (!IsInTeam(archetypes[i])) {
                        AddArchetypeToTeam(archetypes[i]);
                    }
                }
            }
        }

        // Editing opens when a slot is empty or when there are more heroes than slots. For
        // example, 3 heroes with both of 2 slots filled still opens editing so the player can
        // swap.
        EditingTeam = !HasCompleteTeam() || archetypes.Count > max_team_size;

        // Set size and position of mask to match size and position of scroll mask
        MaskRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, layout_transform.rect.width);
        MaskRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, layout_transform.rect.height);
        MaskRect.position = layout_transform.position;

        // Set size of scroll rect to match width of the layout
        var teamScrollTransform = TeamScroll.transform as RectTransform;
        // The cast yields null when the scroll view has no RectTransform, in which case the width
        // sync is skipped.
        if (teamScrollTransform)
        {
            teamScrollTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, layout_transform.rect.width);
        }
    }

    public void OnEnable()
    {
        // Fix for scroll rect being incorrectly sized when first activated
        if (TeamScroll && TeamRect)
        {
            // Only the mask is checked here. The layout rebuild and the x reset act on TeamRect,
            // so the strip starts at a local x of 0.
            var teamScrollMask = MaskRect.transform as RectTransform;
            if (teamScrollMask)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(TeamRect);
                var pos = TeamRect.transform.localPosition;
                pos.x = 0f;
                TeamRect.transform.localPosition = pos;
            }
        }

        // Deactivating and reactivating the scroll view makes Unity rerun its disable and enable
        // handling, so the ScrollRect recomputes itself against the rebuilt layout.
        TeamScroll.gameObject.SetActive(false);
        TeamScroll.gameObject.SetActive(true);
    }

    /// <summary>
    /// Clears the displaying flag and stops the battle button's pulse. The button reference is
    /// kept, so Update keeps polling that button afterwards.
    /// </summary>
    public void Close()
    {
        displaying = false;
        if (EnterBattleButton)
        {
            var pulse = EnterBattleButton.GetComponent<UIPulse>();
            if (pulse != null) {
                pulse.Remove();
            }
        }
    }


    /// <summary>
    /// Shares the leaderboard rule of Displaying, so it returns false while the Pit leaderboard is
    /// up.
    /// </summary>
    public bool IsOpen()
    {
        return Displaying;
    }

    /// <summary>
    /// Returns the enemy elements used to rate heroes against the current opponent. In Campaign it
    /// hands back the dungeon's own list; in Pit and the guild modes the singleton fills a new list
    /// by ref. Any other mode, or a missing singleton or dungeon, yields an empty list.
    /// </summary>
    private List<Card.ECardElement> GetOpponentElements()
    {
        List<Card.ECardElement> ratingElements = new List<Card.ECardElement>();

        if (gameMode == DungeonFlow.EGameMode.Campaign) {
            if (Singleton<FrontEnd>.Instance.dungeonsUI.Dungeon) {
                return Singleton<FrontEnd>.Instance.dungeonsUI.Dungeon.EnemyElements;
            }
        }
        else if (gameMode == DungeonFlow.EGameMode.Pit) {
            if (Singleton<PitUI>.Instance) {
                Singleton<PitUI>.Instance.GetOpponentElements(ref ratingElements);
            }
        }
        else if (gameMode == DungeonFlow.EGameMode.GuildDuel || gameMode == DungeonFlow.EGameMode.GuildWarBattle) {
            if (Singleton<GuildController>.Instance) {
                Singleton<GuildController>.Instance.GetOpponentElements(ref ratingElements);
            }
        }

        return ratingElements;
    }
    #endregion

    #region Serialized Data
    /// <summary>
    /// Wraps an archetype in a slot. The Archetype field can be null when built from a saved order
    /// that kept an empty position.
    /// </summary>
    [Serializable]
    public class TeamMember
    {
        public TeamMember(Archetype archetype)
        {
            Archetype = archetype;
        }

        public Archetype Archetype;
    }
    #endregion

    #region Data Managment
    /// <summary>
    /// Rebuilds both UI lists from scratch for the current mode. Both team lists are first filled
    /// with nulls so slot indexing is valid immediately, and old child objects are destroyed. Then
    /// one card per Archetypes entry and one slot per team position are created, and the saved
    /// order for this mode is copied in before the first redraw.
    /// </summary>
    private void Initialise(int max_team_size)
    {
        CollectionItems = new List<HeroCollectionItem>();
        TeamItems = new List<NewHeroTeamItem>();

        SelectedTeam = new List<TeamMember>();
        PreviewTeam = new List<Archetype>();
        for (int i = 0; i < max_team_size; i++) {
            SelectedTeam.Add(null);
            PreviewTeam.Add(null);
        }

        /////////////////////////////////////
        // REFRESHING
        foreach (Transform child in CollectionList.transform) {
            // Unity destroys these at the end of the frame, but the new item lists are built from
            // the new instances only, which keeps their indices aligned with Archetypes and the
            // team slots.
            Destroy(child.gameObject);
        }

        foreach (Transform child in TeamList.transform) {
            Destroy(child.gameObject);
        }

        // INSTANTIATING
        for (int i = 0; i < Archetypes.Count; ++i) {
            var collection_item = Instantiate(CollectionItemPrefab);
            collection_item.transform.SetParent(CollectionList.transform, false);
            var element = collection_item.GetComponent<HeroCollectionItem>();
            element.Archetype = Archetypes[i];
            CollectionItems.Add(element);

            // Rate collection item.
            var ratingElements = GetOpponentElements();
            // Opponent elements are fetched anew for each card and used to rate it.
            element.RateAgainstElements(ratingElements);

            // Set image
            element.Icon.sprite = Archetypes[i].archetypeIcon;

            Archetype archetype = Archetypes[i];
            Button train_hero = element.GetComponent<Button>();
            if (train_hero) {
            }

            // Cards only become draggable when editing is allowed in this mode, so a locked party
            // gets plain cards.
            if (AllowEditingTeam()) {
                var draggable = element.gameObject.AddComponent<HeroTeamMemberDragDrop>();
            }
        }

        // Slots get the same drag component on their hero details when editing is allowed, so
        // members can be dragged from a slot.
        for (int i = 0; i < max_team_size; ++i) {
            var team_item = Instantiate(TeamItemPrefab);
            team_item.transform.SetParent(TeamList.transform, false);
            var element = team_item.GetComponent<NewHeroTeamItem>();

            if (AllowEditingTeam()) {

                var draggable = element.HeroDetails.gameObject.AddComponent<HeroTeamMemberDragDrop>();
            }

            // Index tells a slot which team position it shows, matching SelectedTeam and
            // PreviewTeam.
            element.Index = i;
            TeamItems.Add(element);

            // Catacombs shows health bars instead of level
            if (gameMode == DungeonFlow.EGameMode.Catacombs && element.HeroDetails.levelGroup != null && element.HeroDetails.levelBarParent != null && element.HeroDetails.healthBarParent != null) {
                element.HeroDetails.levelGroup.SetActive(false);
                element.HeroDetails.levelBarParent.SetActive(false);
                element.HeroDetails.healthBarParent.SetActive(true);
            }
        }

        /////////////////////////////////////
        // UPDATING
        int index = 0;
        // Pit never restores a saved order. Entries past max_team_size are ignored, and a null
        // entry in the save becomes a TeamMember with no archetype. Example: saved [A, null, B]
        // with 2 slots gives slot 0 = A and slot 1 = an empty member, and B is dropped.
        if (GameMode != DungeonFlow.EGameMode.Pit &&
            Singleton<Session>.Instance.Player.TeamOrders.ContainsKey(GameMode)) {
            var saved_team = Singleton<Session>.Instance.Player.TeamOrders[GameMode];
            if (saved_team != null) {
                foreach (var member in saved_team) {
                    if (index < max_team_size) {
                        SelectedTeam[index] = new TeamMember(member);
                        ++index;
                    }
                }
            }
        }

        UpdateTeamList();
    }

    /// <summary>
    /// Re-rates each card found under the collection list, searching its children rather than
    /// CollectionItems, against freshly fetched opponent elements.
    /// </summary>
    public void RefreshRating()
    {
        var collection_item_list = CollectionList.GetComponentsInChildren<HeroCollectionItem>();
        foreach (var collection_item in collection_item_list) {
            collection_item.RateAgainstElements(GetOpponentElements());
        }
    }

    /// <summary>
    /// Matches by comparing the archetype objects themselves, not their Ids.
    /// </summary>
    public bool IsInTeam(Archetype archetype)
    {
        foreach (var member in SelectedTeam) {
            if (member != null && member.Archetype == archetype) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the first slot holding the archetype, or -1 when it is absent.
    /// </summary>
    public int GetTeamIndex(Archetype archetype)
    {
        for (int i = 0; i < SelectedTeam.Count; ++i) {
            if (SelectedTeam[i] != null && SelectedTeam[i].Archetype == archetype) {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Redraws everything from the current team state and runs after each team change. First it
    /// clears BountiesUI and re-adds each shown archetype. Then it draws each slot from PreviewTeam
    /// during a drag or from SelectedTeam otherwise, greys out and disables collection cards, and
    /// updates the hint text. TeamItems, PreviewTeam and SelectedTeam must have equal lengths, as
    /// Initialise builds them.
    /// </summary>
    private void UpdateTeamList()
    {
        Singleton<BountiesUI>.Instance.ClearArchetypes();

        // Update Team List
        for (int i = 0; i < TeamItems.Count; i++) {
            if (draggingTeamMember) {
                SetUpTeamItem(TeamItems[i], PreviewTeam[i]);
            }
            else if (SelectedTeam[i] != null) {
                SetUpTeamItem(TeamItems[i], SelectedTeam[i].Archetype);
            }
            else {
                SetUpTeamItem(TeamItems[i], null);
            }

            var arch = TeamItems[i].Archetype;
            if (arch != null && !Singleton<BountiesUI>.Instance.IsArchetypeInTeam(arch)) {
                Singleton<BountiesUI>.Instance.HandleArchetypeAdded(arch);
            }

        }

        // Update Hero Collection
        for (int i = 0; i < Archetypes.Count; ++i) {
            Button train_hero = CollectionItems[i].GetComponent<Button>();

            // A card is disabled when it is taken, when it fails the party restriction, or when
            // the team still lacks a hero who meets the quest and this hero would not meet it
            // either. Once one quest-fitting hero is in the team, the quest stops filtering cards.
            bool inTeam = false;

            // During a drag the dragged hero and everyone in the preview count as taken, so the
            // card being dragged greys out instead of looking available.
            if (draggingTeamMember) {
                if (Archetypes[i] == draggingTeamMember || PreviewTeam.Contains(Archetypes[i])) {
                    inTeam = true;
                }
            }
            else {
                inTeam = IsInTeam(Archetypes[i]);
            }

            // Disable any hero that is already chosen or doesn't match restriction
            if (inTeam || !DoesArchetypeSatisfyCurrentRestriction(Archetypes[i]) ||
                (!DoesTeamSatisfyQuestRequirements() && !DoesArchetypeSatisfyQuestRequirements(Archetypes[i]))) {
                // If disabled we desaturate them
                UIDesaturate uid = CollectionItems[i].GetComponent<UIDesaturate>();
                // The bool cast is the Unity object test, which is false for a missing or
                // destroyed component.
                if ((bool)uid) {
                    uid.SetDesaturation(1);
                }

                
                train_hero.interactable = false;
                continue;
            }
            else {
                // If enabled, ensure no desaturation
                UIDesaturate uid = CollectionItems[i].GetComponent<UIDesaturate>();
                if ((bool)uid) {
                    uid.SetDesaturation(0);
                }


                if (TeamLocked) {
                    train_hero.interactable = true;
                }
                else {
                    train_hero.interactable = true;
                }
            }

        }

        // The hint text only reports completeness; Update handles the battle button itself.
        if (!HasCompleteTeam()) {
            InfoText.text = "TAP_TO_ADD_TO_TEAM".Localise();
        }
        else {
            InfoText.text = "TEAM_READY_FOR_BATTLE".Localise();
        }
    }

    /// <summary>
    /// Binds one slot to an archetype or clears it. Listeners are removed before being re-added
    /// because this runs on every redraw; otherwise a single click would fire once for each past
    /// redraw. While OnboardingManager returns a step of the matching type, the button is
    /// desaturated and disabled instead of wired.
    /// </summary>
    private void SetUpTeamItem(NewHeroTeamItem item, Archetype team_member)
    {
        if (team_member != null) {
            item.SetArchetype(team_member);

            var ratingElements = GetOpponentElements();
            item.RateAgainstElements(ratingElements);

            item.EditDeckButton.onClick.RemoveAllListeners();
            // Ugly onboarding hack. The button is hidden from view anyway, but you can still click through it
            if (Singleton<Onboarding.OnboardingManager>.Instance.GetStep<Onboarding.UpgradeCard>() == null) {
                // The lambda captures team_member, so the button opens the deck of the hero the
                // slot showed when it was bound.
                item.EditDeckButton.onClick.AddListener(() => {
                    EditDeck(team_member);
                });
            }
            else {
                var uid = item.EditDeckButton.gameObject.AddComponent<UIDesaturate>();
                uid.SetDesaturation(1);
                item.EditDeckButton.interactable = false;
            }

            item.HeroDetailsButton.onClick.RemoveAllListeners();
            // Ugly onboarding hack 2
            if (Singleton<Onboarding.OnboardingManager>.Instance.GetStep<Onboarding.UnlockTrait>() == null) {
                    item.HeroDetailsButton.onClick.AddListener(() => {
                        EditHero(team_member);
                    });
            }
            else {
                var uid = item.HeroDetailsButton.gameObject.AddComponent<UIDesaturate>();
                uid.SetDesaturation(1);
                item.HeroDetailsButton.interactable = false;
            }

            // Show proportion of health left in catacombs
            if (item.HeroDetails.healthBar != null && Singleton<Catacombs>.Instance != null && gameMode == DungeonFlow.EGameMode.Catacombs) {
                APPDebug.Log(team_member + " " + Singleton<Catacombs>.Instance.GetHealth(team_member));
                // The fill is current health over maximum health, so 30 of 120 gives 0.25. A fill
                // of 0 desaturates the hero below.
                item.HeroDetails.healthBar.fillAmount = (float)Singleton<Catacombs>.Instance.GetHealth(team_member) / (float)team_member.Health;
                var uid = item.HeroDetails.GetComponent<UIDesaturate>();
                if (uid != null) {
                    if (item.HeroDetails.healthBar.fillAmount <= 0) {
                        uid.SetDesaturation(1);
                    }
                    else {
                        uid.SetDesaturation(0);
                    }
                }
            }
        }
        else {
            item.SetArchetype(null);
        }
    }

    /// <summary>
    /// The cooldown is read as whole seconds, so 3725 becomes a TimeSpan of 1 h 2 min 5 s. The
    /// localised format string places that next to the hero's localised name.
    /// </summary>
    public static string GetArchetypeCooldownString(Archetype a)
    {
        var ts = new TimeSpan(0, 0, Singleton<Pit>.Instance.GetArchetypeCooldown(a));

        return string.Format("HC_COOLDOWN".Localise(), a.archetypeName.Localise(), ts);
    }

    /// <summary>
    /// Applies the mode gates, then fills the first empty slot and redraws. In Pit, a hero on
    /// cooldown is refused with a message box whose text is rebuilt from the live cooldown and
    /// whose last argument turns true once that cooldown has run out. In Bounties, the party
    /// restriction applies only until BountyOnboarding is done. An unavailable hero is refused,
    /// with a cooldown message only when it is not out on a bounty. With no empty slot, nothing
    /// happens and no onboarding event is sent.
    /// </summary>
    public void AddArchetypeToTeam(Archetype archetype)
    {
        switch (gameMode) {
            case DungeonFlow.EGameMode.Pit:
            if (Singleton<Pit>.Instance.GetArchetypeCooldown(archetype) > 0) {
                Singleton<MessageBoxManager>.Instance.Enqueue(() => GetArchetypeCooldownString(archetype), true,
                new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) },
                () => { return Singleton<Pit>.Instance.GetArchetypeCooldown(archetype) <= 0; });

                return;
            }
            break;

            case DungeonFlow.EGameMode.Bounties:
            if (!Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("BountyOnboarding")) {
                if (!DoesArchetypeSatisfyCurrentRestriction(archetype)) {
                    return;
                }
            }
            if (!Singleton<BountyManager>.Instance.IsArchetypeAvailable(archetype)) {
                if (!Singleton<BountyManager>.Instance.IsArchetypeOnBounty(archetype)) {
                    Singleton<MessageBoxManager>.Instance.Enqueue(() => Singleton<BountyManager>.Instance.GetArchetypeCooldownString(archetype), true,
                        new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) },
                        () => { return Singleton<BountyManager>.Instance.GetArchetypeCooldown(archetype) <= 0; });
                }
                return;
            }
            break;
        }

        // Only a null entry counts as free here, so a TeamMember with a null archetype keeps its
        // slot.
        for (int i = 0; i < SelectedTeam.Count; ++i) {
            if (SelectedTeam[i] == null) {
                Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("AddTeamMember");
                SelectedTeam[i] = new TeamMember(archetype);
                UpdateTeamList();
                break;
            }
        }
    }

    /// <summary>
    /// Places the hero in the given slot only if that slot is empty: in PreviewTeam during a drag,
    /// in SelectedTeam otherwise. An occupied slot is left alone, and MakeSpaceAtSlot is what frees
    /// a preview slot. The onboarding event fires even when nothing is placed.
    /// </summary>
    public void DropArchetypeIntoTeamSlot(int slot, Archetype archetype) {
        Debug.Log("Archetype dropped");

        Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("AddTeamMember");
        if (draggingTeamMember)
        {
            if (PreviewTeam[slot] == null)
            {
                PreviewTeam[slot] = archetype;
            }
        }
        else {
            if (SelectedTeam[slot] == null) {
                SelectedTeam[slot] = new TeamMember(archetype);
            }
        }
        

        UpdateTeamList();
    }

    /// <summary>
    /// Replaces every slot of SelectedTeam from the preview, so an empty preview slot empties the
    /// real one. A fresh TeamMember is created for each hero.
    /// </summary>
    public void CommitPreviewTeam()
    {
        for (int i = 0; i < PreviewTeam.Count; i++)
        {
            if (PreviewTeam[i])
            {
                SelectedTeam[i] = new TeamMember(PreviewTeam[i]);
            }
            else
            {
                SelectedTeam[i] = null;
            }
        }
        UpdateTeamList();
    }

    /// <summary>
    /// Removes every slot holding the hero from whichever list is live. In both cases it forces
    /// editing on, so the collection slides back in.
    /// </summary>
    public void RemoveArchetypeFromTeam(Archetype archetype) {
        // Toggle the edit flag, in case the user dropped this archetype
        // outside the team list.
        EditingTeam = true;

        if (draggingTeamMember) {
            for (int i = 0; i < PreviewTeam.Count; i++)
            {
                if (PreviewTeam[i] == archetype)
                {
                    PreviewTeam[i] = null;
                }
            }
        }
        else
        {
            for (int i = 0; i < SelectedTeam.Count; ++i)
            {
                if (SelectedTeam[i] != null && SelectedTeam[i].Archetype == archetype)
                {
                    SelectedTeam[i] = null;
                }
            }
        }
        UpdateTeamList();
    }

    /// <summary>
    /// Returns false for any index outside the list instead of throwing; during a drag it checks
    /// PreviewTeam.
    /// </summary>
    public bool IsTeamSlotFilled(int i)
    {
        if (draggingTeamMember)
        {
            if (i >= 0 && i < PreviewTeam.Count)
            {
                if (PreviewTeam[i] != null)
                {
                    return true;
                }
            }
            
        }
        else
        {
            if (i >= 0 && i < SelectedTeam.Count)
            {
                if (SelectedTeam[i] != null && SelectedTeam[i].Archetype != null)
                {
                    return true;
                }
            }
        }
        

        return false;
    }

    /// <summary>
    /// Acts only during a drag and only when slot i is occupied. It pushes the occupant toward an
    /// empty slot, shifting neighbours one step until the gap is filled; a gap on the left is used
    /// whenever one exists, otherwise one on the right. With no gap, the occupant is dropped from
    /// the preview. Example: [A, null, B, C] with i = 2 gives [A, B, null, C], and [A, B, C, null]
    /// with i = 1 gives [A, null, B, C].
    /// </summary>
    public void MakeSpaceAtSlot(int i)
    {
        if (draggingTeamMember)
        {
            bool needs_shifting_right = false, needs_shifting_left = false;

            // We always optimistically make space in the given slot
            if (PreviewTeam[i] == null)
            {
                return;
            }

            // Scan to see if there are any holes in either direction
            // We will prefer filling the gap that encroaches least on the drop location
            for (int j = 0; j < PreviewTeam.Count; j++)
            {
                if (PreviewTeam[j] == null)
                {
                    if (j < i)
                    {
                        needs_shifting_left = true;
                    }
                    else if (j > i)
                    {
                        needs_shifting_right = true;
                    }
                }
            }

            if (needs_shifting_left)
            {
                Archetype temp = PreviewTeam[i];
                PreviewTeam[i] = null;

                // Walks leftward carrying the displaced hero. Each step drops it at j-1 and picks
                // up what was there, and the walk stops when the picked-up value is null, meaning
                // the gap has been absorbed.
                for (int j = i; j > 0; j--)
                {
                    Archetype swapTemp = PreviewTeam[j - 1];
                    PreviewTeam[j - 1] = temp;
                    temp = swapTemp;

                    // If we end up swapping null here we are done
                    if (temp == null) { break; }
                }
            }
            else if (needs_shifting_right)
            {
                Archetype temp = PreviewTeam[i];
                PreviewTeam[i] = null;

                // Mirrors the left walk; it stops before the last index so j+1 stays in range.
                for (int j = i; j < PreviewTeam.Count - 1; j++)
                {
                    Archetype swapTemp = PreviewTeam[j + 1];
                    PreviewTeam[j + 1] = temp;
                    temp = swapTemp;

                    // If we end up swapping null here we are done
                    if (temp == null) { break; }
                }
            }
            else // Otherwise, just delete the member from the list
            {
                PreviewTeam[i] = null;
            }

            UpdateTeamList();
        }
    }

    /// <summary>
    /// Swaps the hero with whatever sits at dest_index in the preview, so the occupant moves to the
    /// hero's old slot instead of being lost. Example: [A, B, C] with A and dest_index 2 gives [C,
    /// B, A]. If the hero is not in the preview, or no drag is active, only the redraw happens; if
    /// the hero appears twice, its last index is used.
    /// </summary>
    public void SwapTeamMemberIntoIndex(Archetype a, int dest_index)
    {
        if (draggingTeamMember)
        {
            int i = -1;
            // Find the index of the dragging archetype in the preview team
            for (int j = 0; j < PreviewTeam.Count; j++)
            {
                if (PreviewTeam[j] == a)
                {
                    i = j;
                }
            }

            if (i >= 0)
            {
                Archetype swapTemp = PreviewTeam[dest_index];
                PreviewTeam[dest_index] = PreviewTeam[i];
                PreviewTeam[i] = swapTemp;
            }
        }
        UpdateTeamList();
    }

    private Archetype draggingTeamMember = null;
    /// <summary>
    /// Write-only. Setting a hero starts a drag: the preview is rebuilt from SelectedTeam with that
    /// hero's slot left empty, the items refresh, and the lists redraw. Setting null ends the drag,
    /// and redraws show SelectedTeam again; the preview is kept, not committed.
    /// </summary>
    public Archetype DraggingTeamMember
    {
        set {
            draggingTeamMember = value;
            if (draggingTeamMember)
            {
                ResetPreviewTeam();
            }
            
            Refresh();

            UpdateTeamList();
        }
    }
    public bool PreventDraggingTeamMember = false;

    /// <summary>
    /// Copies SelectedTeam into PreviewTeam but leaves the dragged hero's slot empty, so the hero
    /// appears lifted out of the team. Example: selected [A, B, C] while dragging B gives the
    /// preview [A, null, C].
    /// </summary>
    public void ResetPreviewTeam()
    {
        for (int i = 0; i < SelectedTeam.Count; i++)
        {
            if (SelectedTeam[i] != null && SelectedTeam[i].Archetype != draggingTeamMember)
            {
                PreviewTeam[i] = SelectedTeam[i].Archetype;
            }
            else
            {
                PreviewTeam[i] = null;
            }
            
        }
        UpdateTeamList();
    }

    /// <summary>
    /// Empties every slot and redraws.
    /// </summary>
    private void ClearTeam()
    {
        for (int i = 0; i < SelectedTeam.Count; ++i) {
            SelectedTeam[i] = null;
        }

        UpdateTeamList();
    }

    private void EditDeck(Archetype archetype)
    {
        Singleton<CardManagement>.Instance.Open(archetype, true);
    }

    private void EditHero(Archetype archetype) {
        Singleton<TavernUI>.Instance.OpenUpgradeScreen(archetype);
    }
    #endregion Data Managment

    #region External Accessor Functions

    /// <summary>
    /// Adds each hero through AddArchetypeToTeam. The mode gates and the first-empty-slot rule
    /// therefore apply, and heroes beyond the free slots are ignored.
    /// </summary>
    public void SetAndLockTeam(List<Archetype> archetypes)
    {
        foreach (var a in archetypes) {
            AddArchetypeToTeam(a);
        }
    }

    /// <summary>
    /// A team is complete when no slot is null or holds a null archetype. A team of size zero
    /// therefore counts as complete.
    /// </summary>
    public bool HasCompleteTeam()
    {
        for (int i = 0; i < SelectedTeam.Count; ++i) {
            if (SelectedTeam[i] == null || SelectedTeam[i].Archetype == null) {
                return false;
            }
        }

        return true;
    }
    #endregion

    #region Update

    /// <summary>
    /// Runs after every Update in the frame, so the visibility predicates from Start see state that
    /// changed this frame.
    /// </summary>
    private void LateUpdate() {

        // Make sure Mask enable changes are reflected in the Scroll Rect
        var isMaskActive = MaskRect.gameObject.activeSelf;
        // The mask state is sampled before and after this call. If the mask has just become
        // active, the scroll view is toggled off and on, the same way OnEnable does it, so the
        // ScrollRect adapts to the new layout.
        Activation.Update();
        if (!isMaskActive && MaskRect.gameObject.activeSelf) {
            TeamScroll.gameObject.SetActive(false);
            TeamScroll.gameObject.SetActive(true);
        }

        // Update Fade Alpha for None CanvasGroups (Team List Window etc.)
        var cg = GetComponent<CanvasGroup>();
        // Alpha resets to 1 each frame. While the dungeon state machine is not Inactive, it
        // becomes the product of the dungeon UI's alpha and the team canvas alpha; for example,
        // 0.5 times 0.8 gives 0.4.
        if (cg) {
            // This assumes that the modifying cg is the parent canvasgroup
            cg.alpha = 1;
            if (Singleton<FrontEnd>.Instance.dungeons.CurrentState != "Inactive") {
                var dungeonCG = Singleton<FrontEnd>.Instance.dungeonsUI.ui.GetComponent<CanvasGroup>();
                if (dungeonCG) {
                    cg.alpha = dungeonCG.alpha * Singleton<FrontEnd>.Instance.dungeonsUI.chooseTeamCanvas.alpha;
                }
            }
        }
    }

    
    /// <summary>
    /// Polls every frame. The battle button is enabled, un-greyed and pulsing once the team is
    /// complete and the CanEnterBattle onboarding is done. Otherwise it is greyed and its pulse
    /// removed, and it is made non-interactable only while that onboarding is incomplete. Next, the
    /// cooldown overlays are refreshed for Bounties and Pit, and the collection and element wheel
    /// tween in or out.
    /// </summary>
    void Update()
    {
        if (EnterBattleButton) {
            if (HasCompleteTeam() && Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("CanEnterBattle")) {
                EnterBattleButton.interactable = true;
                // Clearing the material drops any custom material on the button image.
                EnterBattleButton.GetComponent<Image>().material = null;

                var pulse = EnterBattleButton.GetComponent<UIPulse>();
                if (pulse == null) {
                    EnterBattleButton.gameObject.AddComponent<UIPulse>();
                }

                var uid = EnterBattleButton.gameObject.GetComponent<UIDesaturate>();
                if (uid == null) {
                    uid = EnterBattleButton.gameObject.AddComponent<UIDesaturate>();
                }
                if (uid) {
                    uid.SetDesaturation(0);
                }
            }
            else {
                if (!Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("CanEnterBattle")) {
                    EnterBattleButton.interactable = false;
                }

                var uid = EnterBattleButton.gameObject.GetComponent<UIDesaturate>();
                if (uid == null) {
                    uid = EnterBattleButton.gameObject.AddComponent<UIDesaturate>();
                }
                if (uid) {
                    uid.SetDesaturation(1);
                }

                var pulse = EnterBattleButton.GetComponent<UIPulse>();
                if (pulse != null) {
                    pulse.Remove();
                }
            }
        }

        // Update cooldowns
        if (gameMode == DungeonFlow.EGameMode.Bounties) {
            // Heroes in the team or out on a bounty lose the overlay and are fully greyed. Others
            // show a fill for the cooldown fraction reported by BountyManager.
            foreach (var c in CollectionItems) {
                if (IsInTeam(c.Archetype) || Singleton<BountyManager>.Instance.IsArchetypeOnBounty(c.Archetype)) {
                    c.IconDesat.gameObject.SetActive(false);
                    c.GetComponent<UIDesaturate>().SetDesaturation(1);
                }
                else if (c.IconDesat) {
                    c.IconDesat.gameObject.SetActive(true);
                    c.IconDesat.fillAmount = Singleton<BountyManager>.Instance.GetArchetypeCooldownPercent(c.Archetype);
                }
            }
        }
        if (gameMode == DungeonFlow.EGameMode.Pit) {
            // The same overlay rule for Pit, using the Pit cooldown and team membership only.
            foreach (var c in CollectionItems) {
                if (IsInTeam(c.Archetype)) {
                    c.IconDesat.gameObject.SetActive(false);
                    c.GetComponent<UIDesaturate>().SetDesaturation(1);
                }
                else if (c.IconDesat) {
                    c.IconDesat.gameObject.SetActive(true);
                    c.IconDesat.fillAmount = Singleton<Pit>.Instance.GetArchetypeCooldownPercent(c.Archetype);
                }
            }
            
        }

        if (ShouldShowHeroCollection()) {
            CollectionPanel.GetComponent<UIShowHide>().TweenToShowingPos(5f);
            elementWheel.GetComponent<UIShowHide>().TweenToShowingPos(5f);
        }
        else {
            CollectionPanel.GetComponent<UIShowHide>().TweenToHiddenPos(5f);
            elementWheel.GetComponent<UIShowHide>().TweenToHiddenPos(5f);
        }
    }
    #endregion Update

    #region Quest
    /// <summary>
    /// Mirrors the gates in AddArchetypeToTeam without showing messages. Pit heroes on cooldown and
    /// unavailable Bounties heroes are refused, and before BountyOnboarding is done a Bounties hero
    /// must also meet the party restriction. Other modes always allow the pick.
    /// </summary>
    public bool CanPickUp(Archetype archetype) {
        switch(gameMode) {
            case DungeonFlow.EGameMode.Pit:
            if (Singleton<Pit>.Instance.GetArchetypeCooldown(archetype) > 0) {
                return false;
            }
            break;

            case DungeonFlow.EGameMode.Bounties:
            if (Singleton<BountyManager>.Instance.IsArchetypeAvailable(archetype)) {
                return Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("BountyOnboarding") || DoesArchetypeSatisfyCurrentRestriction(archetype);
            }
            else {
                return false;
            }
        }

        return true;
    }
    #endregion

    #region TeamOrderHacks

    /// <summary>
    /// Stores the slot order with null for empty slots, so positions survive the round trip through
    /// Initialise. Does nothing until Initialise has created SelectedTeam.
    /// </summary>
    public void SaveTeamOrder() {
        if (SelectedTeam != null) {
            List<Archetype> save_team = new List<Archetype>();
            foreach (var m in SelectedTeam) {
                save_team.Add(m != null ? m.Archetype : null);
            }
            Singleton<Session>.Instance.Player.SetTeamOrder(GameMode, save_team);
        }
    }

    /// <summary>
    /// Asks every slot and card to refresh itself. The DraggingTeamMember setter calls this at the
    /// start and at the end of each drag.
    /// </summary>
    public void Refresh() {
        foreach (var item in TeamItems) {
            item.Refresh();
        }
        foreach(var item in CollectionItems) {
            item.Refresh();
        }
    }

    #endregion

    #region Quests
    /// <summary>
    /// With no quest, or a requirement kind not handled here, every hero passes. SpecificArchetype
    /// compares Ids, ArchetypeClass compares archetypeClass, and ArchetypeElement checks the
    /// combatant prefab's element list rather than the archetype's own elements.
    /// </summary>
    private bool DoesArchetypeSatisfyQuestRequirements(Archetype dude) {
        if (quest) {
            if (quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype) {
                if (dude.Id == quest.archetype.Id) {
                    return true;
                }
                return false;
            } else if (quest.partyRequirement == Quest.PartyRequirement.ArchetypeClass) {
                if (dude.archetypeClass == quest.archetypeClass) {
                    return true;
                }
                return false;
            } else if (quest.partyRequirement == Quest.PartyRequirement.ArchetypeElement) {
                if (dude.combatantPrefab.Elements.Contains(quest.archetypeElement)) {
                    return true;
                }
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns true if any filled slot meets the quest, so a single fitting hero is enough. It
    /// reads the team of the FrontEnd's teamOrderWindow rather than this object's fields.
    /// </summary>
    private bool DoesTeamSatisfyQuestRequirements() {
        if (quest) {
            bool found_archetype = false;
            foreach (var m in Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam) {
                if (m != null && DoesArchetypeSatisfyQuestRequirements(m.Archetype)) {
                    found_archetype = true;
                }
            }
            return found_archetype;
        }
        return true;
    }

    private Quest quest = null;
    /// <summary>
    /// Setting a quest that the current team does not meet empties the team, then auto-fills it
    /// when the choice is forced. That means the named hero for SpecificArchetype, or the only
    /// fitting card for a class or element quest. If the team is then incomplete, editing opens; a
    /// team that already meets the new quest is kept as it is.
    /// </summary>
    public Quest Quest {
        get { return quest; }
        set {
            quest = value;
            if (!DoesTeamSatisfyQuestRequirements()) {
                for (int i = 0; i < SelectedTeam.Count; ++i) {
                    SelectedTeam[i] = null;
                }

                UpdateTeamList();

                // Set the team to the quest requirement if we are able to
                if (quest && quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype) {
                    foreach(var c in CollectionItems) {
                        // Every card whose Id matches is added, each into the next empty slot.
                        if (c.Archetype.Id == quest.archetype.Id) {
                            AddArchetypeToTeam(c.Archetype);
                            UpdateTeamList();
                        }
                    }
                } else if (quest.partyRequirement == Quest.PartyRequirement.ArchetypeClass || quest.partyRequirement == Quest.PartyRequirement.ArchetypeElement) {
                    List<Archetype> possibilities = new List<Archetype>();
                    foreach (var c in CollectionItems) {
                        if (DoesArchetypeSatisfyQuestRequirements(c.Archetype)) {
                            possibilities.Add(c.Archetype);
                        }
                    }
                    if (possibilities.Count == 1) {
                        AddArchetypeToTeam(possibilities[0]);
                        UpdateTeamList();
                    }
                }

                // Team is not complete, so open editing 
                if (!HasCompleteTeam()) {
                    EditingTeam = true;
                }
            }
        }
    }
    #endregion
}

#endregion
