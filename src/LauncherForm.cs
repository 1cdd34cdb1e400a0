/*
 * Process-wide static sign-in state, set by callers before downloading.
 */
namespace StellarCodexLauncher
{
    public class LauncherForm
    {
        public static string email;
        public static string password;
        public static bool IsOnline;
        public static object user;
    }
}
