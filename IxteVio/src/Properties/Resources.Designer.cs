// Strongly typed access to Resources.resx (the designer class of the resx beside it).
using System.Globalization;
using System.Resources;

namespace IxteVio.Properties
{
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("IxteVio.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// The culture the strings are looked up in.
        /// </summary>
        internal static CultureInfo Culture
        {
            get { return CultureInfo.CurrentUICulture; }
        }

        internal static string MainProgramTitle
        {
            get { return ResourceManager.GetString("MainProgramTitle", Culture); }
        }

        internal static string OKStr
        {
            get { return ResourceManager.GetString("OKStr", Culture); }
        }

        internal static string ServiceStopedTitleStr
        {
            get { return ResourceManager.GetString("ServiceStopedTitleStr", Culture); }
        }

        internal static string ServiceStopedStr
        {
            get { return ResourceManager.GetString("ServiceStopedStr", Culture); }
        }

        internal static string StartServiceStr
        {
            get { return ResourceManager.GetString("StartServiceStr", Culture); }
        }

        internal static string VersionStr
        {
            get { return ResourceManager.GetString("VersionStr", Culture); }
        }

        internal static string UpdatedStr
        {
            get { return ResourceManager.GetString("UpdatedStr", Culture); }
        }

        internal static string LoginUrl1
        {
            get { return ResourceManager.GetString("LoginUrl1", Culture); }
        }

        internal static string LoginUrl1Dev
        {
            get { return ResourceManager.GetString("LoginUrl1Dev", Culture); }
        }

        internal static string LoginUrl
        {
            get { return ResourceManager.GetString("LoginUrl", Culture); }
        }

        internal static string HelpUrl
        {
            get { return ResourceManager.GetString("HelpUrl", Culture); }
        }

        internal static string NoSmartphoneStatus
        {
            get { return ResourceManager.GetString("NoSmartphoneStatus", Culture); }
        }

        internal static string DisabledStatus
        {
            get { return ResourceManager.GetString("DisabledStatus", Culture); }
        }

        internal static string NoInternetStatus
        {
            get { return ResourceManager.GetString("NoInternetStatus", Culture); }
        }

        internal static string ConnectingStatus
        {
            get { return ResourceManager.GetString("ConnectingStatus", Culture); }
        }

        internal static string CheckForUpdateStatus
        {
            get { return ResourceManager.GetString("CheckForUpdateStatus", Culture); }
        }

        internal static string DownloadingStatus
        {
            get { return ResourceManager.GetString("DownloadingStatus", Culture); }
        }

        internal static string OBRStatus
        {
            get { return ResourceManager.GetString("OBRStatus", Culture); }
        }

        internal static string EnableDaldaBexForOBRStr
        {
            get { return ResourceManager.GetString("EnableDaldaBexForOBRStr", Culture); }
        }

        internal static string ToggleTxtDisabledLine1
        {
            get { return ResourceManager.GetString("ToggleTxtDisabledLine1", Culture); }
        }

        internal static string ToggleTxtLine1
        {
            get { return ResourceManager.GetString("ToggleTxtLine1", Culture); }
        }

        internal static string DaldaBexColor
        {
            get { return ResourceManager.GetString("DaldaBexColor", Culture); }
        }
    }
}
