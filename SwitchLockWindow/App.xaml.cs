using System.Windows;

namespace SwitchLock
{
    /// <summary>
    /// The application that Startup.Main runs each window in
    /// </summary>
    public partial class App : Application
    {
    }
}
