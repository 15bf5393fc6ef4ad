/*
 * Shows one hero ability card in the tavern (border, icon, name, category, effect rows, unlock or
 * upgrade cost and level state) and lets the player unlock or upgrade it. Assigning Ability runs
 * Refresh, which rebuilds the card from the ability, colours the costs by what the player holds,
 * and points a SpriteStreamer at the material sprite. Update keeps the card invisible until that
 * sprite is ready. The button goes through OnAction, which either shows a message box or calls
 * UnlockAbility or UpgradeAbility. Those pass a callback to Player.SpendGold that sends a server
 * command, and they apply the material cost and level change only when the server's costs match
 * the local ones.
 */
using UnityEngine;
using UnityEngine.Events;
using TMPro;
using UnityEngine.UI;
using Newtonsoft.Json.Linq;

public class AbilityUIElement : MonoBehaviour, IOnDemandDisplayStatus
{
  public TextMeshProUGUI title;
  public TextMeshProUGUI abilityCategory;
  public TextMeshProUGUI level;
  public TextMeshProUGUI goldCost;
  public TextMeshProUGUI materialCost;
  public Image materialImage;
  /// <summary>
  /// Found or added on the material image during Refresh; until the first Refresh it is null, which
  /// isReadyToDisplay treats as ready.
  /// </summary>
  SpriteStreamer materialStreamer;
  public Button action;
  public Image BG;
  public Transform descriptionContainer;
  public EffectDescriptionUI effectDescriptionPrefab;
  public GameObject effectSpacerPrefab;
  public Image icon;
  public Image traitBorder;
  public Image buffBorder;
  public Color materialCostDefaultColor;
  public Color materialCostNotEnoughColor;
  public GameObject unlockEffect;
  public CanvasGroup fader;

  /// <summary>
  /// When set, Refresh describes the current level instead of the next one and hides level, cost
  /// and button; set it before Ability, because the Ability setter refreshes immediately.
  /// </summary>
  public bool NoUpgrade { get; set; }
  /// <summary>
  /// Level -1 means locked and 0 onward means unlocked; every level shown to the player adds 1 to
  /// these zero-based values.
  /// </summary>
  ArchetypeAbility ability;
  public ArchetypeAbility Ability
  {
    get { return ability; }
    set
    {
      // Refresh dereferences the ability straight away, so assigning null throws there.
      ability = value;
      Refresh();
    }
  }

  void Start()
  {
    // Registered once in Start, so every click goes through OnAction.
    action.onClick.AddListener(() => { OnAction(); });
  }

  void Update()
  {
    // Alpha snaps between 0 and 1 with no fade; because Refresh zeroes it, the card reappears on
    // the first frame the material sprite is ready.
    fader.alpha = isReadyToDisplay ? 1.0f : 0.0f;
  }

  public bool isReadyToDisplay
  {
    get
    {
      // Unity's object-to-bool check makes a missing or destroyed streamer count as ready.
      if (materialStreamer && !materialStreamer.isReadyToDisplay)
        return false;
      return true;
    }
  }

  /// <summary>
  /// Returns true only if all three hold: hero level, material and gold. The reason is written only
  /// for the hero-level failure, e.g. unlockLevel 4 on a level-2 hero gives level 5 in the text; a
  /// resource shortfall returns false and leaves reason untouched.
  /// </summary>
  bool CanUnlock(ref string reason)
  {
    if(ability.unlockLevel <= ability.Archetype.Level && 
      Session.Instance.Player.GetCraftingMaterial(ability.craftingMaterial) >= ability.unlockMaterialCost && 
      Session.Instance.Player.Gold >= ability.unlockGoldCost)
    { 
      return true;
    }
    if( ability.unlockLevel > ability.Archetype.Level )
    {
      reason = string.Format( "Requires Hero Level {0}".Localise( "TAVERN_REQUIRE_HERO_LEVEL" ), ability.unlockLevel+1 );
    }
    return false;
  }

