/*
 * Starts the program by building a generic host whose container holds the Firebase sign-in client,
 * the navigation service, the view models and both windows, then resolves and shows the sign-in
 * window. The static properties hold the signed-in session that the sign-in view model fills in.
 * GetAuthenticatedFirebaseClient reads FirebaseAuthToken each time a request is sent, so a
 * database client made before sign-in still sends the token set later.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using DALNEMEX.MVM.View;
using DALNEMEX.MVM.ViewModel;
using DALNEMEX.Services;
using Firebase.Auth;
using Firebase.Database;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DALNEMEX
{
    public partial class App : Application
    {
        private static IHost _host;

        public static string CurrentUserEmail { get; set; }
        public static UserCredential CurrentUser { get; set; }
        public static string FirebaseAuthToken { get; set; }
        // The HR portal's bearer token for clock_in and clock_out.
        public static string SellebexAuthToken { get; set; }

        /// <summary>A client on the configured database that signs each request with the current token.</summary>
        public static FirebaseClient GetAuthenticatedFirebaseClient()
        {
            // The database URL comes from the host's configuration, so this only works once
            // OnStartup has built _host.
            return new FirebaseClient(_host.Services.GetRequiredService<IConfiguration>()["Firebase:DatabaseUrl"],
                new FirebaseOptions { AuthTokenAsyncFactory = () => Task.FromResult(FirebaseAuthToken) });
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The content root is the program's folder, so the default builder reads its
            // configuration files from there and not from the working directory.
            _host = Host.CreateDefaultBuilder()
                .UseContentRoot(AppContext.BaseDirectory)
                .ConfigureServices((context, services) =>
                {
                    services.AddSingleton(new FirebaseAuthClient(new FirebaseAuthConfig
                    {
                        ApiKey = context.Configuration["Firebase:ApiKey"],
                        AuthDomain = context.Configuration["Firebase:AuthDomain"]
                    }));
                    services.AddSingleton<INavigationService, NavigationService>();
                    // Transient, so each view model that asks gets a fresh client, and every
                    // client shares the one static token.
                    services.AddTransient(_ => GetAuthenticatedFirebaseClient());
                    services.AddTransient<LoginViewModel>();
                    services.AddTransient<HomeViewModel>();
                    services.AddTransient<MainApplicationViewModel>();
                    services.AddTransient<LoginWindow>();
                    services.AddTransient<MainWindow>();
                })
                .Build();
            // Resolving the window through the container builds its LoginViewModel with the
            // registered auth client and navigation service.
            _host.Services.GetRequiredService<LoginWindow>().Show();
        }
    }
}
