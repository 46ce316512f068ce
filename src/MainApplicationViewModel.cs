/*
 * Tracks one user's working time per day for a WPF view. A single command toggles a session in and
 * out: it reports clock-in and clock-out to an HR web endpoint and starts or stops a set of
 * timers. While a session runs, a one-second tick adds to the in-memory elapsed time, which every
 * other path reads. A 30-second timer writes that time, with the day's start and end times, into
 * an encrypted local file. A 5-minute timer appends an encrypted line to a per-day text backup,
 * and a background loop patches Firebase every ten minutes. On the first start, or when the online
 * date has moved on, the day's earlier time is loaded from Firebase or the local file so counting
 * continues; idle and reminder prompts can end a session through the same toggle.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Firebase.Database;
using Firebase.Auth;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Firebase.Database.Query;
using System.Windows.Input;
using System.Timers;
using System.Windows;
using DALNEMEX.Services;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using DALNEMEX.Core;
/// <summary>
/// One day's record, kept both in the local file and under a date key in Firebase. The times are
/// stored as formatted text, and WorkingTime is the field that every total is summed from.
/// </summary>
public class DayWorkHours
{
    public string Date { get; set; }
    public string StartTime { get; set; } // Format: hh:mm:ss tt
    public string EndTime { get; set; }    // Format: hh:mm:ss tt
    public string WorkingTime { get; set; } // Format: hh:mm:ss
}
/// <summary>
/// Content of the local file for a single user, and also the shape read back from the user's
/// Firebase node. DaysWorkHours is keyed by "yyyy-MM-dd", and TotalWorkTime is the sum of all days
/// written as TimeSpan text.
/// </summary>
public class LocalWorkHoursData
{
    public string Email { get; set; }
    public Dictionary<string, DayWorkHours> DaysWorkHours { get; set; }
    public string TotalWorkTime { get; set; }
}
namespace DALNEMEX.MVM.ViewModel
{
    internal class MainApplicationViewModel: Core.viewModel
    {
        private readonly INavigationService _navigationService;
        private readonly FirebaseAuthClient _authClient;
        // Firebase connection comes from the App.cs
        private FirebaseClient _firebaseClient;


        // Timer fields
        private System.Timers.Timer _timer;
        /// <summary>
        /// Holds the day's whole working time, not just this run's. LoadLastSession seeds it with
        /// the earlier total and each tick adds one second, so every save and upload writes it as
        /// the day's full WorkingTime.
        /// </summary>
        private TimeSpan _localSessionElapsedTime;
        private bool _isDisposed;
        private string _timerDisplay;
        private string _loggedemail;
        private string _startButtonState;
        private string _startButtonColor;
        /// <summary>
        /// A relative path, so it resolves against the process's current directory. The content is
        /// the encrypted JSON of LocalWorkHoursData.
        /// </summary>
        private static readonly string jsonFilePath = "WorkHours.cynotor";
        /// <summary>
        /// Minutes between "continue?" prompts. It starts from the saved user setting, and the tick
        /// handler raises it to 10 when it is lower.
        /// </summary>
        private int _notificationTimer;
        /// <summary>
        /// True from the end of a start until a stop. It decides which way the toggle goes, and it
        /// keeps the periodic upload loop alive.
        /// </summary>
        bool isTimerStarted = false;
        /// <summary>
        /// Set at the start of LoadLastSession, even when that load returns early, so prior time is
        /// fetched once per view model unless the date changes.
        /// </summary>
        bool isLoadingDone = false;
        /// <summary>
        /// While false, the next upload with a connection runs a full SyncWithFirebase first. An
        /// upload that finds no connection clears it again, so the following online upload resyncs.
        /// </summary>
        private bool isDataSynced = false; // Track sync status
        /// <summary>
        /// Blocks re-entry into StartTimer across its awaits. It also keeps the tick handler from
        /// overwriting status text such as "Clocking out..." while a toggle is running.
        /// </summary>
        private bool _isStartTimerBusy = false;
        private Visibility _isPanel1Visible;

        System.Timers.Timer _idleCheckTimer;
        /// <summary>
        /// Makes an idle spell raise only one dialog even though idle checks run every 10 seconds.
        /// </summary>
        private bool _hasShownIdleMessage = false;
       

        /// <summary>
        /// When true, the clock ticks every 10 ms and the periodic upload runs every 30 seconds. It
        /// is set to false here and never changed in the shown code.
        /// </summary>
        private bool DebugMode = false;

        private Visibility _isPanel2Visible = Visibility.Collapsed;
        // cancellation token source is used just to cancel the task when the user stops the timer
        private System.Threading.CancellationTokenSource _cancellationTokenSource = new System.Threading.CancellationTokenSource();

        // Properties for binding
        public string TimerDisplay
        {
            get => _timerDisplay;
            set
            {
                _timerDisplay = value;
                OnPropertyChanged(nameof(TimerDisplay));
            }
        }
        public string LoggedEmail
        {
            get => _loggedemail;
            set
            {
                _loggedemail = value;
                OnPropertyChanged(nameof(LoggedEmail));
            }
        }
        public string StartButtonState
        {
            get => _startButtonState;
            set
            {
                _startButtonState = value;
                OnPropertyChanged(nameof(StartButtonState));
            }
        }
        public string StartButtonColor
        {
            get => _startButtonColor;
            set
            {
                _startButtonColor = value;
                OnPropertyChanged(nameof(StartButtonColor));
            }
        }
        public int NotificationTimer
        {
            get => _notificationTimer;
            set
            {
                _notificationTimer = value;
                OnPropertyChanged(nameof(NotificationTimer));
            }
        }

        // Commands
        public RelayCommand StartTimerCommand { get; set; }

        /// <summary>
        /// The two panel flags are kept opposite by the show commands, so exactly one panel is
        /// visible after any command.
        /// </summary>
        public Visibility IsPanel1Visible
        {
            get => _isPanel1Visible;
            set
            {
                _isPanel1Visible = value;
                OnPropertyChanged(nameof(IsPanel1Visible));
            }
        }

        public Visibility IsPanel2Visible
        {
            get => _isPanel2Visible;
            set
            {
                _isPanel2Visible = value;
                OnPropertyChanged(nameof(IsPanel2Visible));
            }
        }

        public RelayCommand ShowPanel1Command { get; set; }
        public RelayCommand ShowPanel2Command { get; set; }
        public RelayCommand Logout { get; set; }

        private System.Timers.Timer saveDataOnlocalMachineTimer;
        private System.Timers.Timer BackUpTimerOnMachineTimer;
        private System.Timers.Timer TokenRefreshTimer;
        /// <summary>
        /// Date from the online clock at the last load. Every date key comes from it — the file
        /// entry, the Firebase day node and the backup filename — not from the local clock.
        /// </summary>
        public DateTime CurrentDate;
        /// <summary>
        /// First start of the day. It is restored from the local file, or set to CurrentDate when a
        /// start finds it on another date. End times everywhere are derived as StartTime plus the
        /// elapsed hours, minutes and seconds.
        /// </summary>
        public DateTime StartTime;
        /// <summary>
        /// Builds the commands and timers but starts no timer; only StartTimer does that. The
        /// Firebase client, user email and token all come from static members of App, and a null
        /// navigation service throws.
        /// </summary>
        public MainApplicationViewModel(FirebaseAuthClient authClient, INavigationService navigationService)
        {
            _authClient = authClient;
            _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
            _firebaseClient = App.GetAuthenticatedFirebaseClient();
          



            LoggedEmail = "Logged in as: " + App.CurrentUserEmail;
            NotificationTimer = DALNEMEX.Properties.Settings.Default.NotificationTimer;
            _localSessionElapsedTime = TimeSpan.Zero;
            TimerDisplay = "00:00:00";
            if (DebugMode)
            {
                _timer = new System.Timers.Timer(10);
            }
            else
            {
                _timer = new System.Timers.Timer(1000); // Update every second
            }
            _timer.Elapsed += TimerElapsed;
            StartButtonState = "Start";
            StartButtonColor = "#03b5ba";
            // Initialize commands
            StartTimerCommand = new RelayCommand(o => StartTimer());
            IsPanel1Visible = Visibility.Visible;
            IsPanel2Visible = Visibility.Collapsed;
            ShowPanel1Command = new RelayCommand(o =>
            {
                IsPanel1Visible = Visibility.Visible;
                IsPanel2Visible = Visibility.Collapsed;
            });

            ShowPanel2Command = new RelayCommand(o =>
            {
                IsPanel1Visible = Visibility.Collapsed;
                IsPanel2Visible = Visibility.Visible;
            });

            // Clears the stored email setting and persists it before the application shuts down.
            Logout = new RelayCommand(o =>
            {

                DALNEMEX.Properties.Settings.Default.email = "";
                DALNEMEX.Properties.Settings.Default.Save();
                Application.Current.Shutdown();
            });


            // Set up the idle check timer
            _idleCheckTimer = new System.Timers.Timer(10000); // 10 seconds
            _idleCheckTimer.Elapsed += IdleCheckTimer_Elapsed; // Attach your timeout event handler

            // Set up timer (30 seconds)
            saveDataOnlocalMachineTimer = new System.Timers.Timer(30000); // Save data every 30 seconds
            saveDataOnlocalMachineTimer.Elapsed += SaveWorkHoursLocally; // Attach method to the Elapsed event

            // Set up the backup timer (05 Minute)
            BackUpTimerOnMachineTimer = new System.Timers.Timer(300000); // 5 minutes
            BackUpTimerOnMachineTimer.Elapsed += LocalTimerSaveBackup; // Attach your timeout event handler


            // Refreshes the auth token every 55 minutes. The first start begins it, and a stop
            // leaves it running, because the stop branch halts only the other three timers.
            TokenRefreshTimer = new System.Timers.Timer(3300000); // 55 minutes
            TokenRefreshTimer.Elapsed += TokenCheckTimer_Elapsed; // Attach your timeout event handler

            // Start sync task in background
            _ = SyncWithFirebase();
        }

        /// <summary>
        /// Toggle behind the Start/Stop button and the prompts. It is async void, so callers do not
        /// wait for it. The busy flag makes a second call during a toggle return immediately, and
        /// the finally block clears that flag even if an await throws.
        /// </summary>
        private async void StartTimer()
        {
            if (_isStartTimerBusy) return;
            _isStartTimerBusy = true;

            try
            {
                await Task.Delay(250);
                if (isTimerStarted)
                {
                    
                    TimerDisplay = "Clocking out...";
                    bool WeHaveAnError = false;


                    #region Backup API to Clock-out

                    // Clock-out is reported with fixed location values. A non-success status is
                    // only logged, while an exception sets WeHaveAnError and leaves the error text
                    // on the display instead of the elapsed time.
                    try
                    {
                        using var httpClient = new HttpClient();
                        httpClient.DefaultRequestHeaders.Authorization =
                            new AuthenticationHeaderValue("Bearer", App.SellebexAuthToken);

                        var bodyClockOut = new
                        {
                            current_location = "float",
                            current_latitude = "1.0",
                            current_longitude = "1.0",
                            current_date_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                        };

                        var content = new StringContent(
                            Newtonsoft.Json.JsonConvert.SerializeObject(bodyClockOut),
                            System.Text.Encoding.UTF8,
                            "application/json"
                        );

                        var response = await httpClient.PostAsync("https://hr-portal.example/hr/public/api/clock_out", content);

                        if (response.IsSuccessStatusCode)
                        {
                            Console.WriteLine("[Timer] Clock-out successful");
                        }
                        else
                        {
                            Console.WriteLine($"[Timer] Clock-out failed. Status: {response.StatusCode}");
                        }
                    }
                    catch (Exception ex)
                    {
                        WeHaveAnError = true;
                        Console.WriteLine("[Timer] Clock-out error: " + ex.Message);
                        TimerDisplay = "[Timer] Clock-out error: " + ex.Message;
                    }
                    #endregion




                    StartButtonState = "Start";
                    StartButtonColor = "#03b5ba";
                    if (!WeHaveAnError)
                    {
                        TimerDisplay = _localSessionElapsedTime.ToString(@"hh\:mm\:ss");
                    }
                    
                    // The clock stops and the flag is cleared before the final save, so the file
                    // and the upload receive the last count. The upload is not awaited, so the
                    // stop finishes without waiting for Firebase.
                    _timer.Stop(); // Stop the timer
                    isTimerStarted = false;

                    SaveWorkHoursLocally(null, null);

                    UploadWorkHours(_localSessionElapsedTime);

                    _idleCheckTimer.Stop();
                    saveDataOnlocalMachineTimer.Stop();
                    BackUpTimerOnMachineTimer.Stop();

                    // Ends the background upload loop, so it cannot post again after this final
                    // upload.
                    _cancellationTokenSource.Cancel();
                }
                else
                {
                   
                    TimerDisplay = "Loading...";


                    // Prior time is loaded once per view model, so later restarts keep counting from
                    // the in-memory total, and again when the date has changed since, so a new day
                    // starts from that day's own time.
                    DateTime onlineTime = await GetOnlineTime();
                    // Example: after a start on day D, a restart later on D keeps the in-memory
                    // time and counts on. A restart after midnight on D+1 sets CurrentDate to D+1,
                    // zeroes the count and loads D+1's own time.
                    if (!isLoadingDone || onlineTime.Date != CurrentDate.Date)
                    {
                        CurrentDate = onlineTime;
                        // Zeroed before the load, so a day with nothing saved starts from 00:00:00
                        // and the previous day's count cannot carry over.
                        _localSessionElapsedTime = TimeSpan.Zero;
                        await LoadLastSession();
                    }

                    #region API to Clock-IN
                    try
                    {
                        TimerDisplay = "Clocking in...";
                        // Asks the online clock a second time, so the clock-in stamp is the moment
                        // of the request rather than the moment of the load.
                        DateTime CurrentDateTime = await GetOnlineTime();
                        using var httpClient = new HttpClient();
                        httpClient.DefaultRequestHeaders.Authorization =
                            new AuthenticationHeaderValue("Bearer", App.SellebexAuthToken);

                        var body = new
                        {
                            current_location = "float",
                            current_date_time = CurrentDateTime.ToString("yyyy-MM-dd HH:mm:ss")
                        };

                        var content = new StringContent(
                            Newtonsoft.Json.JsonConvert.SerializeObject(body),
                            System.Text.Encoding.UTF8,
                            "application/json"
                        );

                        var response = await httpClient.PostAsync("https://hr-portal.example/hr/public/api/clock_in", content);

                        if (response.IsSuccessStatusCode)
                        {
                            Console.WriteLine("[Timer] Clock-in successful");
                        }
                        else
                        {
                            Console.WriteLine($"[Timer] Clock-in failed. Status: {response.StatusCode}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[Timer] Clock-in error: " + ex.Message);
                    }
                    #endregion



                    StartButtonState = "Stop";
                    StartButtonColor = "#ff0066";
                    _timer.Start(); // Start the timer
                    _hasShownIdleMessage = false;
                    _idleCheckTimer.Start();
                    saveDataOnlocalMachineTimer.Start(); // Start saving data
                    BackUpTimerOnMachineTimer.Start();
                    TokenRefreshTimer.Start();
                    
                    isTimerStarted = true;

                    // A new source is needed because the previous one was cancelled at the last
                    // stop.
                    _cancellationTokenSource = new System.Threading.CancellationTokenSource();

                    _ = PeriodicUploadWorkHours(_cancellationTokenSource.Token); // fire & forget, but ignore

                    // Only a StartTime from another date is replaced, so restarts on the same day
                    // keep the first start. When loading from the cloud, StartTime is not
                    // restored, so here it becomes the online moment taken at the load.
                    if(StartTime.Date != CurrentDate.Date)
                    {
                        StartTime = CurrentDate;
                    }
                }
            }
            finally
            {
                _isStartTimerBusy = false;
            }

        }



        /// <summary>
        /// Forces a fresh ID token and stores it on App. The Firebase client is then rebuilt from
        /// App after the attempt, whether or not the refresh succeeded; failures are only logged.
        /// </summary>
        private async void TokenCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                Console.WriteLine(App.CurrentUser.User);
                App.FirebaseAuthToken = await App.CurrentUser.User.GetIdTokenAsync(forceRefresh: true);

            }catch(Exception ex)
            {
                Console.WriteLine(ex);
            }
            _firebaseClient = App.GetAuthenticatedFirebaseClient();

        }

        private void IdleCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Fires once per idle spell. The flag keeps the 10-second checks from opening more
            // dialogs and is cleared when the user answers Yes or a new session starts.
            if (IdleTimeDetector.GetIdleTime().TotalMinutes >= 5 && !_hasShownIdleMessage)
            {
                _hasShownIdleMessage = true;

                // On In Active do this 
                Application.Current.Dispatcher.Invoke(async () =>
                {
                     MessageBoxResult? userResponse = null;


                    
                    Task messageBoxTask = Task.Run(() =>
                    {
                        userResponse = MessageBox.Show(
                            "You have been AFK for more than 5 minutes! Do you want to continue the timer?",
                            "AFK WARNING!",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning, MessageBoxResult.Yes,
                            MessageBoxOptions.DefaultDesktopOnly

                        );
                    });
                    Task timeoutTask = Task.Delay(TimeSpan.FromMinutes(2));
                    var completedTask = await Task.WhenAny(messageBoxTask, timeoutTask);

                    // With no answer within two minutes, the toggle runs, which stops a running
                    // session. The dialog stays open, and its later answer is never read.
                    if (completedTask == timeoutTask)
                    {
                        StartTimer();
                    }
                    else
                    {
                        // Yes clears the flag and restarts the session only if it was stopped
                        // meanwhile. No goes through the toggle, which stops a running session.
                        if (userResponse == MessageBoxResult.Yes)
                        {
                            _hasShownIdleMessage = false; // Reset the flag to allow future detection
                            if (!isTimerStarted)
                            {
                                StartTimer();
                            }
                        }
                        else
                        {
                            StartTimer();
                        }
                    }
                });
            }

        }
         
        /// <summary>
        /// The loop condition is checked before each wait, and each wait is followed by an awaited
        /// upload, so the first upload comes ten minutes after start. A cancel during the wait ends
        /// the method with a cancellation exception, which nobody observes because the task is
        /// discarded.
        /// </summary>
        private async Task PeriodicUploadWorkHours(System.Threading.CancellationToken cancellationToken)
        {
            while (!_isDisposed && isTimerStarted && (!cancellationToken.IsCancellationRequested))
            {
                if (DebugMode)
                {
                    await Task.Delay(TimeSpan.FromMinutes(0.5), cancellationToken); // Upload every 30 seconds or until canceled

                }
                else
                {
                    await Task.Delay(TimeSpan.FromMinutes(10), cancellationToken); // Upload every 10 minutes or until canceled

                }
                await UploadWorkHours(_localSessionElapsedTime);
            }
        }
        /// <summary>
        /// System.Timers ticks arrive on pool threads. Marshalling to the UI thread keeps every
        /// change to the elapsed time and bound properties on one thread.
        /// </summary>
        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Execute logic on the UI thread
            Application.Current.Dispatcher.Invoke( () =>
            {
                
                DateTime now = DateTime.Now;

                // Uses the local clock. Any tick in the 23:50 minute stops a running session
                // through the toggle, shows the warning and skips counting that second.
                if (now.Hour == 23 && now.Minute == 50) // Check if it's 11:50 PM
                {
                    if (isTimerStarted)
                    {
                        StartTimer();
                    }
                    MessageBox.Show(
                        $"The current time is 11:50 PM. The timer will stop to avoid issues crossing midnight (12:00 AM). Please start a new session after midnight.",
                        "Midnight Warning",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning,
                        MessageBoxResult.OK,
                        MessageBoxOptions.DefaultDesktopOnly
                    );

                    return;
                }


                // Each tick counts as exactly one second whatever the real interval. At 1000 ms,
                // 600 ticks make 00:10:00; in DebugMode, 10 ms ticks also add a second each.
                _localSessionElapsedTime = _localSessionElapsedTime.Add(TimeSpan.FromSeconds(1));
                if (!_isStartTimerBusy)
                {
                    TimerDisplay = _localSessionElapsedTime.ToString(@"hh\:mm\:ss");
                }

                if (NotificationTimer<10)
                {
                    NotificationTimer = 10;
                }

                // TotalMinutes is fractional, so the remainder is zero only on whole-minute
                // counts. With a value of 30, a count loaded as 00:29:59 prompts on the next tick
                // at 00:30:00, and again at 01:00:00. The clock keeps ticking while the prompt is
                // open.
                if (_localSessionElapsedTime.TotalMinutes % NotificationTimer == 0)
                {
                    // Same pattern as the idle prompt. With no answer in two minutes, or with No,
                    // the toggle stops the session; Yes continues it, restarting it only if it was
                    // stopped meanwhile.
                    Application.Current.Dispatcher.Invoke(async () =>
                    {

                        MessageBoxResult? userResponse = null;



                        Task messageBoxTask = Task.Run(() =>
                        {
                            userResponse = MessageBox.Show(
                            $"You finished {NotificationTimer} minutes timer! Do you want to Continue?",
                            "Continue Timer",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning, MessageBoxResult.Yes,
                            MessageBoxOptions.DefaultDesktopOnly

                        );
                        });
                        Task timeoutTask = Task.Delay(TimeSpan.FromMinutes(2));
                        var completedTask = await Task.WhenAny(messageBoxTask, timeoutTask);

                        if (completedTask == timeoutTask)
                        {
                            StartTimer();
                        }
                        else
                        {
                            if (userResponse == MessageBoxResult.Yes)
                            {
                                if (!isTimerStarted)
                                {
                                    StartTimer();
                                }
                            }
                            else
                            {
                                StartTimer();
                            }
                        }



                    });

                }

            });
        }

        /// <summary>
        /// Restores the day's earlier working time into the elapsed count. Firebase keys cannot
        /// contain '.', so the email's dots become commas in every path.
        /// </summary>
        private async Task LoadLastSession()
        {
            isLoadingDone = true;
            string dateKey = CurrentDate.ToString("yyyy-MM-dd");
            string formattedEmail = App.CurrentUserEmail.Replace(".", ",");
            if (string.IsNullOrEmpty(App.CurrentUserEmail) || string.IsNullOrEmpty(App.FirebaseAuthToken))
            {
                MessageBox.Show("You must be logged in to track work hours!", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            bool DoesDayDateExistOnCloud = false;

            if (IsInternetAvailable())
            {
                // A non-empty Date field under the day's node is taken to mean the cloud already
                // holds that day.
                if (((await _firebaseClient
                    .Child("Users").Child(formattedEmail).Child("DaysWorkHours")
                    .Child(dateKey).Child("Date")
                    .OnceSingleAsync<string>())?? "").Length >0 )
                {
                    DoesDayDateExistOnCloud = true;
                }
            }

            // Offline, or the cloud has no such day: fall back to the local file. With no file, no
            // file owned by this user, or no entry for the date, the count stays at the caller's
            // zero.
            if (!IsInternetAvailable() || !DoesDayDateExistOnCloud)
            {
                LocalWorkHoursData localData = null;

                if (File.Exists(jsonFilePath))
                {
                    String decryptedText = CryptoHelper.Decrypt(File.ReadAllText(jsonFilePath));
                    localData = JsonConvert.DeserializeObject<LocalWorkHoursData>(decryptedText);
                    Console.WriteLine(decryptedText);

                    if (localData.Email != App.CurrentUserEmail)
                        return;

                    if (localData == null || localData.DaysWorkHours == null || (!DoesDayDateExistOnCloud && !localData.DaysWorkHours.ContainsKey(dateKey)))
                    {
                        return; // No saved work session for today
                    }

                    // WorkingTime must match hh:mm:ss exactly. StartTime holds only a time with
                    // AM/PM, so DateTime.Parse puts it on today's local date using the current
                    // culture.
                    _localSessionElapsedTime = TimeSpan.ParseExact(localData.DaysWorkHours[dateKey].WorkingTime, @"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture);
                    StartTime = DateTime.Parse(localData.DaysWorkHours[dateKey].StartTime);
                }
                return;
            }
            else
            {
                // The cloud day exists, so only its WorkingTime is read, defaulting to "00:00:00"
                // when missing. Any failure is logged and leaves the count at zero.
                try
                {
                    String firebaseTime = await _firebaseClient
                    .Child("Users").Child(formattedEmail).Child("DaysWorkHours")
                    .Child(dateKey).Child("WorkingTime")
                    .OnceSingleAsync<string>() ?? "00:00:00";

                    _localSessionElapsedTime = TimeSpan.Parse(firebaseTime);

                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }

            }

        }
        /// <summary>
        /// Writes the day's record and the user's total to Firebase. It is awaited by the periodic
        /// loop but not by the stop branch; without a login it only shows a warning.
        /// </summary>
        private async Task UploadWorkHours(TimeSpan elapsedTime)
        {
            if (string.IsNullOrEmpty(App.FirebaseAuthToken) || string.IsNullOrEmpty(App.CurrentUserEmail))
            {
                MessageBox.Show("You must be logged in to track work hours!", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The first upload that finds a connection runs a full sync of the local file before
            // writing.
            if (!isDataSynced && IsInternetAvailable())
            {
                await SyncWithFirebase();
                isDataSynced = true; // Mark as synced
            }

            try
            {
                string formattedEmail = App.CurrentUserEmail.Replace(".", ",");
                string dateKey = CurrentDate.ToString("yyyy-MM-dd");


                // Offline, the local file already holds the data. Clearing the flag makes the next
                // online upload resync it.
                if (!IsInternetAvailable())
                {
                    isDataSynced = false;
                    return;
                }



                // Read before this upload's day patch, so it sums the day's previously stored
                // WorkingTime.
                string TimeTotalNow = await GetTotalWorkTime();

                var query = _firebaseClient
                .Child("Users").Child(formattedEmail);
                    
                    
                var dateRef = _firebaseClient
                    .Child("Users").Child(formattedEmail).Child("DaysWorkHours")
                    .Child(dateKey);

                string startTime = StartTime.ToString("hh:mm:ss tt");

                // Only the Hours, Minutes and Seconds parts are added. Example: StartTime 09:00:00
                // AM with 02:30:15 elapsed gives 11:30:15 AM.
                DateTime endTimeDateTime = StartTime
                .AddHours(_localSessionElapsedTime.Hours)
                .AddMinutes(_localSessionElapsedTime.Minutes)
                .AddSeconds(_localSessionElapsedTime.Seconds);
                string endTime = endTimeDateTime.ToString("hh:mm:ss tt");

                var updateTotalHours = new
                {
                    TotalWorkTime = TimeTotalNow,
                };

                // WorkingTime is sent as a TimeSpan, which serializes to text such as 02:30:15 —
                // the same form the other methods parse.
                var updateDateHours = new
                {
                    Date = dateKey,
                    StartTime = startTime,
                    EndTime = endTime,
                    WorkingTime = _localSessionElapsedTime,
                };


                if (IsInternetAvailable())
                {
                    _firebaseClient = App.GetAuthenticatedFirebaseClient();

                    // PatchAsync merges fields into each node. The total goes on the user node
                    // first, then the day's fields on its date node.
                    await query.PatchAsync(updateTotalHours);
                    await dateRef.PatchAsync(updateDateHours);
                }
                else
                {
                    Console.WriteLine("⚠️ No internet connection. Data saved locally.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("❌ Firebase Upload Failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Sums every day's WorkingTime. Offline it reads the local file, and only when the file
        /// belongs to the current user. TimeSpan.ToString writes totals past a day with a day
        /// count: days of 08:00:00 and 17:30:00 give "1.01:30:00", which TimeSpan.Parse reads back.
        /// </summary>
        public async Task<string> GetTotalWorkTime()
        {
            if (string.IsNullOrEmpty(App.CurrentUserEmail))
            {
                MessageBox.Show("You must be logged in to fetch work hours!", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return "00:00:00";
            }


            if (!IsInternetAvailable())
            {
                var OfflineWorkHoursData = File.Exists(jsonFilePath) ? JsonConvert.DeserializeObject<LocalWorkHoursData>(CryptoHelper.Decrypt(File.ReadAllText(jsonFilePath))) : null;
                if (File.Exists(jsonFilePath) && OfflineWorkHoursData != null && App.CurrentUserEmail == OfflineWorkHoursData.Email)
                {
                    // Convert day-based timing sum up 
                    TimeSpan totalWorkTime = TimeSpan.Zero;
                    foreach (var entry in OfflineWorkHoursData.DaysWorkHours)
                    {
                        TimeSpan workingTime = TimeSpan.ParseExact(entry.Value.WorkingTime, @"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture);
                        totalWorkTime += workingTime;
                    }

                    return totalWorkTime.ToString();

                }
                return "00:00:00";
            }

            try
            {
                string formattedEmail = App.CurrentUserEmail.Replace(".", ",");

                // Reads the whole user node. A missing node, no days or an unparsable day ends in
                // the catch, which yields "00:00:00".
                var data = await _firebaseClient
                    .Child("Users")
                    .Child(formattedEmail)
                    .OnceSingleAsync<LocalWorkHoursData>();

                // Convert day-based timing sum up 
                TimeSpan totalWorkTime = TimeSpan.Zero;
                foreach (var entry in data.DaysWorkHours)
                {
                    TimeSpan workingTime = TimeSpan.ParseExact(entry.Value.WorkingTime, @"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture);
                    totalWorkTime += workingTime;
                }

                var FormattedWorkingTime = totalWorkTime.ToString();
                Console.WriteLine("sadsa fetch TotalWorkMinutes: "+ FormattedWorkingTime);
                return FormattedWorkingTime;
            }
            catch (Exception ex)
            {
                Console.WriteLine("❌ Failed to fetch TotalWorkMinutes: " + ex.Message);
                return "00:00:00";
            }
        }

        /// <summary>
        /// Builds a local DateTime from the service's separate year-to-second fields. Any failure,
        /// such as a network error or a missing field, falls back to the machine clock, so callers
        /// always get a value.
        /// </summary>
        public async Task<DateTime> GetOnlineTime()
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    string apiUrl = "https://timeservice.example/api/timezone";

                    string json = await client.GetStringAsync(apiUrl);
                    JObject data = JObject.Parse(json);

                    int year = data["year"].Value<int>();
                    int month = data["month"].Value<int>();
                    int day = data["day"].Value<int>();
                    int hour = data["hour"].Value<int>();
                    int minute = data["minute"].Value<int>();
                    int second = data["second"].Value<int>();
                    DateTime currentDateTime = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Local);

                    Console.WriteLine($"Online API Time: {currentDateTime}");
                    return currentDateTime;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("❌ Failed to get Online Time: " + ex.Message);
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Safe to call more than once. It stops and disposes only the one-second clock, and the
        /// flag also ends the periodic upload loop at its next check.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;

            _isDisposed = true;
            _timer?.Stop();
            _timer?.Dispose();
            GC.SuppressFinalize(this);
        }


        #region Local Save data for sync if no internet connection
        /// <summary>
        /// Runs as the 30-second timer handler and is also called directly with nulls at stop. It
        /// overwrites today's entry with the full day's count and recomputes the total from all
        /// days.
        /// </summary>
        private void SaveWorkHoursLocally(object sender, ElapsedEventArgs e)
        {
            string dateKey = CurrentDate.ToString("yyyy-MM-dd");

            try
            {
                LocalWorkHoursData localData = null;

                if (File.Exists(jsonFilePath))
                {
                    // A file owned by another user is replaced by an empty record. A decrypt,
                    // parse or structure failure falls into the catch below, which also starts an
                    // empty record.
                    try
                    {
                        String decryptedText = CryptoHelper.Decrypt(File.ReadAllText(jsonFilePath));
                        localData = JsonConvert.DeserializeObject<LocalWorkHoursData>(decryptedText);
                        if (localData.Email != App.CurrentUserEmail)
                        {
                            localData = new LocalWorkHoursData
                            {
                                Email = App.CurrentUserEmail,
                                DaysWorkHours = new Dictionary<string, DayWorkHours>(),
                                TotalWorkTime = "00:00:00"
                            };
                            Console.WriteLine("Restarted file because email is different");
                        }
                        // If the existing file is not correct, reset it
                        if (localData == null || localData.DaysWorkHours == null)
                        {
                            throw new Exception("Corrupted structure detected");
                        }
                    }
                    catch (Exception ex)
                    {

                        localData = new LocalWorkHoursData
                        {
                            Email = App.CurrentUserEmail,
                            DaysWorkHours = new Dictionary<string, DayWorkHours>(),
                            TotalWorkTime = "00:00:00"
                        };
                        Console.WriteLine(ex);
                    }



                }
                else
                {
                    // New data
                    localData = new LocalWorkHoursData
                    {
                        Email = App.CurrentUserEmail,
                        DaysWorkHours = new Dictionary<string, DayWorkHours>(),
                        TotalWorkTime = "00:00:00"
                    };
                }

                // Get the start time
                string startTime = StartTime.ToString("hh:mm:ss tt");

                // Get the end time
                DateTime endTimeDateTime = StartTime
                    .AddHours(_localSessionElapsedTime.Hours)
                    .AddMinutes(_localSessionElapsedTime.Minutes)
                    .AddSeconds(_localSessionElapsedTime.Seconds);

                string endTime = endTimeDateTime.ToString("hh:mm:ss tt");


                //Update the existing day entry
                // Today's working time is the session's elapsed time, also on the day's first save.
                string workingTime = _localSessionElapsedTime.ToString(@"hh\:mm\:ss");


                // The indexer adds or replaces, so each date holds one entry that always carries
                // the latest count.
                localData.DaysWorkHours[dateKey] = new DayWorkHours
                {
                    Date = dateKey,
                    EndTime = endTime,
                    StartTime = startTime,
                    WorkingTime = workingTime

                };

                /// Adding working hours to all the days working time

                TimeSpan totalTime = TimeSpan.Zero;

                foreach (var entry in localData.DaysWorkHours)
                {

                    // One day with a WorkingTime that does not match hh:mm:ss throws here. The
                    // outer catch then skips the whole write.
                    TimeSpan parsed = TimeSpan.ParseExact(entry.Value.WorkingTime, @"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture);
                    totalTime += parsed;
                }

                // Example: days of 08:00:00 and 17:30:00 are stored as "1.01:30:00".
                localData.TotalWorkTime = totalTime.ToString();

                // Save to JSON file
                string encryptedData = CryptoHelper.Encrypt(JsonConvert.SerializeObject(localData));
                File.WriteAllText(jsonFilePath, encryptedData);
            }
            catch (Exception ex)
            {
                Console.WriteLine("❌ Failed to save work hours locally: " + ex.Message);
            }
        }
        #endregion

        #region Sync data if needed with Firebase
        /// <summary>
        /// Counts the machine as online when a stream to a fixed public web address opens, and any
        /// exception means offline. The call is synchronous, so it blocks the calling thread during
        /// the request.
        /// </summary>
        private bool IsInternetAvailable()
        {
            try
            {
                using (var client = new WebClient())
                using (client.OpenRead("http://www.google.com"))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs only when a local file exists for the current user; otherwise it returns without
        /// changing the sync flag. Decrypt and parse failures are not caught here, so they reach
        /// the caller.
        /// </summary>
        public async Task SyncWithFirebase()
        {
            if (File.Exists(jsonFilePath))
            {

                string json = CryptoHelper.Decrypt(File.ReadAllText(jsonFilePath));
                LocalWorkHoursData localData = JsonConvert.DeserializeObject<LocalWorkHoursData>(json);
                if (localData.Email != App.CurrentUserEmail)
                {
                    return;
                }
                    // step 1: Compare the locally saved total working hours with the online total
                    // step 2: if the same, leave the online total as it is
                    // step 3: else, write the online total back to Firebase
                string formattedEmail = App.CurrentUserEmail.Replace(".", ",");
                var firebaseRef = _firebaseClient.Child("Users").Child(formattedEmail);

                // Offline, this total comes from the local file rather than Firebase.
                string globalTotalHours = await GetTotalWorkTime();

                TimeSpan localTotalHours = TimeSpan.Parse(localData.TotalWorkTime);
                TimeSpan FirebaseTotalHours = TimeSpan.Parse(globalTotalHours);

                if (localTotalHours != FirebaseTotalHours)
                {
                    await firebaseRef.PatchAsync(new { TotalWorkTime = globalTotalHours });

                }


                LocalWorkHoursData UserOnlineData = await firebaseRef
                    .OnceSingleAsync<LocalWorkHoursData>();

                // Local days are pushed one at a time. A day whose times cannot be read, or whose
                // times disagree with its WorkingTime, is skipped.
                foreach (var entry in localData.DaysWorkHours)
                {
                    string dateKey = entry.Key;
                    DayWorkHours localDay = entry.Value;

                    // Step 1: confirm that the locally saved start and end times can be read
                    if (!DateTime.TryParseExact(localDay.StartTime, "hh:mm:ss tt", null, System.Globalization.DateTimeStyles.None, out var localStart) ||
        !DateTime.TryParseExact(localDay.EndTime, "hh:mm:ss tt", null, System.Globalization.DateTimeStyles.None, out var localEnd))
                    {
                        Console.WriteLine("❌ Could not parse StartTime or EndTime for " + dateKey);
                        continue;
                    }

                    // Check if declared start-end times match WorkingTime     localDay.EndTime == (+) - localDay.StartTime =?= localDay.WorkingTime 

                    TimeSpan actualDuration = localEnd - localStart;

                    // If end time is earlier than start time (e.g. user crossed midnight), adjust the difference and + the day 
                    if (actualDuration < TimeSpan.Zero)
                    {
                        // Example: start 11:00:00 PM and end 01:00:00 AM give -22:00:00, and
                        // adding a day makes 02:00:00.
                        actualDuration += TimeSpan.FromDays(1);
                    }

                    // Parse the local declared working time
                    TimeSpan declaredWorkTime = TimeSpan.Parse(localDay.WorkingTime);
                    // Records this class writes are consistent by construction, since the end time
                    // is start plus elapsed. Example: 09:00:00 AM to 11:30:15 AM equals 02:30:15.
                    if (actualDuration != declaredWorkTime)
                    {
                        Console.WriteLine($"⚠️ Skipping update for {dateKey} because declared WorkingTime ({declaredWorkTime}) does not match calculated time ({actualDuration})");
                        continue;
                    }

                    // When the cloud already has the day, it is overwritten only when the local
                    // time is larger; an equal or smaller local time leaves it untouched.
                    if (UserOnlineData?.DaysWorkHours?.TryGetValue(dateKey, out var existingDay) == true)
                    {
                        TimeSpan globalWorkTime = TimeSpan.Parse(existingDay.WorkingTime);
                        // if the Global time is less than the local time then save the local time instead
                        if (declaredWorkTime > globalWorkTime)
                        {
                            await firebaseRef
                                .Child("DaysWorkHours")
                                .Child(dateKey)
                                .PatchAsync(new
                                {
                                    Date = localDay.Date,
                                    StartTime = localDay.StartTime,
                                    EndTime = localDay.EndTime,
                                    WorkingTime = localDay.WorkingTime
                                });

                        }
                    }
                    else
                    {
                        // If the date doesn't exist globally, create it
                        await firebaseRef
                            .Child("DaysWorkHours")
                            .Child(dateKey)
                            .PatchAsync(localDay);

                        Console.WriteLine("🆕 Added new day " + dateKey + " to Firebase");
                    }
                }

                // The flag is set only when the whole pass finishes. An exception part-way leaves
                // it as it was.
                isDataSynced = true; // Mark as synced once completed

            }
        }


        #endregion

        #region Local Backup save
        /// <summary>
        /// Every five minutes of a running session, appends one separately encrypted line to
        /// "&lt;date&gt;.txt" in a backup folder under the current directory. Each line is preceded
        /// by a newline, so a file's first line is empty.
        /// </summary>
        public void LocalTimerSaveBackup(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Step 1: Access The time string and append back up file with what was parsed + date
                TimeSpan timer = _localSessionElapsedTime;
                string txtFilename = CurrentDate.ToString("yyyy-MM-dd") + ".txt";
                string backupFolderName = "TimeLogs Backup";

                // Step 2: Create a folder
                string baseDirectory = Path.Combine(Directory.GetCurrentDirectory(), backupFolderName);
                // CreateDirectory does nothing when the folder already exists, so this is safe to
                // repeat each run.
                Directory.CreateDirectory(baseDirectory);



                // Step 3: Append created "Timer" file the temp variable to it from the '_localSessionElapsedTime' variable
                string filePath = Path.Combine(baseDirectory, txtFilename);
                // Uses the same start-plus-elapsed rule as the local save and the upload, so the
                // backup matches those records.
                string endTime = StartTime
                    .AddHours(timer.Hours)
                    .AddMinutes(timer.Minutes)
                    .AddSeconds(timer.Seconds).ToString("hh:mm:ss tt");
                string logEntryencrypted = CryptoHelper.Encrypt($"Date: {CurrentDate.ToString("yyyy-MM-dd")} Timer: {timer:hh\\:mm\\:ss} Started: {StartTime.ToString("hh:mm:ss tt")} Ended: {endTime}");
                File.AppendAllText(filePath, System.Environment.NewLine + logEntryencrypted);
            }catch(Exception ex)
            {
                Console.WriteLine("Error while saving backup: " + ex.Message);
            }
           
        }

        #endregion
    }
}
