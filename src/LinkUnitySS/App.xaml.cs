/*
 * Reads the command-line arguments at startup and stores them in static properties of
 * ScanSnapProcessor. A single argument becomes ResultPath, "/s" followed by a path becomes
 * SettingAppPath, and any other form clears both.
 */
using System.Windows;
using ScanSnapProcessor;

namespace LinkUnitySS
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Command line argument
            // ex) LinkUnity "result file path"
            // ex) LinkUnity /s 2015/06/__scanning__\scan001.ini
            if (e.Args.Length == 1)
            {
                ScanSnapProcessor.ScanSnapProcessor.ResultPath = e.Args[0];
            }
            else if ((e.Args.Length == 2)&&(e.Args[0] == "/s"))
            {
                ScanSnapProcessor.ScanSnapProcessor.SettingAppPath = e.Args[1];
            }
            else
            {
                // Any other argument count, including none, lands here, so both paths read as null
                // instead of a value left from an earlier assignment.
                ScanSnapProcessor.ScanSnapProcessor.ResultPath = null;
                ScanSnapProcessor.ScanSnapProcessor.SettingAppPath = null;
            }
            return;
        }
    }
}
