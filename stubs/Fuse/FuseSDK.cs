// Stand-in for the Fuse ads SDK (FuseSDK and the FuseMisc types): no session starts and no ad is ever ready; showing an
// ad shows nothing and reports it closed at once.
using System;
using System.Collections.Generic;
using FuseMisc;

public static class FuseSDK
{
	public static event Action SessionStartReceived;
	public static event Action<FuseError> SessionLoginError;
	public static event Action<bool, FuseError> AdAvailabilityResponse;
	public static event Action AdWillClose;
	public static event Action<RewardedInfo> RewardedAdCompletedWithObject;
	public static event Action<IAPOfferInfo> IAPOfferAcceptedWithObject;
	public static event Action<VGOfferInfo> VirtualGoodsOfferAcceptedWithObject;
	public static event Action<int, string, string> PurchaseVerification;
	public static event Action GameConfigurationReceived;
	public static event Action<string> NotificationAction;
	public static event Action NotificationWillClose;

	/// <summary>The user id that rewarded videos would be credited to.</summary>
	public static string RewardedVideoUserID { get; private set; }

	public static void SetRewardedVideoUserID(string userID)
	{
		RewardedVideoUserID = userID;
	}

	public static void PreloadAdForZoneID(string zoneID)
	{
		AdAvailabilityResponse?.Invoke(false, FuseError.NOT_CONNECTED);
	}

	public static void ShowAdForZoneID(string zoneID, Dictionary<string, string> options)
	{
		AdAvailabilityResponse?.Invoke(false, FuseError.NOT_CONNECTED);
		AdWillClose?.Invoke();
	}
}

namespace FuseMisc
{
	public enum FuseError
	{
		NONE,
		NOT_CONNECTED
	}

	public struct RewardedInfo
	{
		public string RewardItem;

		public override string ToString() { return "RewardedInfo: " + RewardItem; }
	}

	public struct IAPOfferInfo
	{
	}

	public struct VGOfferInfo
	{
	}

	public static class Constants
	{
		public const string RewardedAdOptionKey_ShowPreRoll = "FuseRewardedAdOptionKey_ShowPreRoll";
		public const string RewardedAdOptionKey_ShowPostRoll = "FuseRewardedAdOptionKey_ShowPostRoll";
	}
}
