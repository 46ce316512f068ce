/*
 * Swaps the sign-in window for the main window, resolving it from the service container so its
 * view models are injected.
 */
using System;
using System.Windows;
using DALNEMEX.MVM.View;
using Microsoft.Extensions.DependencyInjection;

namespace DALNEMEX.Services
{
    public class NavigationService : INavigationService
    {
        private readonly IServiceProvider _services;

        public NavigationService(IServiceProvider services)
        {
            _services = services;
        }

        public void ShowMainWindow()
        {
            Window signInWindow = Application.Current.MainWindow;
            Window mainWindow = _services.GetRequiredService<MainWindow>();
            // The new window becomes the main one before the old one closes, so an
            // OnMainWindowClose shutdown mode does not end the program.
            Application.Current.MainWindow = mainWindow;
            mainWindow.Show();
            // Application.Current.MainWindow may be null.
            signInWindow?.Close();
        }
    }
}
