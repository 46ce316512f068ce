/*
 * Handles the sign-in form. SignInCommand takes the password from the PasswordBox and signs in to
 * Firebase, keeping the credential, ID token and email in App's static properties and saving the
 * email for the next start. It then signs in to the HR portal with the same email and password and
 * opens the main window. A Firebase failure shows a message and stops there, while an HR portal
 * failure is only written to the console.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using DALNEMEX.Core;
using DALNEMEX.Services;
using Firebase.Auth;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DALNEMEX.MVM.ViewModel
{
    /// <summary>
    /// Signs the user in to Firebase and to the HR portal, then shows the main window.
    /// </summary>
    public class LoginViewModel : viewModel
    {
        private readonly FirebaseAuthClient _authClient;
        private readonly INavigationService _navigationService;
        private string _email;
        public string Email
        {
            get => _email;
            set { _email = value; OnPropertyChanged(nameof(Email)); }
        }

        // The parameter is the PasswordBox, since a password cannot be bound.
        public RelayCommand SignInCommand { get; set; }

        public LoginViewModel(FirebaseAuthClient authClient, INavigationService navigationService)
        {
            _authClient = authClient;
            _navigationService = navigationService;
            // Fills in the email saved after the last successful sign-in.
            Email = DALNEMEX.Properties.Settings.Default.email;
            // The cast throws if the command is bound with any parameter other than a PasswordBox.
            SignInCommand = new RelayCommand(o => SignIn(((PasswordBox)o).Password));
        }

        /// <summary>
        /// async void, so the command returns at the first await, before sign-in finishes.
        /// </summary>
        private async void SignIn(string password)
        {
            if (string.IsNullOrEmpty(Email) || string.IsNullOrEmpty(password))
            {
                MessageBox.Show("Enter your email and password.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                App.CurrentUser = await _authClient.SignInWithEmailAndPasswordAsync(Email, password);
                // Stored so that every database client sends this token with its requests.
                App.FirebaseAuthToken = await App.CurrentUser.User.GetIdTokenAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Sign-in failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Saved only after Firebase accepts the sign-in, so a failed attempt keeps the
            // previously saved email.
            App.CurrentUserEmail = Email;
            DALNEMEX.Properties.Settings.Default.email = Email;
            DALNEMEX.Properties.Settings.Default.Save();

            #region API to sign in to the HR portal
            try
            {
                using var httpClient = new HttpClient();
                var content = new StringContent(
                    JsonConvert.SerializeObject(new { email = Email, password }),
                    Encoding.UTF8,
                    "application/json"
                );
                var response = await httpClient.PostAsync("https://hr-portal.example/hr/public/api/login", content);
                // The status code is not checked: a JSON body without a token key leaves the token
                // null, and a body that is not a JSON object throws into the catch below.
                App.SellebexAuthToken = (string)JObject.Parse(await response.Content.ReadAsStringAsync())["token"];
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Login] HR portal sign-in error: " + ex.Message);
            }
            #endregion

            // Reached once Firebase sign-in succeeds, whether or not the HR portal sign-in worked.
            _navigationService.ShowMainWindow();
        }
    }
}
