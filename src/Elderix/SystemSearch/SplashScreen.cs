using System.Windows.Forms;
using System.Threading;
using Elderix.SystemSearch.Utility;

namespace Elderix.SystemSearch
{
    public sealed class SplashScreen
    {
        private static frmSplash splash = null;

        private static Thread th;

        private static bool _updatesAreRunning;

        public static bool isActive { get; private set; }

        public static void ShowSplashScreen(string currentVersion)
        {
            // Set before the thread starts, so that a closeSplashScreen that comes before the
            // form exists still closes it.
            SplashScreen.isActive = true;
            th = new Thread(new ParameterizedThreadStart(SpawnSplash));
            th.IsBackground = true;
            th.Name = "SpawnSplashThread";
            th.Start(currentVersion);
        }

        /// <summary>
        /// Update process not finished ?
        /// </summary>
        public static bool updatesAreRunning
        {
            get
            {
                if (splash == null)
                {
                    return false;
                }
                else
                {
                    return _updatesAreRunning;
                }
            }
            set
            {
                _updatesAreRunning = value;
            }
        }

        /// <summary>
        /// Update closing for simple exit
        /// </summary>
        /// <param name="updateOnClose"></param>
        public static void closeSplashScreen(bool updateOnClose)
        {
            if (updateOnClose)
                isActive = false;
            if (splash != null)
                splash.ISClosing = true;
            Log.debug("Splash Screen is closing....");
            // The splash thread must be done before the caller builds its next form: Mono's
            // drawing is not safe on two UI threads at once.
            th.Join();
        }       

        private static void SpawnSplash(object currentVersion)
        {
            splash = new frmSplash();
            splash.resetTimerForDetection(currentVersion);
            splash.Focus();
            splash.ShowDialog();
            splash.Dispose();
            Log.info("Splash Screen destroyed.");
        }
    }
}
