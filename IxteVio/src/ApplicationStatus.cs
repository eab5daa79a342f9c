/*
 * Lists the states the application can be in; SettingsPage chooses its admin button label and
 * action from them.
 */
using System.Windows;

namespace IxteVio
{
    public enum ApplicationStatus
    {
        Active,
        Updating,
        Downloading,
        NoInternet,
        Connecting,
        Deactive,
        ObrReady,
        ObrActive,
    }
}
