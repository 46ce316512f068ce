/*
 * Counts the seconds since the view model was created and shows them as hh:mm:ss. Every five
 * minutes it writes the hours and minutes to the signed-in user's node in a Firebase Realtime
 * Database. The constructor resets the count and starts both loops. The one-second timer advances
 * the shared elapsed time, and the upload reads it.
 */
using System;
using System.Timers;
using System.Threading.Tasks;
using System.Windows;
using DALNEMEX.Core;
using DALNEMEX.Services;
using Firebase.Database;
using Firebase.Database.Query;

namespace DALNEMEX.MVM.ViewModel
{
    public class HomeViewModel : viewModel
    {
        private readonly INavigationService _navigationService;
        private readonly FirebaseClient _firebaseClient;
        private Timer _timer;
        /// <summary>
        /// Written by each timer tick and read by the five-minute upload.
        /// </summary>
        private TimeSpan _elapsedTime;
        private string _timerDisplay;
        public string TimerDisplay
        {
            get => _timerDisplay;
            set { _timerDisplay = value; OnPropertyChanged(nameof(TimerDisplay)); }
        }

        public HomeViewModel(INavigationService navigationService, FirebaseClient firebaseClient)
        {
            _navigationService = navigationService;
            _firebaseClient = firebaseClient;

            _elapsedTime = TimeSpan.Zero;
            TimerDisplay = "00:00:00";

            StartTimer();
        }

        private void StartTimer() {
            // Start the UI timer (1 second interval)
            _timer = new Timer(1000);
            _timer.Elapsed += TimerElapsed;
            _timer.Start();

            // Start periodic Firebase updates (every 5 minutes)
            Task.Run(async () => {
                while (true) {
                    await Task.Delay(TimeSpan.FromMinutes(5));
                    await UploadWorkHours();
                }
            });
        }

        private void TimerElapsed(object sender, ElapsedEventArgs e) {
            // One second is added per tick, so after 3725 ticks the display reads 01:02:05.
            _elapsedTime = _elapsedTime.Add(TimeSpan.FromSeconds(1));
            TimerDisplay = _elapsedTime.ToString(@"hh\:mm\:ss");
        }

        private async Task UploadWorkHours() {
            // The check runs on every five-minute pass, so the message appears again each time
            // while no user is signed in.
            if (string.IsNullOrEmpty(App.CurrentUserEmail)) {
                MessageBox.Show("You must be logged in to track work hours!", "Error", 
                              MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            try {
                var sanitizedEmail = App.CurrentUserEmail.Replace(".", ",");
                string today = DateTime.UtcNow.ToString("yyyy-MM-dd");

                var userRef = _firebaseClient.Child("Users").Child(sanitizedEmail);
                var existingData = await userRef.OnceSingleAsync<object>();

                // Only the hours and minutes components are sent. For 3725 seconds that is h=1 and
                // m.work.minutes=2, and the seconds are dropped.
                int hours = _elapsedTime.Hours;
                int minutes = _elapsedTime.Minutes;

                // The patch writes only h and m, and leaves the user node's other children in
                // place.
                await userRef.PatchAsync(new {
                    h = hours,
                    m = new {
                        work = new {
                            minutes = minutes
                        }
                    }
                });

            } catch (Exception) {
                MessageBox.Show("Failed to upload work hours. Check your internet connection.", "Error",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