  /// <summary>
  /// True only below the level cap with enough material and gold. Reason is set only when the
  /// archetype is below ArchetypeLevelRequiredForUpgrade, so a capped or short-of-resources ability
  /// returns false with reason unchanged.
  /// </summary>
  bool CanUpgrade(ref string reason)
  {
    if( ability.Level < ability.LevelCap && 
      Session.Instance.Player.GetCraftingMaterial( ability.craftingMaterial ) >= ability.GetUpgradeMaterialCost() &&
      Session.Instance.Player.Gold >= ability.GetUpgradeGoldCost() )
    {
      return true;
    }
    int requiredLevel = ability.ArchetypeLevelRequiredForUpgrade;
    if( ability.Archetype.Level < requiredLevel )
    {
      reason = string.Format( "Requires Hero Level: {0}".Localise( "TAVERN_REQUIRE_HERO_LEVEL" ), requiredLevel+1 );
    }
    return false;
  }

  /// <summary>
  /// Checks only the hero level and material here; gold is left to Player.SpendGold inside
  /// UnlockAbility or UpgradeAbility.
  /// </summary>
  void OnAction()
  {
    if( ability.Level == -1 )
    {
      // The hero-level gate comes before the material check, so an under-levelled hero gets only
      // this message even when short of material too.
      if (ability.unlockLevel > ability.Archetype.Level)
      {
        MessageBoxManager.Instance.Enqueue(
          string.Format( "TAVERN_HERO_LEVEL_FOR_UNLOCK".Localise(), ability.unlockLevel+1, ability.abilityName.Localise() ),
          true,
          new System.Collections.Generic.List<MessageBox.ButtonData>()
          {
            new MessageBox.ButtonData( "FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic )
          } );
        return;
      }
      // On a shortfall the message shows the missing amount, e.g. cost 10 while holding 3 shows 7.
      if( Session.Instance.Player.GetCraftingMaterial(ability.craftingMaterial) >= ability.unlockMaterialCost )
      {
        UnlockAbility();
      }
      else
      {
        MessageBoxManager.Instance.Enqueue(
          string.Format("TAVERN_MISSING_MATERIAL".Localise(), ability.unlockMaterialCost-Session.Instance.Player.GetCraftingMaterial(ability.craftingMaterial), ability.craftingMaterial.materialName.Localise() ),
          false,
          new System.Collections.Generic.List<MessageBox.ButtonData>()
          {
            new MessageBox.ButtonDataAction(
              "FE_YES".Localise(),
              delegate( MessageBox.ButtonData x )
              {
                // Yes opens the dungeon picker for this material; its callback sends "Back" to the
                // tavern's state machine.
                GoToRelevantDungeonUI.Open(
                  () => {
                    TavernUI.Instance.GetComponent<StateMachine>().SendEvent("Back");
                  },
                  ability.craftingMaterial);
              },
              MessageBox.ButtonData.ButtonType.Generic ),
            new MessageBox.ButtonDataAction(
              "FE_NO".Localise(),
              delegate( MessageBox.ButtonData y ){},
              MessageBox.ButtonData.ButtonType.Cancel ) } );
      }
    }
    else
    {
      // At the cap the card shows a message naming the ability instead of upgrading.
      if( ability.Level >= ability.LevelCap )
      {
        MessageBoxManager.Instance.Enqueue(
          string.Format( "TAVERN_UPGRADE_HERO".Localise(), ability.abilityName.Localise() ),
          true,
          new System.Collections.Generic.List<MessageBox.ButtonData>()
          {
            new MessageBox.ButtonData( "FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic )
          } );
        return;
      }
      // Same flow as the unlock branch, but using the upgrade material cost.
      if( Session.Instance.Player.GetCraftingMaterial( ability.craftingMaterial ) >= ability.GetUpgradeMaterialCost() )
      {
        UpgradeAbility();
      }
      else
      {
        MessageBoxManager.Instance.Enqueue(
          string.Format( "TAVERN_MISSING_MATERIAL".Localise(), ability.GetUpgradeMaterialCost()-Session.Instance.Player.GetCraftingMaterial(ability.craftingMaterial), ability.craftingMaterial.materialName.Localise() ),
          false,
          new System.Collections.Generic.List<MessageBox.ButtonData>() 
          {
            new MessageBox.ButtonDataAction( 
              "FE_YES".Localise(), 
              delegate( MessageBox.ButtonData x ) 
              {
                GoToRelevantDungeonUI.Open(
                  () => {
                    TavernUI.Instance.GetComponent<StateMachine>().SendEvent( "Back" );
                  }, 
                  ability.craftingMaterial ); 
              },
              MessageBox.ButtonData.ButtonType.Generic ), 
            new MessageBox.ButtonDataAction( 
              "FE_NO".Localise(), 
              delegate( MessageBox.ButtonData y ){},
              MessageBox.ButtonData.ButtonType.Cancel ) } );
      }
    }
  }

  /// <summary>
  /// Redraws the whole card from the current ability and the NoUpgrade flag. The order is borders
  /// and text, then description rows, then the NoUpgrade early exit, then costs, level state and
  /// the material sprite streamer.
  /// </summary>
  public void Refresh()
  {
    // Trait abilities use the trait border and every other type uses the buff border; exactly one
    // of the two is active.
    if( ability.abilityType == ArchetypeAbility.AbilityType.Trait )
    {
      traitBorder.sprite = ability.border;
      traitBorder.gameObject.SetActive( true );
      buffBorder.gameObject.SetActive( false );
    }
    else
    {
      buffBorder.sprite = ability.border;
      traitBorder.gameObject.SetActive( false );
      buffBorder.gameObject.SetActive( true );
    }

    icon.sprite = ability.icon;
    title.text = ability.abilityName.Localise();
    // The key is built from the enum name in upper case, e.g. Active gives "HERO_ABILITY_ACTIVE".
    abilityCategory.text = ( "HERO_ABILITY_" + ability.abilityType.ToString().ToUpper() ).Localise();

    // clear the current ability description
    if( ability.performerPrefab )
    {
      // Rows are cleared and rebuilt only when a performer prefab exists; without one, the
      // previous ability's rows stay. Unity's Destroy takes effect at the end of the frame.
      foreach ( Transform child in descriptionContainer ) 
      {
        Destroy( child.gameObject );
      }
      // Descriptions compare the current level with the preview level, e.g. Level 2 asks
      // GetDescription(2, 3), NoUpgrade asks (2, 2), and a locked ability asks (-1, 0).
      int level = ability.Level+1;
      if( NoUpgrade ) 
      {
        level = ability.Level;
      }

      var abilityPlayCard = ability.performerPrefab as ArchetypeAbilityPlayCard;
      // Play cards triggered by an ally's death get a header row first, with no value and a
      // transparent border.
      if( abilityPlayCard && abilityPlayCard.playCondition == ArchetypeAbilityPlayCard.EPlayCondition.OnAllyDead )
      {
        GameObject obj = GameObject.Instantiate( effectDescriptionPrefab.gameObject );
        obj.transform.SetParent( descriptionContainer, false );
        EffectDescriptionUI effect = obj.GetComponent<EffectDescriptionUI>();
        effect.effectName.text = "WHEN_ALLY_DIES".Localise();
        effect.effectValue.gameObject.SetActive(false);
        effect.effectBorder.color = Color.clear;
      }

      var descriptions = ability.performerPrefab.GetDescription(ability.Level, level);
      int index = 0;
      foreach( var desc in descriptions )
      {
        // add each effect description
        GameObject obj = GameObject.Instantiate( effectDescriptionPrefab.gameObject );
        obj.transform.SetParent( descriptionContainer, false );
        EffectDescriptionUI effect = obj.GetComponent<EffectDescriptionUI>();
        effect.effectName.text = desc.Key;
        effect.effectValue.text = desc.Value;
        // A description with an empty value shows only its name.
        if (effect.effectValue.text == string.Empty)
        {
          effect.effectValue.gameObject.SetActive(false);
        }
        index++;
      }
    }

    // toggle after effect description in case one gets added/removed
    if( NoUpgrade )
    {
      // NoUpgrade cards hide level, cost and button and drop all desaturation. They return before
      // the material streamer is set up and the fader is zeroed, so those keep their previous
      // state.
      level.gameObject.SetActive( false );
      materialCost.gameObject.SetActive( false );
      action.gameObject.SetActive( false );
      foreach( UIDesaturate uiDesaturate in GetComponentsInChildren<UIDesaturate>() )
      {
        uiDesaturate.SetDesaturation( 0.0f );
      }
      return;
    }

    // figure out material cost
    int requiredMaterial = 0;
    int requiredGold = 0;
    // A locked card shows unlock costs and an unlock label; an unlocked one shows the next
    // upgrade's costs and an upgrade label.
    if( ability.Level == -1 )
    {
      materialCost.text = string.Format( "{0}", ability.unlockMaterialCost );
      requiredMaterial = ability.unlockMaterialCost;
      requiredGold = ability.unlockGoldCost;
      goldCost.text = string.Format( "{0}", ability.unlockGoldCost );
      action.GetComponentInChildren<TextMeshProUGUI>().text = "TAVERN_UNLOCK".Localise();
    }
    else
    {
      materialCost.text = string.Format( "{0}", ability.GetUpgradeMaterialCost() );
      requiredMaterial = ability.GetUpgradeMaterialCost();
      requiredGold = ability.GetUpgradeGoldCost();
      goldCost.text = string.Format( "{0}", ability.GetUpgradeGoldCost() );
      action.GetComponentInChildren<TextMeshProUGUI>().text = "TAVERN_UPGRADE".Localise();
    }
      
    // desaturate if we don't have enough resources
    foreach( UIDesaturate uiDesaturate in GetComponentsInChildren<UIDesaturate>() )
    {
      // Each UIDesaturate holding a cost label gets that label's default colour from the player's
      // current stock; gold and material share the same two colours.
      if( uiDesaturate.Contains( materialCost ) )
      {
        if( Session.Instance.Player.GetCraftingMaterial( ability.craftingMaterial ) >= requiredMaterial )
        {
          uiDesaturate.SetDefaultColor( materialCost, materialCostDefaultColor );
        }
        else
        {
          uiDesaturate.SetDefaultColor( materialCost, materialCostNotEnoughColor );
        }
      }
      if( uiDesaturate.Contains( goldCost ) )
      {
        if( Session.Instance.Player.Gold >= requiredGold )
        {
          uiDesaturate.SetDefaultColor( goldCost, materialCostDefaultColor );
        }
        else
        {
          uiDesaturate.SetDefaultColor( goldCost, materialCostNotEnoughColor );
        }
      }
    }

    // set level/lock status
    if( ability.Level >= 0 ) 
    {
      // The localised label is argument 2, so Level 1 with LevelCap 4 shows "<label>: 2/5".
      level.text = string.Format( "{2}: {0}/{1}", ability.Level+1, ability.LevelCap+1, "CM_SORTING_LEVEL".Localise() );
      foreach( UIDesaturate uiDesaturate in GetComponentsInChildren<UIDesaturate>() )
      {
        uiDesaturate.SetDesaturation( 0.0f );
      }
    }
    else if( NoUpgrade )
    {
      foreach( UIDesaturate uiDesaturate in GetComponentsInChildren<UIDesaturate>() )
      {
        uiDesaturate.SetDesaturation( 0.0f );
      }
    }
    else if( ability.unlockLevel > ability.Archetype.Level )
    {
      // Locked because the hero level is too low: red text and a fully desaturated card.
      level.text = string.Format( "TAVERN_REQUIRE_HERO_LEVEL".Localise(), ability.unlockLevel+1 );
      level.color = Color.red;
      foreach( UIDesaturate uiDesaturate in GetComponentsInChildren<UIDesaturate>() )
      {
        uiDesaturate.SetDesaturation( 1.0f );
      }
    }
    else
    {
      // Locked, but the hero level is met: white text, no desaturation.
      level.text = "TAVERN_LOCKED".Localise();
      level.color = Color.white;
      foreach( UIDesaturate uiDesaturate in GetComponentsInChildren<UIDesaturate>() )
      {
        uiDesaturate.SetDesaturation( 0.0f );
      }
    }

    // get or add the sprite streamer of the material image
    materialStreamer = materialImage.GetComponent<SpriteStreamer>();
    // Reuses an existing streamer so repeated Refresh calls do not stack components on the image.
    if( materialStreamer == null )
    {
      materialStreamer = materialImage.gameObject.AddComponent<SpriteStreamer>();
    }
    materialStreamer.Sprite = ability.craftingMaterial.onDemandUISprite;
    // Hides the card until the new material sprite streams in; Update restores the alpha once
    // isReadyToDisplay is true.
    fader.alpha = 0.0f;
  }

  /// <summary>
  /// Shows a message describing the ability's type. Types other than the three handled leave both
  /// strings empty, so no message is shown.
  /// </summary>
  public void ShowInfo()
  {
    string abilityTypeLoc = string.Empty;
    string abilityTypeMessageLoc = string.Empty;
    switch( ability.abilityType )
    {
      case ArchetypeAbility.AbilityType.Trait:
        abilityTypeLoc = "HERO_ABILITY_TRAIT".Localise();
        abilityTypeMessageLoc = "HERO_ABILITY_EFFECT_TRAIT_DESC".Localise();
        break;
      case ArchetypeAbility.AbilityType.Active: 
        abilityTypeLoc = "HERO_ABILITY_ACTIVE".Localise();
        abilityTypeMessageLoc = "HERO_ABILITY_EFFECT_ACTIVE_DESC".Localise();
        break;
      case ArchetypeAbility.AbilityType.Passive:
        abilityTypeLoc = "HERO_ABILITY_PASSIVE".Localise();
        abilityTypeMessageLoc = "HERO_ABILITY_EFFECT_PASSIVE_DESC".Localise();
        break;
    }
    if( abilityTypeLoc != string.Empty && abilityTypeMessageLoc != string.Empty )
    {
      MessageBoxManager.Instance.Enqueue(
        string.Format( "{0}:\n\n{1}", abilityTypeLoc, abilityTypeMessageLoc),
        true,
        new System.Collections.Generic.List<MessageBox.ButtonData>()
        {
          new MessageBox.ButtonData( "FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic )
        } );
    }
  }

  #region Authority
  /// <summary>
  /// Gold goes through Player.SpendGold. Its callback shows the connecting overlay and sends an
  /// "unlock_ability" command carrying the archetype and ability ids.
  /// </summary>
  void UnlockAbility()
  {
    Session.Instance.Player.SpendGold( ability.unlockGoldCost,
      () =>
      {
        ConnectingUI.Instance.Push();
        CommandManager.Command command = new CommandManager.Command();
        command.cmd = "unlock_ability";
        command.args.Add( "archetype", ability.Archetype.Id );
        command.args.Add( "ability", ability.Id );
        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add( command );

        // The costs are captured when the request is built, so validate compares the server's
        // figures with what the player was shown.
        int gold_cost = ability.unlockGoldCost;
        int material_cost = ability.unlockMaterialCost;

        // The overlay is popped before parsing. The response is read as an array whose first
        // element holds a "resp" object with integer gold_cost and material_cost; mismatches are
        // logged. The local state changes, and the method returns true, only when both costs
        // match.
        packet.validate = (object response) => {
          ConnectingUI.Instance.Pop();
          APPDebug.Log( APPDebug.Category.Commands, "Server  response: " + response );
          JArray array = response as JArray;
          JObject resp = array[0]["resp"] as JObject;
          var serverUnlockGold = (int)resp[ "gold_cost" ];
          var serverUnlockMaterial = (int)resp[ "material_cost" ];
          if( serverUnlockGold != gold_cost )
          {
            APPDebug.Log( "Expected: " + gold_cost.ToString() + ", Server: " + serverUnlockGold.ToString() );
          }
          if( serverUnlockMaterial != material_cost )
          {
            APPDebug.Log( "Expected: " + material_cost.ToString() + ", Server: " + serverUnlockMaterial.ToString() );
          }
          if( ( serverUnlockGold == gold_cost ) && ( serverUnlockMaterial == material_cost ) )
          {
            // Material is deducted locally here, as a negative add; gold is left to SpendGold.
            Session.Instance.Player.AddCraftingMaterials( ability.craftingMaterial, -ability.unlockMaterialCost );
            // Level becomes 0 before Refresh, so the card redraws as unlocked with the first
            // upgrade's costs.
            ability.Level = 0;
            Refresh();
            TavernUI.Instance.RefreshHeroes();
            QuestManager.Instance.OnUnlockAbility(ability.Archetype, ability);
            Analytics.OnArchetypeUnlockAbility(ability.Archetype, ability, ability.unlockGoldCost, ability.craftingMaterial, ability.unlockMaterialCost);
            //on success, spawn effect
            GameObject obj = GameObject.Instantiate( unlockEffect );
            // Passing false parents the effect to this card using local coordinates.
            obj.transform.SetParent(transform, false);
            Onboarding.OnboardingManager.Instance.PromptForRatingIfAppropriate(0.5f);
            return true;
          }
          return false;
        };
        CommandManager.Instance.AddPacket( packet );
      } );
  }

  /// <summary>
  /// Same request and validation pattern as UnlockAbility, but with the "upgrade_ability" command
  /// and the upgrade costs at the current level.
  /// </summary>
  void UpgradeAbility()
  {
    Session.Instance.Player.SpendGold( ability.GetUpgradeGoldCost(),
      () => 
      {
        ConnectingUI.Instance.Push();
        CommandManager.Command command = new CommandManager.Command();
        command.cmd = "upgrade_ability";
        command.args.Add( "archetype", ability.Archetype.Id );
        command.args.Add( "ability", ability.Id );
        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add( command );

        // Captured before Level++ below, so validation and analytics use the costs of the upgrade
        // being bought.
        int gold_cost = ability.GetUpgradeGoldCost();
        int material_cost = ability.GetUpgradeMaterialCost();

        packet.validate = (object response) => {
          ConnectingUI.Instance.Pop();
          APPDebug.Log( APPDebug.Category.Commands, "Server  response: " + response );
          JArray array = response as JArray; 
          JObject resp = array[0]["resp"] as JObject;
          var serverUpgradeGold = (int)resp[ "gold_cost" ];
          var serverUpgradeMaterial = (int)resp[ "material_cost" ];
          if( serverUpgradeGold != gold_cost )
          {
            APPDebug.Log( "Expected: " + gold_cost.ToString() + ", Server: " + serverUpgradeGold.ToString() );
          }
          if( serverUpgradeMaterial != material_cost )
          {
            APPDebug.Log( "Expected: " + material_cost.ToString() + ", Server: " + serverUpgradeMaterial.ToString() );
          }
          if( ( serverUpgradeGold == gold_cost ) && ( serverUpgradeMaterial == material_cost ) )
          {
            // The material is deducted before Level++, so GetUpgradeMaterialCost is read at the
            // level being upgraded from.
            Session.Instance.Player.AddCraftingMaterials( ability.craftingMaterial, -ability.GetUpgradeMaterialCost() );
            ability.Level++;
            Refresh();
            TavernUI.Instance.RefreshHeroes();
            QuestManager.Instance.OnUpgradeAbility(ability.Archetype, ability);
            Analytics.OnArchetypeUpgradeAbility(ability.Archetype, ability, gold_cost, ability.craftingMaterial, material_cost);
            // spawn effect on success
            GameObject obj = GameObject.Instantiate( unlockEffect );
            obj.transform.SetParent(transform, false);
            Onboarding.OnboardingManager.Instance.PromptForRatingIfAppropriate( 0.5f );
            return true;
          }
          return false;
        };
        CommandManager.Instance.AddPacket( packet );
      } );
  }
  #endregion
}
