/*
 * A plain window that only loads its markup-defined splash layout.
 */
using System.Windows;

namespace PraxismanagerV2.Views.Windows
{
    public partial class SplashScreenWindow : Window
    {
        public SplashScreenWindow()
        {
            InitializeComponent();
        }
    }
}
