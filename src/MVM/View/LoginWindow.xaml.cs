/*
 * Sign-in window; the container passes in LoginViewModel, which becomes the data context for its
 * bindings.
 */
using System.Windows;
using DALNEMEX.MVM.ViewModel;

namespace DALNEMEX.MVM.View
{
    public partial class LoginWindow : Window
    {
        public LoginWindow(LoginViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
