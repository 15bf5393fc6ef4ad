/*
 * Shows one hero archetype in the tavern, either as a hire offer or as a training offer, depending
 * on the flag given to SetArchetype. SetArchetype stores the archetype and the mode and calls
 * Refresh, which fills the banner, colors, class art, cost and health labels, then wires the
 * single button to Hire or Train. Hire checks a fame requirement, then spends gold and hires,
 * either at once during certain onboarding steps or after a yes/no confirmation. Train checks the
 * player's level cap, spends gold and sends a train command; the command's response handler
 * updates experience and refreshes this dialog and the tavern.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Onboarding;

public class TrainArchetypeDialog : MonoBehaviour
{
    /// <summary>
    /// Set only through SetArchetype; Refresh, Hire and Train all read it and expect it to be
    /// non-null.
    /// </summary>
    Archetype Archetype { get; set; }

    public Button trainButton;

    public TextMeshProUGUI gold;
    public TextMeshProUGUI cardClass;
    public TextMeshProUGUI health;
    public Image BG;
    public Image TitleBanner;
    public TextMeshProUGUI TitleText;
    public TextMeshProUGUI elementName;
    public Image element;
    public TextMeshProUGUI className;
    public List<Image> classImages;

    public Color costDefaultColor;
    public Color costNotEnoughColor;

    /// <summary>
    /// True shows the hire offer and false shows the training offer; it also decides which handler
    /// the button gets.
    /// </summary>
    private bool Hiring;

    void Start()
    {

    }

    /// <summary>
    /// Must run before Refresh, since Refresh reads both values set here.
    /// </summary>
    public void SetArchetype(Archetype a, bool hiring)
    {
        Hiring = hiring;
        Archetype = a;
        Refresh();
    }

    public void Refresh()
    {
        // Refresh runs again after every training response, so the old Hire or Train listener is
        // cleared first; otherwise handlers would stack and one click would fire several of them.
        trainButton.onClick.RemoveAllListeners();

        TitleBanner.sprite = Archetype.achetypeBanner;
        TitleText.text = StringExtension.Localise(Archetype.archetypeName);
        TitleText.color = Archetype.textColor;

        // The background color comes from the first element only, so the archetype needs at least
        // one entry in elements; the enum value is used directly as an index into ElementSprites.
        BG.color = Singleton<CardManager>.Instance.ElementSprites[(int)Archetype.elements[0]].dungeonInfoColor;

        // The child collection item gets the archetype first, so its own Refresh draws this
        // archetype.
        GetComponentInChildren<HeroCollectionItem>().Archetype = Archetype;
        GetComponentInChildren<HeroCollectionItem>().Refresh();

        foreach(var img in classImages)
        {
            img.sprite = Singleton<ArchetypeManager>.Instance.classImages[(int)Archetype.archetypeClass];
        }

        if (Hiring)
        {
            // Hire cost grows with the number of archetypes the player already owns: the current
            // count is the level fed to ComputeLevelValue, and Hire computes its spend the same
            // way.
            var cost = Singleton<ArchetypeManager>.Instance.archetypeHireCost.ComputeLevelValue(Singleton<Session>.Instance.Player.Archetypes.Count);
            gold.text = string.Format("{0}", cost);
            // The gold label turns costNotEnoughColor when gold is below cost; the button stays
            // wired either way, so the color is only a hint.
            gold.color = Singleton<Session>.Instance.Player.Gold >= cost ? costDefaultColor : costNotEnoughColor;

            // A class outside these three leaves the class label with its previous text.
            switch (Archetype.archetypeClass)
            {
                case Archetype.Class.Melee:
                    cardClass.text = StringExtension.Localise("TAVERN_MIGHT");
                    break;
                case Archetype.Class.Ranged:
                    cardClass.text = StringExtension.Localise("TAVERN_SKILL");
                    break;
                case Archetype.Class.Magic:
                    cardClass.text = StringExtension.Localise("TAVERN_MAGIC");
                    break;
            }

            // A hire offer shows health at level 0.
            health.text = string.Format("{0}", Archetype.GetHealth(0));

            trainButton.GetComponentInChildren<TextMeshProUGUI>().text = StringExtension.Localise("TAVERN_HIRE_HERO");
            trainButton.onClick.AddListener(Hire);

            // The key is built from the upper-cased enum name of the first element, prefixed with
            // ELEMENT_.
            elementName.text = StringExtension.Localise(string.Format("ELEMENT_{0}", Archetype.elements[0].ToString().ToUpper()));
            element.sprite = Singleton<CardManager>.Instance.ElementSprites[(int)Archetype.elements[0]].ElementIcon;

            
        }
        else
        {
            // Shows the label, then health at the current level and at the next level, with an
            // inline TextMeshPro sprite between the two values.
            health.text = string.Format("{2}: {0} <sprite=6> {1}", Archetype.GetHealth(Archetype.Level), Archetype.GetHealth(Archetype.Level + 1), StringExtension.Localise("TAVERN_HP2"));

            gold.text = string.Format("{0}", Archetype.TrainCost);
            gold.color = Singleton<Session>.Instance.Player.Gold >= Archetype.TrainCost ? costDefaultColor : costNotEnoughColor;

            trainButton.GetComponentInChildren<TextMeshProUGUI>().text = StringExtension.Localise("TAVERN_TRAIN_HERO");
            trainButton.onClick.AddListener(Train);
            // Until the onboarding step AllowTrainHeroes is completed, the button loses its Train
            // listener and is drawn fully desaturated, so it is visible but does nothing.
            if(!Singleton<OnboardingManager>.Instance.HasCompleted("AllowTrainHeroes"))
            {
                trainButton.onClick.RemoveAllListeners();
                var Des = trainButton.gameObject.AddComponent<UIDesaturate>();
                Des.SetDesaturation(1.0f);
            }
        }
    }

    private static Action<MessageBox.ButtonData> frn;

    void Hire()
    {
        // Fame requirements are indexed by the number of archetypes already hired; once that count
        // reaches the list length there is no requirement. E.g. with 2 hired and a list of [0, 0,
        // 3], a player at fame level 2 is blocked.
        if ( Singleton<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements.Count > Singleton<Session>.Instance.Player.Archetypes.Count && Singleton<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements[Singleton<Session>.Instance.Player.Archetypes.Count] > Singleton<Session>.Instance.Player.FameLevel)
        {
            // The message shows the required level plus one.
            Singleton<MessageBoxManager>.Instance.Enqueue(string.Format(StringExtension.Localise("TAVERN_INCREASE_FAME"), 1 + Singleton<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements[Singleton<Session>.Instance.Player.Archetypes.Count]), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic) });
        }
        else
        {
            // Both onboarding steps are looked up on each call, and either one lets the hire skip
            // confirmation.
            Onboarding.IOverrideTavernHeroes continue_action = Singleton<OnboardingManager>.Instance.GetStep(typeof(Onboarding.IOverrideTavernHeroes)) as Onboarding.IOverrideTavernHeroes;
            Onboarding.HireBree override_action = Singleton<OnboardingManager>.Instance.GetStep<HireBree>();
            // During these onboarding steps the hire happens at once, and the tavern state machine
            // receives HireHero instead of Back.
            if ((continue_action != null && continue_action.RestrictTavernHeroes(true)) || override_action != null)
            {
                // The cost is recomputed from the current archetype count when the spend happens.
                // Hiring runs inside the continuation passed to SpendGold, and the progress, quest
                // and state events run inside the one passed to HireArchetype.
                Singleton<Session>.Instance.Player.SpendGold(Singleton<ArchetypeManager>.Instance.archetypeHireCost.ComputeLevelValue(Singleton<Session>.Instance.Player.Archetypes.Count), () =>
                {
                    Singleton<Session>.Instance.Player.HireArchetype(Archetype, () =>
                    {
                        Singleton<ProgressEvents>.Instance.Add(new ProgressEvents.ProgressEventHireHero(Archetype));
                        Singleton<ProgressEvents>.Instance.Show(ProgressEvents.EventType.HireHero);

                        Singleton<QuestManager>.Instance.OnRefreshCardCount();
                        Singleton<QuestManager>.Instance.OnHireArchetype(Archetype);

                        Singleton<TavernUI>.Instance.GetComponent<StateMachine>().SendEvent("HireHero");
                        Singleton<OnboardingManager>.Instance.SendEvent("HireHero");
                    });
                });
            }
            else
            {
                { Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("FE_CONFIRM_HIRE_HERO"), false, new List<MessageBox.ButtonData>() { new MessageBox.ButtonDataAction(StringExtension.Localise("FE_YES"), (o) => { Singleton<Session>.Instance.Player.SpendGold(Singleton<ArchetypeManager>.Instance.archetypeHireCost.ComputeLevelValue(Singleton<Session>.Instance.Player.Archetypes.Count), () => {

                // Follows the same sequence as the onboarding path, but it starts from the yes
                // button and ends by sending Back to the tavern state machine.
                Singleton<Session>.Instance.Player.HireArchetype(this.Archetype, () =>
                {
                    Singleton<ProgressEvents>.Instance.Add(new ProgressEvents.ProgressEventHireHero(this.Archetype));
                    Singleton<ProgressEvents>.Instance.Show(ProgressEvents.EventType.HireHero);

                    Singleton<QuestManager>.Instance.OnRefreshCardCount();
                    Singleton<QuestManager>.Instance.OnHireArchetype(this.Archetype);

                    Singleton<TavernUI>.Instance.GetComponent<StateMachine>().SendEvent("Back");
                    Singleton<OnboardingManager>.Instance.SendEvent("HireHero");
                }

                );
                        }); }, MessageBox.ButtonData.ButtonType.Generic), new MessageBox.ButtonDataAction(StringExtension.Localise("FE_NO"), (o) => { }, MessageBox.ButtonData.ButtonType.Cancel) }); }
            }
        }
    }

    void Train()
    {
        // Training is refused once the archetype's level has reached the player's cap, e.g. a cap
        // of 5 with level 5.
        if (Singleton<Session>.Instance.Player.ArchetypeLevelCap <= Archetype.Level)
        {
            Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("TAVERN_MORE_FAME_TO_TRAIN"), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic) });
        }
        else
        {
            // The cost is read once, before any change, so the gold spent and the amount passed to
            // analytics are the same number.
            var cost = Archetype.TrainCost;
            Singleton<Session>.Instance.Player.SpendGold(cost, () =>
            {
                // The connecting overlay is pushed here and popped at the top of the response
                // handler, so the two stay paired for each train request.
                Singleton<ConnectingUI>.Instance.Push();

                var command = new CommandManager.Command();
                command.cmd = "train_archetype";
                command.args.Add("archetype", Archetype.Id);

                var packet = new CommandManager.Packet();
                packet.commands.Add(command);
                packet.validate = (object response) =>
                {
                    Singleton<ConnectingUI>.Instance.Pop();          
                    // The training is applied locally inside the packet's validate handler, before
                    // any label is redrawn.
                    Archetype.Experience = Archetype.ExperienceToNextLevel;
                    // Runs after the experience change, so the health and cost labels show the new
                    // values.
                    Refresh();
                    Singleton<TavernUI>.Instance.Refresh();


                    Singleton<QuestManager>.Instance.OnTrainArchetype(Archetype);
                    Singleton<ProgressEvents>.Instance.Show(ProgressEvents.EventType.ArchetypeLevel);

                    // The team order window is refreshed only when it is already open.
                    if(Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
                    {
                        Singleton<FrontEnd>.Instance.teamOrderWindow.Refresh();
                    }

                    Analytics.OnArchetypeTrain(Archetype, cost);
                    return true;
                };

                Singleton<CommandManager>.Instance.AddPacket(packet);
            });
        }
    }
}
