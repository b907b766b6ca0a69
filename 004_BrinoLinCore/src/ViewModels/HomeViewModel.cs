/*
 * Gathers the home screen's data for the connected user: a greeting, where the login database
 * lives, how many trainings exist in total and since Monday, when the last one started, and an
 * optional notice about a newer version. Initialize fills these properties once from Application,
 * Settings and Context. It then starts the update check only when Prefs.CheckNewVersion is set;
 * the check finishes later and sets NewVersionText, which also switches IsNewVersionAvailable. The
 * commands are built lazily and cached, and open the free training window, the about dialog, the
 * forum, the download page or a feedback mail.
 */
using BrinoLin.Model;
using BrinoLin.Model.Services;
using MvvmCross;
using MvvmCross.Binding.ExtensionMethods;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using BrinoLin.Core.Services;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoLin.Core.ViewModels
{
    public class HomeViewModel : MvvmCross.ViewModels.MvxViewModel, IShellChildViewModel
    {
        private string? newVersionText;
        private IMvxCommand? downloadNewVersionCommand;
        private string? welcomeText;
        private string? databaseName;
        private string? databaseDirectory;
        private string? databasePath;
        private int totalTrainings;
        private int trainingsThisWeek;
        private string? lastTraining;
        private IMvxAsyncCommand? newFreePracticeCommand;
        private IMvxCommand? aboutCommand;
        private IMvxCommand? forumCommand;
        private IMvxCommand? feedbackMailCommand;

        protected HomeViewModel() { }
        public HomeViewModel(
            EcContext context,
            BrinoLinApplication application,
            ISettings settings,
            IMvxNavigationService navigationService,
            IDialogService dialogService,
            Prefs prefs,
            UpdateCheckService updateCheckService)
        {
            Context = context;
            Application = application;
            Settings = settings;
            NavigationService = navigationService;
            DialogService = dialogService;
            Prefs = prefs;
            UpdateCheckService = updateCheckService;
        }

        private EcContext Context { get; }
        private BrinoLinApplication Application { get; }
        private ISettings Settings { get; }
        private IMvxNavigationService NavigationService { get; }
        private IDialogService DialogService { get; }
        private Prefs Prefs { get; }
        private UpdateCheckService UpdateCheckService { get; }
        public ShellViewModel? Shell { get; set; }

        /// <summary>
        /// Builds a new binder on each access; texts are looked up under the runtime type's name,
        /// so a subclass reads its own keys.
        /// </summary>
        public virtual IMvxLanguageBinder TextSource => new MvxLanguageBinder("", GetType().Name);

        public override async Task Initialize()
        {
            User? user = Application.ConnectedUser;
            // Falls back to UserID when FirstName is null; with no connected user the argument is
            // null.
            WelcomeText = TextSource.GetText("Welcome", user?.FirstName ?? user?.UserID);

            DatabaseName = System.IO.Path.GetFileName(Settings.LoginDatabase);
            DatabaseDirectory = System.IO.Path.GetDirectoryName(Settings.LoginDatabase);
            DatabasePath = Settings.LoginDatabase;

            // Loads all trainings of the user into memory once, so both counts and the last start
            // work on the same array.
            var trainingen = Context.Training.Where(x => x.User == user).ToArray();
            TotalTrainings = trainingen.Length;
            // Steps back to Monday: DayOfWeek counts Sunday as 0, so (d + 6) % 7 is 0 on Monday.
            // On a Wednesday (3) it is 2, giving the Monday two days before; on a Sunday (0) it is
            // 6, giving the previous Monday.
            var startOfWeek = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
            TrainingsThisWeek = trainingen.Count(x => x.Start >= startOfWeek);
            // Formats with the language chosen in ResxTextProvider when that is the registered
            // text provider, otherwise with the thread's current culture.
            var culture = (Mvx.IoCProvider.Resolve<IMvxTextProvider>() as BrinoLin.Core.Services.ResxTextProvider)?.CurrentLanguage ?? System.Globalization.CultureInfo.CurrentCulture;
            // The null-conditional chain yields null when the user has no trainings, so the
            // localized NoTrainingYet text is shown; otherwise it shows the newest start in the
            // general short date and time pattern.
            LastTraining = trainingen
                .OrderByDescending(x => x.Start)
                .FirstOrDefault()?.Start
                .ToString("g", culture)
                ?? TextSource.GetText("NoTrainingYet");

            // Not awaited, so Initialize finishes without waiting for the check; the notice
            // appears when it completes.
            if (Prefs.CheckNewVersion)
                ShowNewVersionAsync();

            await base.Initialize();
        }

        private async Task ShowNewVersionAsync()
        {
            var newVersion = await UpdateCheckService.GetNewerVersionAsync();
            // A null result leaves NewVersionText and the notice unset; the version is shown with
            // three components.
            if (newVersion is not null)
                NewVersionText = TextSource.GetText("NewVersionAvailable", newVersion.ToString(3));
        }

        public string? NewVersionText
        {
            get => newVersionText;
            set
            {
                // IsNewVersionAvailable is derived from this text, so it is raised only when the
                // text actually changed.
                if (SetProperty(ref newVersionText, value))
                    RaisePropertyChanged(nameof(IsNewVersionAvailable));
            }
        }

        public bool IsNewVersionAvailable => NewVersionText is not null;

        /// <summary>
        /// Created once and reused; it opens the download page through the shell's default handler
        /// and can always run.
        /// </summary>
        public virtual IMvxCommand DownloadNewVersionCommand =>
            downloadNewVersionCommand ??= new MvxCommand(() =>
            {
                Process.Start(new ProcessStartInfo("https://product-site.example/download.html") { UseShellExecute = true });
            }, () => true);

        public string? WelcomeText { get => welcomeText; set => SetProperty(ref welcomeText, value); }
        public string? DatabaseName { get => databaseName; set => SetProperty(ref databaseName, value); }
        public string? DatabaseDirectory { get => databaseDirectory; set => SetProperty(ref databaseDirectory, value); }
        public string? DatabasePath { get => databasePath; set => SetProperty(ref databasePath, value); }
        public int TotalTrainings { get => totalTrainings; set => SetProperty(ref totalTrainings, value); }
        public int TrainingsThisWeek { get => trainingsThisWeek; set => SetProperty(ref trainingsThisWeek, value); }
        public string? LastTraining { get => lastTraining; set => SetProperty(ref lastTraining, value); }

        public virtual IMvxAsyncCommand NewFreePracticeCommand =>
            newFreePracticeCommand ??= new MvxAsyncCommand(NewFreePracticeAsync, () => true);

        private async Task NewFreePracticeAsync()
        {
            // An empty request: the free session starts without profile, continued training or
            // start distance.
            await NavigationService.Navigate<FreiesTrainingWindowViewModel, FreiesTrainingRequest>(new FreiesTrainingRequest(), null, CancellationToken.None);
        }

        public virtual IMvxCommand AboutCommand =>
            aboutCommand ??= new MvxCommand(() => DialogService.About(), () => true);

        public virtual IMvxCommand ForumCommand =>
            forumCommand ??= new MvxCommand(() =>
            {
                Process.Start(new ProcessStartInfo("https://forum.product-site.example") { UseShellExecute = true });
            }, () => true);

        public virtual IMvxCommand FeedbackMailCommand =>
            feedbackMailCommand ??= new MvxCommand(() =>
            {
                Process.Start(new ProcessStartInfo("mailto:feedback@product-site.example?subject=BrinoLin%20Feedback") { UseShellExecute = true });
            }, () => true);
    }
}
