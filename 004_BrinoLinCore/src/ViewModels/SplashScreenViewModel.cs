using BrinoLin.Core.Services;
using BrinoLin.Core.Skins;
using BrinoLin.Model;
using BrinoLin.Model.Services;
using Microsoft.Extensions.Logging;
using MvvmCross.Commands;
using MvvmCross.IoC;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace BrinoLin.Core.ViewModels
{
    /// <summary>
    /// Splash/login screen. The navigation parameter is kept as IsReconnect. It selects or creates
    /// the database, migrates it when needed, and connects a user.
    /// </summary>
    public class SplashScreenViewModel : MvxViewModel<bool>
    {
        private IMvxAsyncCommand cancelCommand;
        private IMvxAsyncCommand connectUser;
        private const string DatabaseFileFilter = "Datenbank-Dateien (*.db)|*.db|Alle Dateien (*.*)|*.*";
        private IMvxAsyncCommand createNewDatabase;
        private IMvxAsyncCommand selectDatabase;
        private IMvxAsyncCommand retryMigration;
        private User currentUser;
        private string databasePath;

        // Toast shown for a successful connection or a failed connection/migration - distinct from
        // the persistent, calm status shown while a long data migration runs.
        private string statusText;
        private bool isStatusError;
        private bool showMigrationProgress;

        private string databaseVersion;
        private bool isMigrating;
        private List<User> users;
        private bool retryMigrationVisible;

        internal SplashScreenViewModel()
        {
        }

        public SplashScreenViewModel(BrinoLinApplication application,
            ILogger<SplashScreenViewModel> logger, IDialogService dialogService,
            IMvxNavigationService navigationService, ISettings settings, IMvxIoCProvider iocProvider,
            ImageService imageService)
        {
            Application = application;
            NavigationService = navigationService;
            DialogService = dialogService;
            Settings = settings;
            Logger = logger;
            IoCProvider = iocProvider;
            ImageService = imageService;
        }

        public bool IsReconnect { get; private set; }

        public override void Prepare(bool parameter)
        {
            IsReconnect = parameter;
        }

        private BrinoLinApplication Application { get; }
        private IMvxNavigationService NavigationService { get; }
        private IDialogService DialogService { get; }
        public ISettings Settings { get; }
        private ILogger Logger { get; }
        private IMvxIoCProvider IoCProvider { get; }
        public ImageService ImageService
        {
            get;
            init;
        }

        /// <summary>
        /// A new binder is created on every read. It is keyed by the runtime type name, so a
        /// subclass looks up its texts under its own name.
        /// </summary>
        public virtual IMvxLanguageBinder TextSource => new MvxLanguageBinder("", GetType().Name);

        public override async Task Initialize()
        {
            // Subscribed before Languages and Skin are assigned, so those first assignments
            // already write to Settings and apply the skin to Application.
            PropertyChanged += SplashScreenViewModel_PropertyChanged;

            Languages = new List<LanguageOption>
            {
                new("", TextSource.GetText("LanguageDefault")),
                new("de", "Deutsch"),
                new("en", "English")
            };
            // A stored culture that is not in the list falls back to the first entry, the default
            // with an empty culture name.
            SelectedLanguage = Languages.FirstOrDefault(x => x.CultureName == Settings.Language)
                               ?? Languages.First();

            Skins = new List<Skin>
            {
                Skin.Light,
                Skin.Dark
            };
            // SingleOrDefault needs unique skin names. A stored name that matches none falls back
            // to the first skin.
            Skin = Skins.SingleOrDefault(x => x.ToString() == Settings.Skin, Skins.First());

            await OnStartupAsync();

            await base.Initialize();
        }

        private void SplashScreenViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Property names are compared as literals, so renaming Skin or SelectedLanguage must
            // also change these strings.
            if (e.PropertyName == "Skin")
            {
                Settings.Skin = Skin.ToString();

                Application.Skin = Skin;
                // Bindings to images go through ImageService, so raising it makes them re-read for
                // the new skin.
                RaisePropertyChanged(nameof(ImageService));
            }
            else if (e.PropertyName == "SelectedLanguage")
            {
                // Persist the language now, while it is still the user's own value.
                Settings.Language = SelectedLanguage?.CultureName ?? "";
            }
        }

        /// <summary>
        /// Checks the database saved in Settings, migrates it if needed, then connects. An empty
        /// path leaves the user list empty and the status cleared. A missing file only sets a
        /// warning status; nothing is locked at that point.
        /// </summary>
        private async Task OnStartupAsync()
        {
            DatabasePath = Settings.LoginDatabase;
            SetStatus(null);

            // migrationLocked stays true through the connect, so the finally block releases the
            // lock. migrating is cleared once MigrateAsync returns, so later errors are logged as
            // check or connect errors and offer no retry.
            bool migrationLocked = false;
            bool migrating = false;
            try
            {
                // Cleared first so a missing or failing database never shows the previous
                // database's users.
                Users = [];
                RetryMigrationVisible = false;

                if (!string.IsNullOrEmpty(DatabasePath))
                {
                    if (!File.Exists(DatabasePath))
                    {
                        Logger.LogWarning("Datenbank {DatabasePath} nicht gefunden.", DatabasePath);
                        SetStatus(TextSource.GetText("DatabaseNotFound"), true);
                        return;
                    }

                        IMigrationService migrationService = IoCProvider.Resolve<IMigrationService>();

                        bool migrationNeeded;
                        Version schemaVersion;
                        using (new EcContext(DatabasePath))
                        {
                            (migrationNeeded, schemaVersion, _) =
                                await migrationService.MigrationNeededAsync(DatabasePath);
                        }

                        DatabaseVersion = schemaVersion.ToString(3);

                        string migratedTo = null;
                        if (migrationNeeded)
                        {
                            // Lock the form and show the progress spinner so the user gets clear feedback
                            // and cannot start another connect / DB-switch while the data work runs.
                            migrating = migrationLocked = true;
                            IsMigrating = true;
                            ShowMigrationProgress = true;
                            Application.MigrationRunning = true;

                            // Off the UI thread; returns the path of the database to open.
                            migratedTo = await Task.Run(() => migrationService.MigrateAsync(DatabasePath));
                            migrating = false;

                            // Persist the migrated path while the form is still locked.
                            Settings.LoginDatabase = migratedTo;
                        }

                        // Passing migratedTo makes the status name the migrated file; without it
                        // the status reads just "Connected".
                        await TryConnectAsync(migratedTo ?? DatabasePath, migratedTo);
                    }
            }
            catch (Exception e)
            {
                Logger.LogError(e,
                    migrating
                        ? "Fehler bei der Migration der Datenbank {DatabasePath}: {Message}"
                        : "Fehler beim Prüfen der Datenbank {DatabasePath}: {Message}", DatabasePath,
                    e.Message);
                SetStatus(TextSource.GetText("ErrorSeeLog"), isError: true);
                // Retry is offered only when the failure happened inside MigrateAsync.
                RetryMigrationVisible = migrating;
            }
            finally
            {
                // Releases only the lock taken in this call.
                if (migrationLocked)
                {
                    Application.MigrationRunning = false;
                    ShowMigrationProgress = false;
                    IsMigrating = false;
                }
            }
        }

        /// <summary>
        /// The third argument disallows concurrent executions; can-execute is false while a
        /// migration runs.
        /// </summary>
        public IMvxAsyncCommand CancelCommand => cancelCommand ?? (cancelCommand = new MvxAsyncCommand(
            CancelAsync, () => !IsMigrating, false));

        private async Task CancelAsync()
        {
            await NavigationService.Close(this);
        }

        public virtual IMvxAsyncCommand ConnectUser => connectUser ?? (connectUser =
            new MvxAsyncCommand(
                ConnectUserCommand,
                () => ConnectUserCommandEnabled, false));

        /// <summary>
        /// Does nothing without a selected user. LoginUser is persisted first so the next start
        /// preselects this user.
        /// </summary>
        private async Task ConnectUserCommand()
        {
            if (CurrentUser != null)
            {
                Settings.LoginUser = CurrentUser.UserID;
                Application.ConnectedUser = CurrentUser;

                // user is now resolved - rebind the units provider so its per-user unit choices apply
                UnitConverter.Update(MvvmCross.Mvx.IoCProvider.Resolve<Prefs>());
                await NavigationService.Navigate<ShellViewModel>();
            }
        }

        /// <summary>
        /// IsMigrating changes re-evaluate this through the IsMigrating setter, and CurrentUser
        /// changes through the CurrentUser setter.
        /// </summary>
        protected virtual bool ConnectUserCommandEnabled => Application.Connected && CurrentUser != null
                                                                                   && !IsMigrating;

        // New databases are always created here, so the "create new database" folder is fixed.
        private static string DefaultDatabaseDirectory =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrinoLin3", "databases");

        public virtual IMvxAsyncCommand CreateNewDatabase => createNewDatabase ?? (createNewDatabase = new MvxAsyncCommand(
            CreateNewDatabaseCommandAsync, () => !IsMigrating, false));

        private async Task CreateNewDatabaseCommandAsync()
        {
            // Make sure the default folder exists, so it always shows up in the file dialog - even
            // on the very first start, before any database has been created.
            Directory.CreateDirectory(DefaultDatabaseDirectory);

            if (DialogService.CreateFileDialog(out var databaseFile, DatabaseFileFilter,
                    defaultExt: "db", initialDirectory: DefaultDatabaseDirectory))
            {
                // Kept so a cancelled first-user setup can restore the previous selection.
                string previousDatabase = Settings.LoginDatabase;

                DatabasePath = databaseFile;
                // Persist the chosen path now, so the first-user (sign-up) screen can use it.
                Settings.LoginDatabase = DatabasePath;

                IMigrationService ms = IoCProvider.Resolve<IMigrationService>();

                // Create a database that is already at the current version...
                await ms.CreateNewDatabaseAsync(databaseFile);

                // ...then collect the first user before offering it for login. If the dialog is
                // cancelled, remove the half-made database and restore the previous selection.
                var request = new InitialUserSetupRequest(databaseFile);
                await NavigationService.Navigate<InitialUserSetupViewModel, InitialUserSetupRequest>(request);

                if (!request.UserCreated)
                {
                    ms.TryDeleteDatabase(databaseFile);
                    Settings.LoginDatabase = previousDatabase;
                }

                // OnStartupAsync reads the path from Settings, so after a cancel it reconnects the
                // previous database rather than the deleted file.
                await OnStartupAsync();
            }
        }

        public virtual IMvxAsyncCommand SelectDatabase => selectDatabase ?? (selectDatabase = new MvxAsyncCommand(
            SelectDatabaseCommandAsync, () => !IsMigrating, false));

        private async Task SelectDatabaseCommandAsync()
        {
            // Start at the current database's folder, falling back to the default folder.
            string currentDirectory = string.IsNullOrEmpty(DatabasePath)
                ? null
                : Path.GetDirectoryName(DatabasePath);
            // Directory.Exists returns false for null, so an empty path goes to the default
            // folder.
            string initialDirectory = Directory.Exists(currentDirectory)
                ? currentDirectory
                : DefaultDatabaseDirectory;

            if (DialogService.OpenFileDialog(out var databaseFile, DatabaseFileFilter, initialDirectory))
            {
                // Saved before connecting, so the choice is kept even if the connection fails.
                Settings.LoginDatabase = databaseFile;
                DatabasePath = databaseFile;
                await OnStartupAsync();
            }
        }

        /// <summary>
        /// Reruns the whole startup from the saved path, including the migration-needed check.
        /// </summary>
        public virtual IMvxAsyncCommand RetryMigration => retryMigration ?? (retryMigration = new MvxAsyncCommand(
            OnStartupAsync, () => !IsMigrating, false));

        /// <summary>
        /// Connects to the database and loads the login users and last-login state, adopting the path
        /// on success. Migration is handled separately in <see cref="OnStartupAsync"/>. Returns false
        /// (and logs the error) when the connection cannot be established, without navigating or
        /// touching the retry state.
        /// </summary>
        private async Task<bool> TryConnectAsync(string path, string migratedTo = null)
        {
            try
            {
                bool connected = await Application.ConnectAsync(path);
                if (connected)
                {
                    // Back-fills run only after a successful connect and before users are loaded.
                    // Their exceptions land in the catch below.
                    await RunBackfillsAsync();

                    EcContext context = MvvmCross.Mvx.IoCProvider.Resolve<EcContext>();

                    // The path is adopted here only on success. When ConnectAsync returns false,
                    // no status is set and DatabasePath stays as it was.
                    DatabasePath = path;

                    Users = context.User.ToList();
                    SetLastLoginUser(context);
                    UpdateDatabaseVersionInfo();

                    SetStatus(migratedTo == null
                        ? TextSource.GetText("Connected")
                        : TextSource.GetText("Migrated", Path.GetFileName(migratedTo)));
                }

                return connected;
            }
            catch (Exception e)
            {
                DatabasePath = path;
                Logger.LogError(e, "Fehler beim Verbinden mit der Datenbank {DatabasePath}: {Message}", path,
                    e.Message);
                // Remember the failed path so the file dialog can continue there, and say so within the
                // application.
                SetStatus(TextSource.GetText("ErrorSeeLog"), isError: true);
                return false;
            }
        }

        /// <summary>
        /// Runs the data back-fills off the UI thread. If they take longer than
        /// <see cref="MigrationProgressDelay"/> the progress status is shown; the connect form stays
        /// locked while they run, and the lock and status are released once they finish.
        /// </summary>
        private async Task RunBackfillsAsync()
        {
            // Same reentrancy lock as the schema migration - unless that has the form locked already.
            bool lockedHere = !IsMigrating;
            // If the schema migration already holds the lock, it also owns the progress status,
            // and the finally block here leaves both alone.
            if (lockedHere)
            {
                IsMigrating = true;
            }

            try
            {
                // One sequential background task for all back-fills, so they never run concurrently.
                Task backfillTask = Task.Run(() =>
                {
                    MvvmCross.Mvx.IoCProvider.Resolve<LatLonBackfillService>().RunIfNeeded();
                    MvvmCross.Mvx.IoCProvider.Resolve<TrainingLoadBackfillService>().RunIfNeeded();
                });

                // The progress line appears only if the back-fills outlast MigrationProgressDelay,
                // so short runs cause no flicker.
                if (await Task.WhenAny(backfillTask, Task.Delay(MigrationProgressDelay)) != backfillTask)
                {
                    ShowMigrationProgress = true;
                }

                // Awaiting rethrows any back-fill exception to the caller.
                await backfillTask;
            }
            finally
            {
                if (lockedHere)
                {
                    ShowMigrationProgress = false;
                    IsMigrating = false;
                }
            }
        }

        private void SetLastLoginUser(EcContext ctx)
        {
            // The last-logged-in user is the user id kept in the local settings.
            if (!string.IsNullOrEmpty(Settings.LoginUser))
            {
                // Yields null when the stored id is not in this database, clearing the selection.
                // An empty LoginUser leaves CurrentUser unchanged.
                var lastLoginUser = ctx.User.Where(x => x.UserID == Settings.LoginUser).FirstOrDefault();
                CurrentUser = lastLoginUser;
            }
        }

        private void UpdateDatabaseVersionInfo()
        {
            Prefs prefs = MvvmCross.Mvx.IoCProvider.Resolve<Prefs>();
            // Replaces the version shown before migration with the value stored in Prefs. new
            // Version throws on a malformed string.
            DatabaseVersion = new Version(prefs.DatabaseVersion).ToString(3);
        }

        public User CurrentUser
        {
            get => currentUser;
            set
            {
                SetProperty(ref currentUser, value);
                // Goes through the property so the command is created before it is raised.
                ConnectUser.RaiseCanExecuteChanged();
            }
        }

        public string DatabasePath
        {
            get { return databasePath; }
            set
            {
                SetProperty(ref databasePath, value);
                // DatabaseName is derived from the path and has no setter of its own to notify.
                RaisePropertyChanged(nameof(DatabaseName));
            }
        }

        public string DatabaseName => Path.GetFileName(DatabasePath);

        // Single message channel for the toast below the buttons: a success/failure line on connect,
        // cleared when the databases are (re)scanned.
        protected void SetStatus(string text, bool isError = false)
        {
            // Fields are set directly; only the Display* properties notify, because the progress
            // line may be hiding this text.
            statusText = text;
            isStatusError = isError;
            RaiseStatusChanged();
        }

        private void RaiseStatusChanged()
        {
            RaisePropertyChanged(nameof(DisplayStatusText));
            RaisePropertyChanged(nameof(DisplayStatusIsError));
        }

        // Long data migrations run in the background (Task.Run/WhenAny); this flag shows the persistent
        // progress line there instead of the connection result, which only ever appears once
        // the flag is cleared. StatusText keeps the real result so the line is correct when it reappears.
        private bool ShowMigrationProgress
        {
            get => showMigrationProgress;
            set
            {
                // Skips notifications when nothing changes, since back-fills and migration both
                // set it.
                if (showMigrationProgress == value)
                {
                    return;
                }

                showMigrationProgress = value;
                RaiseStatusChanged();
            }
        }

        /// <summary>
        /// A null status text shows nothing.
        /// </summary>
        public string DisplayStatusText => ShowMigrationProgress
            ? TextSource.GetText("MigrationInProgress")
            : statusText;

        /// <summary>
        /// The progress line is never shown as an error.
        /// </summary>
        public bool DisplayStatusIsError => !ShowMigrationProgress && isStatusError;

        public string DatabaseVersion
        {
            get { return databaseVersion; }
            set { SetProperty(ref databaseVersion, value); }
        }

        public bool IsMigrating
        {
            get => isMigrating;
            set
            {
                if (isMigrating == value)
                {
                    return;
                }

                isMigrating = value;
                RaisePropertyChanged(nameof(IsMigrating));
                // NotMigrating is derived, so it is raised together with IsMigrating.
                RaisePropertyChanged(nameof(NotMigrating));

                // Reentrancy guard: while a migration runs these are disabled, so their can-execute
                // state is re-evaluated whenever this flips.
                cancelCommand?.RaiseCanExecuteChanged();
                connectUser?.RaiseCanExecuteChanged();
                createNewDatabase?.RaiseCanExecuteChanged();
                selectDatabase?.RaiseCanExecuteChanged();
                retryMigration?.RaiseCanExecuteChanged();
            }
        }

        public bool NotMigrating => !IsMigrating;

        public List<User> Users
        {
            get => users;
            set => SetProperty(ref users, value);
        }

        /// <summary>
        /// Offer to retry after a failed migration.
        /// </summary>
        public bool RetryMigrationVisible
        {
            get => retryMigrationVisible;
            set => SetProperty(ref retryMigrationVisible, value);
        }

        public List<Skin> Skins
        {
            get => skins;
            set => SetProperty(ref skins, value);
        }

        private List<Skin> skins;

        public Skin Skin
        {
            get => skin.GetValueOrDefault();
            set => SetProperty(ref skin, value);
        }

        // Null until the first assignment, so that one is a change and reaches Settings.
        private Skin? skin;

        public List<LanguageOption> Languages
        {
            get => languages;
            set => SetProperty(ref languages, value);
        }

        private List<LanguageOption> languages;

        public LanguageOption SelectedLanguage
        {
            get => selectedLanguage;
            set => SetProperty(ref selectedLanguage, value);
        }

        private LanguageOption selectedLanguage;

		/// <summary>
		/// Delay before back-fills show the progress line: 4.5 seconds.
		/// </summary>
		private static readonly TimeSpan MigrationProgressDelay = TimeSpan.FromSeconds(4.5);
    }
}
