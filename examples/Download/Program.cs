/*
 * Runs one download from the command line: arguments fill LauncherForm's static sign-in fields,
 * then each progress fraction from FileDownloader.DownloadFile prints as a percentage.
 */
using System;
using StellarCodexLauncher;

namespace Download
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Argument order: 0 URL, 1 download type, 2 file name, 3 destination, 4 email (also
            // the user), 5 password.
            LauncherForm.email = args[4];
            LauncherForm.password = args[5];
            LauncherForm.IsOnline = true;
            LauncherForm.user = args[4];
            SpeedMessager messager = new SpeedMessager(Console.WriteLine);
            EDownloadType downloadType = Enum.Parse<EDownloadType>(args[1], true);
            foreach (float progress in FileDownloader.DownloadFile(args[0], args[2], downloadType, args[3], messager))
            {
                // A fraction of 0.4567 prints as 45.7%.
                Console.WriteLine((progress * 100).ToString("0.0") + "%");
            }
        }
    }
}
