/*
 * Tracks the loading of one named asset bundle by polling AssetBundleManager. Update returns true
 * while the bundle is not yet loaded, and IsDone and CompletedSuccessfully report whether it
 * finished and whether it finished without error.
 */
#define DEBUG_ASSETBUNDLE
#define DEBUG_WITHOUT_ASSETBUNDLE

namespace AssetBundles
{
    public class AssetBundleDownloadOperation : AssetBundleLoadOperation
    {
        string m_AssetBundleName;
        string m_DownloadingError;

        public AssetBundleDownloadOperation(string assetbundleName)
        {
            m_AssetBundleName = assetbundleName;
        }

        public override bool Update()
        {
            // The out argument overwrites m_DownloadingError on every poll, so IsDone sees the
            // latest error.
            return AssetBundleManager.GetLoadedAssetBundle(m_AssetBundleName, out m_DownloadingError) == null;
        }

        public override bool IsDone()
        {
            // A recorded error counts as done, so a failed download ends the operation instead of
            // waiting forever.
            if (m_DownloadingError != null)
            {
                APPDebug.LogError(m_DownloadingError);
                return true;
            }

            return AssetBundleManager.GetLoadedAssetBundle(m_AssetBundleName, out m_DownloadingError) != null;
        }
        public override bool CompletedSuccessfully()
        {
            return IsDone() && (m_DownloadingError == null);
        }
    }
}
