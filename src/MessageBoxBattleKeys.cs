/*
 * Popup for buying guild war battle keys with gems, offering either one key or all remaining keys.
 * Every frame it recomputes the remaining count, texts and prices from the active war and rebinds
 * both buttons; each purchase closes the popup, and on destroy it clears the controller's
 * reference to it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class MessageBoxBattleKeys : MonoBehaviour
{
    public TextMeshProUGUI Description;
    public TextMeshProUGUI KeysRemaining;
    public TextMeshProUGUI TimeRemaining;
    public Button SingleKeyBuyButton;
    public TextMeshProUGUI SingleKeyCount;
    public TextMeshProUGUI SingleKeyBuyAmount;
    public Button MaxKeyBuyButton;
    public TextMeshProUGUI MaxKeyCount;
    public TextMeshProUGUI MaxKeyBuyAmount;
    public GameObject MaxKeyLayout;

    void OnDestroy()
    {
        Singleton<GuildWarController>.Instance.BattleKeysPopupInstance = null;
    }

    void Update()
    {
        GuildWarEvent war = Singleton<GuildWarController>.Instance.ActiveGuildWarEvent;
        if (war == null)
            return;

        // Keys still purchasable in this war; with a maximum of 5 and 2 already bought, 3 remain
        // and the max option costs three times the single key price.
        int keysRemaining = war.maximumPurchasableBattleKeys - Singleton<Session>.Instance.Player.BattleKeysPurchasedDuringCurrentWar;
        string duration = RealtimeManager.TimeSpanToString(new System.TimeSpan(0, 0, Singleton<GuildWarController>.Instance.SecondsToEndOfWar));

        this.Description.text = string.Format("GUILD_WARS_BUY_MORE_KEYS_DESC".Localise(), war.maximumPurchasableBattleKeys);
        this.KeysRemaining.text = string.Format("GUILD_WARS_REMAINING_KEYS".Localise(), keysRemaining);
        this.TimeRemaining.text = string.Format("GUILD_WARS_REMAINING_WAR_DURATION".Localise(), duration);

        this.SingleKeyBuyAmount.text = Singleton<GuildWarController>.Instance.battleKeyGemsCost.ToString();
        this.SingleKeyCount.text = string.Format("GUILD_WARS_KEY_COUNT".Localise(), 1);
        // Listeners are replaced every frame so each button captures the current key count.
        this.SingleKeyBuyButton.onClick.RemoveAllListeners();
        this.SingleKeyBuyButton.onClick.AddListener(delegate ()
        {
            Singleton<GuildWarController>.Instance.PurchaseBattleKeys(1);
            Close();
        });

        // With exactly one key left the max option would duplicate the single one, so it is
        // hidden.
        if (keysRemaining == 1)
            MaxKeyLayout.SetActive(false);
        else
        {
            MaxKeyLayout.SetActive(true);
            this.MaxKeyBuyAmount.text = (Singleton<GuildWarController>.Instance.battleKeyGemsCost * keysRemaining).ToString();
            this.MaxKeyCount.text = string.Format("GUILD_WARS_KEY_COUNT".Localise(), keysRemaining);
            this.MaxKeyBuyButton.onClick.RemoveAllListeners();
            this.MaxKeyBuyButton.onClick.AddListener(delegate ()
            {
                Singleton<GuildWarController>.Instance.PurchaseBattleKeys(keysRemaining);
                Close();
            });
        }
    }

    public void Close()
    {
        Destroy(gameObject);
    }
}
