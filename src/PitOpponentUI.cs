/*
 * Shows one matchmaking opponent: name, fame level, the win points and tint for its difficulty,
 * and two heroes with distinct archetypes drawn at random from the opponent's list. Assigning
 * Opponent fills the widgets and spawns the hero items. CopyInfo mirrors another panel's opponent
 * and picks, RefreshArchetypes rerolls them, and the two Cycle methods step one slot through the
 * list while avoiding the other slot's archetype.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class PitOpponentUI : MonoBehaviour
{
    public TextMeshProUGUI fameLevel;
    public Text playerName;
    public Button battleButton;
    public Transform Hero1Parent;
    public Transform Hero2Parent;
    public GameObject selectButton;

    public Image bonusPointsBG;
    public TextMeshProUGUI bonusPoints;

    public GameObject pointsContainer;
    public GameObject refreshButton;

    /// <summary>
    /// Indexed by the integer value of the opponent's difficulty, as Pit.Instance.winPoints is, so
    /// it needs an entry for each difficulty in use.
    /// </summary>
    [AdvancedInspector.Collection(typeof(Pit.MatchDifficulty))]
    public List<Color> difficultyTint;

    Matchmaking.Opponent opponent;

    public Archetype Archetype1
    {
        get;
        private set;
    }

    public Archetype Archetype2
    {
        get;
        private set;
    }

    public Matchmaking.Opponent Opponent
    {
        get
        {
            return opponent;
        }

        // The fame level is shown one-based, so a stored 0 displays as 1.
        set
        {
            opponent = value;

            playerName.text = opponent.player.PlayerName;
            fameLevel.text = (opponent.player.FameLevel + 1).ToString();

            bonusPoints.text = String.Format("{0}", Pit.Instance.winPoints[(int)opponent.difficulty]);
            bonusPointsBG.color = difficultyTint[(int)opponent.difficulty];

            // A copy, so the removals below leave the opponent's own list untouched; the player
            // needs at least two archetypes for the second pick to find one.
            List<Archetype> archetypes = new List<Archetype>(opponent.player.Archetypes);

            // Random.Range with integer bounds excludes the upper one, so each pick is a valid
            // index, and removing the pick keeps the two archetypes distinct.
            for (int i = 0; i < 2; i++)
            {
                // get random
                var archetype = archetypes[UnityEngine.Random.Range(0, archetypes.Count)];
                var go = GameObject.Instantiate(Globals.Instance.heroCollectionItem.gameObject);

                go.GetComponent<HeroCollectionItem>().Archetype = archetype;
                go.GetComponent<HeroCollectionItem>().levelGroup.SetActive(false);

                if (i == 0)
                {
                    Archetype1 = archetype;
                    // Passing false keeps the item's local layout values instead of its world
                    // position.
                    go.transform.SetParent(Hero1Parent, false);
                }
                else
                {
                    Archetype2 = archetype;
                    go.transform.SetParent(Hero2Parent, false);
                }

                archetypes.Remove(archetype);
            }
        }
    }

    /// <summary>
    /// Mirrors another panel without rerolling: it shares the source's opponent, reuses the first
    /// hero item under each parent or spawns one, and takes the source's two archetypes.
    /// </summary>
    public void CopyInfo(PitOpponentUI source)
    {
        opponent = source.opponent;

        playerName.text = opponent.player.PlayerName;
        fameLevel.text = (opponent.player.FameLevel + 1).ToString();

        bonusPoints.text = String.Format("{0}", Pit.Instance.winPoints[(int)opponent.difficulty]);
        bonusPointsBG.color = difficultyTint[(int)opponent.difficulty];

        var hero1 = Hero1Parent.GetComponentInChildren<HeroCollectionItem>();

        if (hero1 == null)
        {
            var go = GameObject.Instantiate(Globals.Instance.heroCollectionItem.gameObject);
            hero1 = go.GetComponent<HeroCollectionItem>();
            go.transform.SetParent(Hero1Parent, false);
        }

        // Unity's object test also skips an item whose prefab lacks the HeroCollectionItem
        // component.
        if (hero1)
        {
            hero1.Archetype = source.Archetype1;
            hero1.levelGroup.SetActive(false);
        }

        Archetype1 = source.Archetype1;

        var hero2 = Hero2Parent.GetComponentInChildren<HeroCollectionItem>();

        if (hero2 == null)
        {
            var go = GameObject.Instantiate(Globals.Instance.heroCollectionItem.gameObject);
            hero2 = go.GetComponent<HeroCollectionItem>();
            go.transform.SetParent(Hero2Parent, false);
        }

        if (hero2)
        {
            hero2.Archetype = source.Archetype2;
            hero2.levelGroup.SetActive(false);
        }

        Archetype2 = source.Archetype2;
    }

    /// <summary>
    /// Rerolls both archetypes as the Opponent setter does, but updates existing hero items instead
    /// of spawning new ones.
    /// </summary>
    public void RefreshArchetypes()
    {
        if (opponent == null)
            return;

        List<Archetype> archetypes = new List<Archetype>(opponent.player.Archetypes);

        for (int i = 0; i < 2; i++)
        {
            // get random
            var archetype = archetypes[UnityEngine.Random.Range(0, archetypes.Count)];

            if (i == 0)
                Archetype1 = archetype;
            else
                Archetype2 = archetype;

            archetypes.Remove(archetype);
        }

        var hero1 = Hero1Parent.GetComponentInChildren<HeroCollectionItem>();

        // Without a first item it returns although both properties already hold the new picks; a
        // missing second item leaves only the first updated.
        if (hero1 == null)
            return;

        hero1.Archetype = Archetype1;
        hero1.levelGroup.SetActive(false);
        var hero2 = Hero2Parent.GetComponentInChildren<HeroCollectionItem>();

        if (hero2 == null)
            return;

        hero2.Archetype = Archetype2;
        hero2.levelGroup.SetActive(false);
    }

    /// <summary>
    /// Moves slot 1 to the next archetype, wrapping at the end and skipping slot 2's. With [A, B,
    /// C], slot 1 on A and slot 2 on B: index 1 holds B, so slot 1 becomes C. With only [A, B] the
    /// skip wraps back to A, so nothing changes.
    /// </summary>
    public void CycleArchetype1()
    {
        if (opponent == null || Archetype1 == null)
            return;

        // IndexOf gives -1 for an archetype not in the list, which the step turns into index 0.
        int index = opponent.player.Archetypes.IndexOf(Archetype1);
        index = (index + 1) % opponent.player.Archetypes.Count;

        // make sure we use the unused archetype
        if (opponent.player.Archetypes[index] == Archetype2)
            index = (index + 1) % opponent.player.Archetypes.Count;

        Archetype1 = opponent.player.Archetypes[index];

        var hero1 = Hero1Parent.GetComponentInChildren<HeroCollectionItem>();

        if (hero1 == null)
            return;

        hero1.Archetype = Archetype1;
        hero1.levelGroup.SetActive(false);
    }

    /// <summary>
    /// Same stepping as CycleArchetype1 with the slots swapped.
    /// </summary>
    public void CycleArchetype2()
    {
        if (opponent == null || Archetype2 == null)
            return;

        int index = opponent.player.Archetypes.IndexOf(Archetype2);
        index = (index + 1) % opponent.player.Archetypes.Count;

        // make sure we use the unused archetype
        if (opponent.player.Archetypes[index] == Archetype1)
            index = (index + 1) % opponent.player.Archetypes.Count;

        Archetype2 = opponent.player.Archetypes[index];

        var hero2 = Hero2Parent.GetComponentInChildren<HeroCollectionItem>();

        if (hero2 == null)
            return;

        hero2.Archetype = Archetype2;
        hero2.levelGroup.SetActive(false);
    }
}
