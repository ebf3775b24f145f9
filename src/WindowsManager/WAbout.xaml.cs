/*
 * Shows the About window; all of its contents come from its XAML markup.
 */
using System.Windows;

namespace WindowsManager
{
    /// <summary>
    /// WAbout.xaml 的交互逻辑
    /// </summary>
    public partial class WAbout : Window
    {
        public WAbout()
        {
            InitializeComponent();
        }
    }
}
