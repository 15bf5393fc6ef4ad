/*
 * Connects FuseSDK events to the game: Awake subscribes one handler to each static FuseSDK event,
 * and OnDestroy removes the same set before the base teardown runs. Initialised starts false and
 * becomes true only when the SDK reports a session start. A completed rewarded ad is sent, by its
 * reward item, either to the bounty system or to a queued server command, and closing an ad
 * reloads the player's audio preferences. The remaining handlers accept their arguments and do
 * nothing.
 */
using UnityEngine;
using FuseMisc;

public class FuseIntegration : Singleton<FuseIntegration> 
{
    public bool Initialised { get; private set; }

    protected override void Awake ()
    {
     	base.Awake();

        Initialised = false;

        // These are static events, so each subscription here needs a matching removal in
        // OnDestroy; otherwise the SDK would keep calling into this instance after it is
        // destroyed.
        FuseSDK.SessionStartReceived += FuseSDK_SessionStartReceived;
        FuseSDK.SessionLoginError += FuseSDK_SessionLoginError;
        FuseSDK.AdAvailabilityResponse += FuseSDK_AdAvailabilityResponse;
        FuseSDK.AdWillClose += FuseSDK_AdWillClose;
        FuseSDK.RewardedAdCompletedWithObject += FuseSDK_RewardedAdCompletedWithObject;
        FuseSDK.IAPOfferAcceptedWithObject += FuseSDK_IAPOfferAcceptedWithObject;
        FuseSDK.VirtualGoodsOfferAcceptedWithObject += FuseSDK_VirtualGoodsOfferAcceptedWithObject;
        FuseSDK.PurchaseVerification += FuseSDK_PurchaseVerification;
        FuseSDK.GameConfigurationReceived += FuseSDK_GameConfigurationReceived;
        FuseSDK.NotificationAction += FuseSDK_NotificationAction;
        FuseSDK.NotificationWillClose += FuseSDK_NotificationWillClose;
    }

    protected override void OnDestroy ()
	{
        FuseSDK.SessionStartReceived -= FuseSDK_SessionStartReceived;
        FuseSDK.SessionLoginError -= FuseSDK_SessionLoginError;
        FuseSDK.AdAvailabilityResponse -= FuseSDK_AdAvailabilityResponse;
        FuseSDK.AdWillClose -= FuseSDK_AdWillClose;
        FuseSDK.RewardedAdCompletedWithObject -= FuseSDK_RewardedAdCompletedWithObject;
        FuseSDK.IAPOfferAcceptedWithObject -= FuseSDK_IAPOfferAcceptedWithObject;
        FuseSDK.VirtualGoodsOfferAcceptedWithObject -= FuseSDK_VirtualGoodsOfferAcceptedWithObject;
        FuseSDK.PurchaseVerification -= FuseSDK_PurchaseVerification;
        FuseSDK.GameConfigurationReceived -= FuseSDK_GameConfigurationReceived;
        FuseSDK.NotificationAction -= FuseSDK_NotificationAction;
        FuseSDK.NotificationWillClose -= FuseSDK_NotificationWillClose;

        base.OnDestroy();
	}

    void FuseSDK_SessionStartReceived()
    {
        Initialised = true;
    }

    void FuseSDK_SessionLoginError(FuseMisc.FuseError obj)
    {
    }

    void FuseSDK_AdAvailabilityResponse(bool adAvailable, FuseMisc.FuseError error)
    {
    }

    void FuseSDK_AdWillClose()
    {
        Session.Instance.Player.LoadAudioPreferences();
    }

    void FuseSDK_RewardedAdCompletedWithObject(RewardedInfo rewardedInfo)
    {
        APPDebug.Log(rewardedInfo.ToString());

        // Reward items are matched by exact, case-sensitive string, and an item that matches
        // neither branch grants nothing but still triggers the preloads below.
        if (rewardedInfo.RewardItem == "bounty_reward_increase")
        {
            Singleton<BountyManager>.Instance.WatchIncentivisedVideo(null);
            Analytics.OnBountiesAdEnds();
        }
        else if (rewardedInfo.RewardItem == "drop_rate")
        {
            CommandManager.Command command = new CommandManager.Command();
            command.cmd = "watch_incentivised_video";

            CommandManager.Packet packet = new CommandManager.Packet();

            packet.commands.Add(command);
            // The validate callback ignores the server response, refreshes stamina from the player
            // and reports success.
            packet.validate = delegate(object response)
            {
                Session.Instance.Player.PullStamina();
                return true;
            };

            // The command is only queued here, so the stamina refresh runs from the validate
            // callback rather than at this point.
            CommandManager.Instance.AddPacket(packet);

            Analytics.OnCampaignAdEnds();
        }

        // Queues the next ad load for both zones after every rewarded completion, whichever reward
        // item came back.
        FuseSDK.PreloadAdForZoneID("YOUR_FUSE_ZONE_ID_1");
		FuseSDK.PreloadAdForZoneID("YOUR_FUSE_ZONE_ID_2");
    }

    void FuseSDK_IAPOfferAcceptedWithObject(FuseMisc.IAPOfferInfo iapOfferInfo)
    {
    }

    void FuseSDK_VirtualGoodsOfferAcceptedWithObject(FuseMisc.VGOfferInfo vgOfferInfo)
    {
    }

    void FuseSDK_PurchaseVerification(int verified, string transactionId, string originalTransactionId)
    {
    }

    void FuseSDK_GameConfigurationReceived()
    {
    }

    void FuseSDK_NotificationAction(string action)
    {
    }

    void FuseSDK_NotificationWillClose()
    {
    }
}
