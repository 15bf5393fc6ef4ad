/*
 * Shows one guild booster request as a chat row. Assigning BoosterRequest fills the gem, the
 * localised type label and the progress count, works out the row's age from server time, and then
 * calls RefreshUI. RefreshUI tints the background by who owns the request and rewires the donate
 * and view buttons. Whether those buttons are visible is decided separately, by predicates
 * registered in Awake and re-evaluated in every Update after the base class update. Donating and
 * viewing open windows on the GuildUI's guildInfo.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

public class GuildBoosterRequestMessageUI : GuildChatBase
{
    public Text playerName;

    public TextMeshProUGUI boosterType;
    public TextMeshProUGUI progressText;
    public Image elementGem;

    public Button donateButton;
    public Button viewButton;

    public Image bg;
    public Color playerColor;
    public Color otherColor;
    /// <summary>
    /// Null until the property is set, and it must be assigned before the first Update, because the
    /// activation predicates registered in Awake read it.
    /// </summary>
    private GuildController.ChatItemBoosterRequest boosterRequest;

    private ActivationController activation = new ActivationController();

    public string PlayerName
    {
        set
        {
            // Appends a colon after the name.
            playerName.text = value + ":";
        }
    }

    public GuildController.ChatItemBoosterRequest BoosterRequest
    {
        get
        {
            return boosterRequest;
        }
        set
        {
            boosterRequest = value;

            // For the Neutral element the gem stays hidden; other elements only swap the sprite and
            // never reactivate it.
            if( boosterRequest.Request.element == Card.ECardElement.Neutral ) elementGem.gameObject.SetActive(false);
            else elementGem.sprite = Singleton<CardManager>.Instance.ElementSprites[ (int)boosterRequest.Request.element ].ElementIcon;
            // The key is GUILD_BOOSTERS_ followed by the element's name in upper case.
            boosterType.text = StringExtension.Localise(string.Format("GUILD_BOOSTERS_{0}", boosterRequest.Request.element.ToString().ToUpper()));

            progressText.text = string.Format( "({0}/{1})", boosterRequest.Request.donations.Count, 
                                                            Singleton<GuildController>.Instance.numberOfBoostersToRequest );


            // Server seconds are multiplied by 1000 to match the request's timestamp, which
            // RequestBoosters stores in milliseconds. For example, server time 1000 s with a
            // timestamp of 940000 ms gives a 60-second lifetime.
            lifeTime = System.TimeSpan.FromMilliseconds( Singleton<Shop>.Instance.ServerTimeSeconds*1000-boosterRequest.TimeStamp );
            UpdateTimeStamp();
            RefreshUI();
        }
    }

    /// <summary>
    /// Gives 0 until a request is assigned.
    /// </summary>
    protected override long GetTimeStamp()
    {
        return boosterRequest != null ? boosterRequest.TimeStamp : 0;
    }

    /// <summary>
    /// Removes the old donate listeners first, so repeated refreshes do not stack several handlers
    /// on the same button.
    /// </summary>
    public void RefreshUI()
    {
        donateButton.onClick.RemoveAllListeners();

        if( bg && boosterRequest != null )
        {
            bg.color = boosterRequest.Request.playerId == Singleton<Session>.Instance.PlayerId ? playerColor : otherColor;
        }

        // Donating needs at least one owned feeder card of the requested element whose rarity is
        // at or below maxGiftRarity; null cards are skipped. For the player's own request the
        // button gets no listener, but it is still shown without desaturation.
        bool hasFeederCards = false;
        for(int i=0;i<Singleton<Session>.Instance.Player.FeederCards.Count;i++)
        {
            FeederCard fc = Singleton<Session>.Instance.Player.FeederCards[i];
            if(fc != null && boosterRequest != null && fc.Element == boosterRequest.Request.element && fc.rarity <= Singleton<GuildController>.Instance.maxGiftRarity)
            {
                hasFeederCards = true;
                break;
            }
        }
        if( hasFeederCards )
        {
            if( boosterRequest.Request.playerId != Singleton<Session>.Instance.PlayerId )
            {
                donateButton.onClick.AddListener( delegate()
                {
                    Singleton<GuildUI>.Instance.guildInfo.PopulateDonateBoosterWindow( boosterRequest.Request );
                });
            }

            // Full colour is restored only when a UIDesaturate is already present; the else branch
            // adds one when it is missing.
            UIDesaturate ds = donateButton.GetComponent<UIDesaturate>();
            if( ds != null ) ds.SetDesaturation( 0f );
        }
        else
        {
            // With no suitable card, the button stays clickable but only shows the "no boosters
            // available" message, and it is greyed out.
            donateButton.onClick.AddListener( delegate()
            {
                Singleton<MessageBoxManager>.Instance.Enqueue(
                    StringExtension.Localise ( "GUILD_NO_BOOSTERS_AVAILABLE" ),
                    true,
                    new List<MessageBox.ButtonData>{
                        new MessageBox.ButtonData( StringExtension.Localise ( "FE_OK" ), MessageBox.ButtonData.ButtonType.Generic )
                    },
                    null,
                    null,
                    null
                );
            });

            UIDesaturate ds = donateButton.GetComponent<UIDesaturate>(); 
            if( ds == null )
            {
                ds = donateButton.gameObject.AddComponent<UIDesaturate>();
            }
            ds.SetDesaturation( 1f );
        }

        // Only the requester's own row gets a view handler.
        viewButton.onClick.RemoveAllListeners();
        if( boosterRequest.Request.playerId == Singleton<Session>.Instance.PlayerId )
        {
            viewButton.onClick.AddListener( delegate()
            {
                Singleton<GuildUI>.Instance.guildInfo.PopulateViewDonationWindow( boosterRequest.Request, false );
            });
        }

        if( progressText )
        {
            progressText.text = string.Format( "({0}/{1})", boosterRequest.Request.donations.Count, 
                                                            Singleton<GuildController>.Instance.numberOfBoostersToRequest );
        }
    }

    /// <summary>
    /// Donating needs three things at once: the request is someone else's, this player has not
    /// donated to it yet, and it is not full. For example, numberOfBoostersToRequest 3 with 3
    /// donations blocks any further donation.
    /// </summary>
    public bool CanDonateTo()
    {
        return boosterRequest.Request.playerId != Singleton<Session>.Instance.PlayerId && 
            !boosterRequest.Request.HasDonated( Singleton<Session>.Instance.PlayerId ) && 
            boosterRequest.Request.donations.Count < Singleton<GuildController>.Instance.numberOfBoostersToRequest;
    }

    private void Awake()
    {
        activation.Add( donateButton.gameObject, () => CanDonateTo() );
        // The view button shows only for the player's own request once it has at least one
        // donation.
        activation.Add( viewButton.gameObject, () =>
        {
            return boosterRequest.Request.playerId == Singleton<Session>.Instance.PlayerId && boosterRequest.Request.donations.Count > 0;
        } );
    }

    /// <summary>
    /// Runs the base class's per-frame work first, then re-evaluates which buttons are visible.
    /// </summary>
    public override void Update()
    {
        base.Update();
        activation.Update();
    }
}
