/*
 * Code-behind for the home view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace DALNEMEX.MVM.View
{
    public partial class HomeView : UserControl
    {
        public HomeView()
        {
            InitializeComponent();
        }
    }
}
