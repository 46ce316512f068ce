/*
 * Main window; it gives the Home and Timer elements from its XAML separate view models, both
 * supplied by the container.
 */
using System.Windows;
using DALNEMEX.MVM.ViewModel;

namespace DALNEMEX.MVM.View
{
    internal partial class MainWindow : Window
    {
        public MainWindow(HomeViewModel homeViewModel, MainApplicationViewModel mainApplicationViewModel)
        {
            InitializeComponent();
            Home.DataContext = homeViewModel;
            Timer.DataContext = mainApplicationViewModel;
        }
    }
}
