/*
 * Code-behind for the main application view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace DALNEMEX.MVM.View
{
    public partial class MainApplicationView : UserControl
    {
        public MainApplicationView()
        {
            InitializeComponent();
        }
    }
}
