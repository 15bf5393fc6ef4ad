/*
 * Fills one dungeon node on the campaign map. Initialise replaces any dungeon it held with a fresh
 * child instance of the given prefab. From that dungeon, the sequence and the current DungeonFlow
 * difficulty, it derives the node's colours, difficulty flourish, stars, button state, labels and
 * icon rows. Start registers the rules that show the completed or current marker, and Initialise
 * ends by re-evaluating them. Tapping passes the dungeon to the dungeons UI, either to its info
 * view or straight into battle.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using UnityEngine.Serialization;

public class CampaignNodeUI : MonoBehaviour
{
    [FormerlySerializedAs("inactive")]
    public GameObject completed;
    public GameObject locked;
    [FormerlySerializedAs("activeObject")]
    public GameObject current;

    public GameObject selection;
    public Image Background;
    public Image[] ElementIcons;
    public TextMeshProUGUI DungeonNumber;
    public TextMeshProUGUI DungeonName;
    public TextMeshProUGUI NumHeroes;
    public TextMeshProUGUI NumBattles;
    public Image[] WeaknessIcons;
    public Image[] LootIcons;
    public Image[] FilledStars;
    public RewardCollection rewardCollection;

    public GameObject FlourishContainer;
    public GameObject EliteFlourish;
    public GameObject EpicFlourish;

    /// <summary>
    /// Child instance owned by this node; destroyed when Initialise runs again.
    /// </summary>
    private DungeonBase dungeon;
    /// <summary>
    /// Shows or hides marker objects according to the conditions registered in Start.
    /// </summary>
    private ActivationController activation = new ActivationController();

    public DungeonBase Dungeon
    {
        get { return dungeon; }
    }

    public void Initialise(DungeonSequence seq, DungeonBase dungeon_prefab, Card.ECardElement element,
        bool allow_preview, ref List<IOnDemandDisplayStatus> waiting_for_graphics)
    {
        // Each call replaces the previous dungeon instance, so a node holds only one at a time.
        if (dungeon)
        {
            Object.Destroy(dungeon.gameObject);
        }

        GameObject dungeon_object = Instantiate(dungeon_prefab.gameObject);
        dungeon = dungeon_object.GetComponent<DungeonBase>();
        dungeon.transform.SetParent(transform);

        var enemy_elements = dungeon.EnemyElements;

        // Colour priority: the sequence's own colour first; then, for amethyst sequences whose
        // dungeon has exactly one enemy element, that element's colour; otherwise the colour of
        // the element passed in.
        if (seq.useOwnColour)
        {
            Background.color = seq.colour;
        }
        else if (seq.amethystSequence && enemy_elements.Count == 1)
        {
            Background.color = Singleton<CardManager>.Instance.ElementSprites[(int)enemy_elements[0]].dungeonInfoColor;
        }
        else
        {
            Background.color = Singleton<CardManager>.Instance.ElementSprites[(int)element].dungeonInfoColor;
        }

        // Flourishes need both a DungeonFlow and a container. NORMAL hides them, while ELITE and
        // EPIC each show their own flourish, tinted by the same colour rule as the background.
        if (Singleton<DungeonFlow>.Instance && FlourishContainer)
        {
            if (Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.NORMAL)
            {
                FlourishContainer.SetActive(false);
            }
            else
            {
                FlourishContainer.SetActive(true);

                Color color;
                if (seq.useOwnColour)
                {
                    color = seq.colour;
                }
                else if (seq.amethystSequence && dungeon.EnemyElements.Count == 1)
                {
                    color = Singleton<CardManager>.Instance.ElementSprites[(int)enemy_elements[0]].dungeonInfoColor;
                }
                else
                {
                    color = Singleton<CardManager>.Instance.ElementSprites[(int)element].dungeonInfoColor;
                }

                switch (Singleton<DungeonFlow>.Instance.Difficulty)
                {
                    case DungeonBase.EDungeonDifficulty.ELITE:
                        EliteFlourish.SetActive(true);
                        EliteFlourish.GetComponent<Image>().color = color;
                        EpicFlourish.SetActive(false);
                        break;
                    case DungeonBase.EDungeonDifficulty.EPIC:
                        EliteFlourish.SetActive(false);
                        EpicFlourish.SetActive(true);
                        EpicFlourish.GetComponent<Image>().color = color;
                        break;
                }
            }
        }

        // stars
        int starred = Singleton<DungeonManager>.Instance.GetDungeonStars(dungeon);
        // Stars are packed three bits per difficulty: NORMAL uses bits 0 to 2, ELITE bits 3 to 5
        // and EPIC bits 6 to 8. At ELITE with starred = 40 (bits 3 and 5), star 0 tests 8 and
        // shows, star 1 tests 16 and hides, and star 2 tests 32 and shows.
        for (int i = 0; i < FilledStars.Length; ++i)
        {
            int mask = (1 << i);

            // Offset the mask depending on which difficulty we're looking at.
            if (Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.ELITE)
            {
                mask = mask << 3;
            }
            else if (Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.EPIC)
            {
                mask = mask << 6;
            }

            FilledStars[i].gameObject.SetActive((mask & starred) != 0);
        }

        // Click listeners are reset before one is added. A closed dungeon gets a UIDesaturate if
        // needed, is fully desaturated and made non-interactable; an open one is re-saturated only
        // if such a component already exists.
        Button button = gameObject.GetComponent<Button>();
        if (button)
        {
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => { OnTapped(); });

            if (!Singleton<DungeonManager>.Instance.IsDungeonOpen(dungeon, Singleton<DungeonFlow>.Instance.Difficulty))
            {
                UIDesaturate desaturate = gameObject.GetComponent<UIDesaturate>();
                if (desaturate == null)
                {
                    desaturate = gameObject.AddComponent<UIDesaturate>();
                }
                desaturate.SetDesaturation(1.0f);
                button.interactable = false;
            }
            else
            {
                UIDesaturate desaturate = gameObject.GetComponent<UIDesaturate>();
                if (desaturate)
                {
                    desaturate.SetDesaturation(0.0f);
                }
                button.interactable = true;
            }
        }

        if (seq.amethystSequence)
        {
            // Amethyst sequences use the trial label key and others the dungeon key; both format
            // the sequence's Roman numeral for this prefab.
            DungeonNumber.text = string.Format("DC_TRIAL_NUMBER".Localise(), seq.GetRomanNumerals(dungeon_prefab));
        }
        else
        {
            DungeonNumber.text = string.Format("DC_DUNGEON_NUMBER".Localise(), seq.GetRomanNumerals(dungeon_prefab));
        }

        // text
        DungeonName.text = dungeon.DungeonNameWithDifficulty(Singleton<DungeonFlow>.Instance.Difficulty);
        NumBattles.text = dungeon.GetRoomCount().ToString();
        // One hero when the dungeon is SinglePlayer, or when it uses the Default mode inside a
        // single-player sequence; otherwise two.
        if ((dungeon.multiplayerMode == DungeonBase.MultiplayerMode.Default && seq.singlePlayer) ||
            this.Dungeon.multiplayerMode == DungeonBase.MultiplayerMode.SinglePlayer)
        {
            NumHeroes.text = 1.ToString();
        }
        else
        {
            NumHeroes.text = 2.ToString();
        }

        // element icons
        for (int i = 0; i < ElementIcons.Length; ++i)
        {
            // Slots past the enemy elements, or holding Neutral, are hidden.
            if (i < enemy_elements.Count && enemy_elements[i] != Card.ECardElement.Neutral)
            {
                ElementIcons[i].sprite = Singleton<CardManager>.Instance.GetElementIcon(enemy_elements[i]);
                ElementIcons[i].gameObject.SetActive(true);
            }
            else
            {
                ElementIcons[i].sprite = null;
                ElementIcons[i].gameObject.SetActive(false);
            }
        }

        // loot icons

        LootIcons[0].transform.parent.gameObject.SetActive(true);

        // Slots are filled first with ready sprites (Key), then with on-demand sprites (Value)
        // through a SpriteStreamer, and the rest are made transparent rather than deactivated.
        // With 2 ready, 1 on-demand and 4 slots, slots 0 and 1 take the ready sprites, slot 2
        // streams Value[0], and slot 3 gets alpha 0.
        KeyValuePair<List<Sprite>, List<OnDemandSprite>> reward_icons = dungeon.RewardIcons;
        for (int i = 0; i < LootIcons.Length; ++i)
        {
            if (i < reward_icons.Key.Count)
            {
                LootIcons[i].sprite = reward_icons.Key[i];
                Color tmp = LootIcons[i].color;
                tmp.a = 1.0f;
                LootIcons[i].color = tmp;
            }
            else if ((i - reward_icons.Key.Count) < reward_icons.Value.Count)
            {
                // A SpriteStreamer is added on first use and reused afterwards. The caller's list
                // receives each one so that pending graphics can be tracked.
                SpriteStreamer streamer = LootIcons[i].GetComponent<SpriteStreamer>();
                if (streamer == null)
                {
                    streamer = LootIcons[i].gameObject.AddComponent<SpriteStreamer>();
                }

                waiting_for_graphics.Add(streamer);
                streamer.Sprite = reward_icons.Value[i - reward_icons.Key.Count];

                Color tmp = LootIcons[i].color;
                tmp.a = 1.0f;
                LootIcons[i].color = tmp;
            }
            else
            {
                LootIcons[i].sprite = null;
                Color tmp = LootIcons[i].color;
                tmp.a = 0.0f;
                LootIcons[i].color = tmp;
            }
        }

        // weakness icons
        for (int i = 0; i < WeaknessIcons.Length; ++i)
        {
            // Weakness slots past the dungeon's weakness count lose their sprite but stay active.
            if (i < dungeon.EnemyWeaknesses.Count)
            {
                WeaknessIcons[i].sprite = Singleton<CardManager>.Instance.GetElementIcon(dungeon.EnemyWeaknesses[i]);
            }
            else
            {
                WeaknessIcons[i].sprite = null;
            }
        }

        // Re-evaluates the marker conditions against the newly set dungeon.
        activation.Update();
    }

    // Use this for initialization
    void Start()
    {
        // The completed and current markers are exclusive: both need the dungeon open at the
        // current difficulty, and they split on whether the player has a star there.
        activation.Add(completed, () =>
        {
            return Singleton<DungeonManager>.Instance.IsDungeonOpen(Dungeon, Singleton<DungeonFlow>.Instance.Difficulty)
                && Singleton<Session>.Instance.Player.HasOneStarredDungeon(Dungeon, Singleton<DungeonFlow>.Instance.Difficulty);
        }, false);
        activation.Add(current, () =>
        {
            return Singleton<DungeonManager>.Instance.IsDungeonOpen(Dungeon, Singleton<DungeonFlow>.Instance.Difficulty)
                && !Singleton<Session>.Instance.Player.HasOneStarredDungeon(Dungeon, Singleton<DungeonFlow>.Instance.Difficulty);
        }, false);
    }

    // Update is called once per frame
    void Update()
    {
    }

    /// <summary>
    /// Always sets the selected dungeon first. If the team-order window is open it shows info;
    /// otherwise it starts a battle only when a world map with a touch camera exists, the camera is
    /// not zooming, and the dungeon is open, and does nothing else.
    /// </summary>
    public void OnTapped()
    {
        Singleton<FrontEnd>.Instance.dungeonsUI.Dungeon = Dungeon;

        if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
        {
            Singleton<FrontEnd>.Instance.dungeonsUI.OnTapInfo();
        }
        else
        {

            if (Singleton<WorldMap>.Instance && Singleton<WorldMap>.Instance.TouchCamera)
            {
                if (!Singleton<WorldMap>.Instance.TouchCamera.Zooming)
                {
                    if (Singleton<DungeonManager>.Instance.IsDungeonOpen(Dungeon, Singleton<DungeonFlow>.Instance.Difficulty))
                    {
                        Singleton<FrontEnd>.Instance.dungeonsUI.Battle();
                    }
                }
            }
        }
    }
}
