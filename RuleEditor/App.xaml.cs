using System.Windows;

namespace RuleEditor {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {

            /// <summary>
            /// There is no startup code here; the first window comes from StartupUri in App.xaml.
            /// </summary>
            public App()
            {
            }
    }
}
