/*
 * Kinds of download that FileDownloader.DownloadFile takes: game or patch.
 */
namespace StellarCodexLauncher
{
    public enum EDownloadType
    {
        Game,
        Patch
    }
}
