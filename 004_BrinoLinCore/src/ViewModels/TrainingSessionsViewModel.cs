/*
 * Backs the list of recorded trainings. It loads every training from the database context once and
 * filters that cached set into the displayed collection by period, date range, training type and
 * note text. It also offers commands to continue, delete, export or upload trainings to Strava, or
 * to turn one into a power profile. Two selections are kept apart: the grid's current item drives
 * the continue icon and the per-column detail values, while the multi-selection handed to
 * UpdateSelection drives which commands are enabled. Filter choices, hidden types, column
 * visibility, column order and the detail pane state are kept in the settings and read back on
 * start. Initialize must run first, because it fills the cache, builds the filter options and
 * columns, and then applies the filter once.
 */
using BrinoLin.Core.Services;
using BrinoLin.Core.Services.Strava;
using BrinoLin.Model;
using BrinoLin.Model.Services;
using BrinoLin.Selections;
using Microsoft.EntityFrameworkCore;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoLin.Core.ViewModels
{
    public class TrainingSessionsViewModel : MvxViewModel, IShellChildViewModel
    {
        protected TrainingSessionsViewModel()
        {
        }

        /// <summary>
        /// Type key for trainings whose ProfileType is null, so that free trainings can be hidden
        /// and stored in the hidden-types setting like the real profile types.
        /// </summary>
        public const string FreeTypeKey = "FREE";

        /// <summary>
        /// Unfiltered cache of every training, filled once in Initialize; Trainings only ever holds
        /// a filtered subset of it, and deletes remove items from both so that later filter runs do
        /// not bring them back.
        /// </summary>
        private readonly List<Training> allTrainings = new List<Training>();
        private IMvxAsyncCommand testCommand;
        private IMvxAsyncCommand continueTrainingCommand;
        private IMvxAsyncCommand createPowerProfileCommand;
        private BrinoLin.Core.Model.ErgometerDataPlotControl ergoData;
        private IMvxAsyncCommand deleteCommand;
        /// <summary>
        /// Starts empty so that every Count check in the command predicates works before the view
        /// has reported a selection.
        /// </summary>
        private IReadOnlyList<Training> selectedTrainings = Array.Empty<Training>();
        private IMvxAsyncCommand exportHrmCommand;
        private IMvxAsyncCommand exportCsvCommand;
        private IMvxAsyncCommand exportTcxCommand;
        private IMvxAsyncCommand exportFitCommand;
        private IMvxAsyncCommand uploadToStravaCommand;
        private IMvxCommand<Training> openStravaActivityCommand;
        private IMvxAsyncCommand exportCsvAllCommand;
        private IMvxAsyncCommand showDetailCommand;
        private TrainingPeriod period;
        private DateTime? dateFrom;
        private DateTime? dateTo;
        private string searchText;
        private TrainingGroupMode groupMode;
        private string summary;
        private IMvxCommand resetFilterCommand;

        public TrainingSessionsViewModel(EcContext context, BrinoLinApplication app, IDialogService dialogService, ImageService imageService, IMvxNavigationService navigation, ISettings settings, StravaUploadFlow stravaUploadFlow)
        {
            Context = context;
            StravaUploadFlow = stravaUploadFlow;
            this.App = app;
            DialogService = dialogService;
            ImageService = imageService;
            Navigation = navigation;
            Settings = settings;
            // Set through the field rather than the property, because the property setter would
            // write the same value straight back into the settings.
            this.isDetailVisible = settings.IsTrainingSessionsDetailVisible; // Aus den Einstellungen wiederhergestellt.
        }

        public virtual IMvxLanguageBinder TextSource
        {
            get
            {
                // A new binder is created on every read; texts are looked up under the runtime
                // class name, so a subclass gets its own text keys.
                return new MvxLanguageBinder("", this.GetType().Name);
            }
        }

        private BrinoLinApplication App { get; }
        private IDialogService DialogService { get; }
        private StravaUploadFlow StravaUploadFlow { get; }
        private IMvxNavigationService Navigation { get; }
        private ISettings Settings { get; }

        private ObservableCollection<Training> trainings = new ObservableCollection<Training>();
        private Training current;
        private Training selectedItem;
        private byte[] continueIcon;
        private bool isDetailVisible;

        public override async Task Initialize()
        {
            await base.Initialize();

            // The handler is attached before the first ApplyFilter, so the SelectedItem assignment
            // made there already refreshes the icon, columns and commands.
            this.allTrainings.Clear();            this.PropertyChanged += TrainingSessionsViewModel_PropertyChanged;           this.allTrainings.AddRange(await this.Context.Training.ToListAsync());

            // Must precede ApplyFilter, which reads the type filters, period and dates that
            // InitializeFilter restores from the settings.
            this.InitializeFilter();
            this.InitializeColumns();

            this.ApplyFilter();
        }

        /// <summary>
        /// Reacts only to SelectedItem changes. It re-evaluates the command states, picks the play
        /// icon that matches the training's type, and reloads the detail column values; when the
        /// item is cleared or its type matches none of the branches, the previous icon stays.
        /// </summary>
        private void TrainingSessionsViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SelectedItem))
            {
                RaiseSelectionCommandsCanExecuteChanged();

                if (this.SelectedItem != null)
                {
                    if (this.SelectedItem.ProfileType == null)
                    {
                        ContinueIcon = this.ImageService.HeartGreenPlay;
                    }
                    else if (this.SelectedItem.ProfileType == ProfileType.PulseControlled)
                    {
                        ContinueIcon = this.ImageService.HeartRedPlay;
                    }
                    else if (this.SelectedItem.ProfileType == ProfileType.PowbrinoLinled)
                    {
                        ContinueIcon = this.ImageService.HeartBluePlay;
                    }
                    else if (this.SelectedItem.ProfileType == ProfileType.Topographic)
                    {
                        ContinueIcon = this.ImageService.GlobePlay;
                    }
                }

                RefreshColumnValues();
            }
        }

        public ShellViewModel Shell { get; set; }

        public IReadOnlyList<Training> SelectedTrainings => this.selectedTrainings;

        /// <summary>
        /// Called by the view with its multi-selection. The input is copied into a new list, so
        /// later changes to the caller's sequence do not alter the stored selection, and the bound
        /// single-item and Strava properties are raised because both derive from it.
        /// </summary>
        public void UpdateSelection(IEnumerable<Training> trainings)
        {
            this.selectedTrainings = trainings.ToList();
            this.RaiseSelectionCommandsCanExecuteChanged();

            this.RaisePropertyChanged(nameof(this.SingleSelectedTraining));
            this.RaisePropertyChanged(nameof(this.CanOpenSelectedOnStrava));
        }

        /// <summary>
        /// Null for zero or for two or more selected trainings, which is how single-item commands
        /// disable themselves for multi-selection.
        /// </summary>
        private Training SingleSelected => this.selectedTrainings.Count == 1 ? this.selectedTrainings[0] : null;

        public Training SingleSelectedTraining => this.SingleSelected;

        // Ziel für den Rechtsklick-Eintrag „Auf Strava anzeigen“: nur bei genau einer Aufzeichnung mit bekannter Activity-ID.
        public bool CanOpenSelectedOnStrava => this.SingleSelected?.StravaActivityId != null;

        /// <summary>
        /// The command getters create their commands lazily, so touching each property here also
        /// creates it the first time.
        /// </summary>
        private void RaiseSelectionCommandsCanExecuteChanged()
        {
            this.ContinueTrainingCommand.RaiseCanExecuteChanged();
            this.CreatePowerProfileCommand.RaiseCanExecuteChanged();
            this.DeleteCommand.RaiseCanExecuteChanged();
            this.ExportHrmCommand.RaiseCanExecuteChanged();
            this.ExportCsvCommand.RaiseCanExecuteChanged();
            this.ExportTcxCommand.RaiseCanExecuteChanged();
            this.ExportFitCommand.RaiseCanExecuteChanged();
            this.UploadToStravaCommand.RaiseCanExecuteChanged();
            this.ShowDetailCommand.RaiseCanExecuteChanged();
        }

        public IMvxAsyncCommand TestCommand
        {
            get
            {
                // The predicate is always true, so this command is never disabled.
                return this.testCommand ?? (this.testCommand = new MvxAsyncCommand(this.TestAsync, () => true));
            }
        }

        private async Task TestAsync()
        {
        }

        public IMvxAsyncCommand ContinueTrainingCommand
        {
            get
            {
                return this.continueTrainingCommand ?? (this.continueTrainingCommand = new MvxAsyncCommand(this.ContinueTrainingAsync, this.CanContinueTraining));
            }
        }

        /// <summary>
        /// A training without a topographic profile can always be continued; a topographic one only
        /// when it reports it can continue on that profile.
        /// </summary>
        private bool CanContinueTraining()
        {
            var training = this.SingleSelected;

            return training != null
                && (training.Profile?.ProfileType != ProfileType.Topographic || training.CanContinueOnProfile);
        }

        /// <summary>
        /// Repeats the checks from CanContinueTraining, so an Execute call made without consulting
        /// CanExecute still stops on an invalid selection.
        /// </summary>
        private async Task ContinueTrainingAsync()
        {
            var training = this.SingleSelected;

            if (training == null)
            {
                return;
            }

            if (training.Profile?.ProfileType == ProfileType.Topographic)
            {
                if (!training.CanContinueOnProfile)
                {
                    return;
                }

                // Lets the user pick a start distance on the profile, offering the point where the
                // recording ended.
                decimal? startDistance = await ProfileStartNavigation.ChooseStartDistanceAsync(
                    this.Navigation, training.Profile_id.Value, training.EndPositionMeters);

                if (startDistance == null)
                {
                    return; // Dialog cancelled; back to the overview.
                }

                // Topographic trainings open the 3D window, starting at the chosen distance on the
                // same profile, instead of resuming the recording by id.
                await this.Navigation.Navigate<FreiesTraining3DWindowViewModel, FreiesTrainingRequest>(new FreiesTrainingRequest
                {
                    ProfileId = training.Profile_id,
                    StartDistanceMeters = startDistance
                });

                return;
            }

            // Every other training, including free ones without a profile, resumes in the regular
            // window by its training id.
            await this.Navigation.Navigate<FreiesTrainingWindowViewModel, FreiesTrainingRequest>(new FreiesTrainingRequest
            {
                ContinueTrainingId = training.Id
            });
        }

        public IMvxAsyncCommand CreatePowerProfileCommand
        {
            get
            {
                return this.createPowerProfileCommand ?? (this.createPowerProfileCommand = new MvxAsyncCommand(this.CreatePowerProfileAsync, () => this.SingleSelected != null));
            }
        }

        private async Task CreatePowerProfileAsync()
        {
            Training training = this.SingleSelected;

            if (training == null)
            {
                return;
            }

            // The new profile is derived from the recorded training and gets a name that is not
            // yet used before it is saved.
            var profile = Profile.CreateNewPowerProfile(training);
            profile.Name = await NextProfileNameAsync();
            this.Context.Profile.Add(profile);
            await this.Context.SaveChangesAsync();

            this.DialogService.Info(this.TextSource.GetText("PowerProfileCreated", profile.Name));
            // After saving, the shell switches to the profile list so that the new profile is
            // shown.
            await this.Shell.ShowProfilesAsync();
        }

        /// <summary>
        /// Returns the base name if it is free, otherwise appends a counter in parentheses until no
        /// profile has that name. Example: with "Neues Profil" and "Neues Profil (1)" already
        /// taken, the loop queries three times and returns "Neues Profil (2)". Each candidate costs
        /// one database query.
        /// </summary>
        private async Task<string> NextProfileNameAsync(string baseName = "Neues Profil")
        {
            var candidate = baseName;
            var counter = 0;

            while (await this.Context.Profile.AnyAsync(x => x.Name == candidate))
            {
                counter++;
                candidate = $"{baseName} ({counter})";
            }

            return candidate;
        }

        public IMvxAsyncCommand DeleteCommand
        {
            get
            {
                return this.deleteCommand ?? (this.deleteCommand = new MvxAsyncCommand(DeleteAsync, () => this.selectedTrainings.Count > 0));
            }
        }

        private async Task DeleteAsync()
        {
            // Copied so that selection changes during the awaited deletion do not alter what is
            // deleted.
            var toDelete = this.selectedTrainings.ToList();

            if (toDelete.Count == 0)
            {
                return;
            }

            // A single training gets a plain confirmation text, while several get a text that
            // includes their count.
            bool confirmed = toDelete.Count == 1
                ? this.DialogService.YesNoDialog(
                    this.TextSource.GetText("DeleteTrainingTitle"),
                    this.TextSource.GetText("DeleteTrainingMessage"))
                : this.DialogService.YesNoDialog(
                    this.TextSource.GetText("DeleteTrainingsTitle"),
                    this.TextSource.GetText("DeleteTrainingsMessage", toDelete.Count));

            if (!confirmed)
            {
                return;
            }

            int deleted = 0;

            // The loop always starts at 0 with chunks of 5, so the current position equals the number
            // already deleted - cancelling leaves the rest in place.
            using (var progress = this.DialogService.BeginProgress(
                this.TextSource.GetText("DeleteProgressTitle"),
                this.TextSource.GetText("ProgressFormat"),
                toDelete.Count))
            {
                while (deleted < toDelete.Count)
                {
                    // Progress is reported with the one-based number of the first item in the
                    // coming chunk. Example: for 12 trainings the chunks hold 5, 5 and 2 items and
                    // the reports are 1, 6 and 11.
                    await progress.ReportAsync(deleted + 1);

                    if (progress.CancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    // Skip uses the running count, so each pass takes the next unprocessed items.
                    var chunk = toDelete.Skip(deleted).Take(5).ToList();

                    foreach (var training in chunk)
                    {
                        // Removing from the cache as well keeps a later ApplyFilter from showing
                        // trainings that no longer exist.
                        this.allTrainings.Remove(training);
                        this.trainings.Remove(training);
                    }

                    // Each chunk is saved before the next one starts, so a cancel or failure later
                    // on still keeps the chunks already saved.
                    this.Context.RemoveRange(chunk);
                    await this.Context.SaveChangesAsync();
                    deleted += chunk.Count;
                }
            }

            this.UpdateSummary(); // Anzahl und Dauer muessen dem nun kleineren Bestand entsprechen.

            // Fewer deletions than requested can only mean the progress dialog was cancelled, so
            // the user is told how many of the total were removed.
            if (deleted < toDelete.Count)
            {
                this.DialogService.Info(this.TextSource.GetText("DeleteCancelled", deleted, toDelete.Count));
            }
        }

        public IMvxAsyncCommand ExportHrmCommand
        {
            get
            {
                // The four export commands differ only in extension, text keys and export routine;
                // all of them share ExportSelectionAsync and are enabled when at least one
                // training is selected.
                return this.exportHrmCommand ?? (this.exportHrmCommand = new MvxAsyncCommand(
                    () => ExportSelectionAsync("hrm", "HrmFileFilter", "HrmExportSuccessful", "HrmExportError", TrainingExportService.ExportHrm),
                    () => this.selectedTrainings.Count > 0));
            }
        }

        public IMvxAsyncCommand ExportCsvCommand
        {
            get
            {
                return this.exportCsvCommand ?? (this.exportCsvCommand = new MvxAsyncCommand(
                    () => ExportSelectionAsync("csv", "CsvFileFilter", "SingleCsvExportSuccessful", "SingleCsvExportError", TrainingExportService.ExportCsvSingle),
                    () => this.selectedTrainings.Count > 0));
            }
        }

        public IMvxAsyncCommand ExportTcxCommand
        {
            get
            {
                return this.exportTcxCommand ?? (this.exportTcxCommand = new MvxAsyncCommand(
                    () => ExportSelectionAsync("tcx", "TcxFileFilter", "TcxExportSuccessful", "TcxExportError", TrainingExportService.ExportTcx),
                    () => this.selectedTrainings.Count > 0));
            }
        }

        public IMvxAsyncCommand ExportFitCommand
        {
            get
            {
                return this.exportFitCommand ?? (this.exportFitCommand = new MvxAsyncCommand(
                    () => ExportSelectionAsync("fit", "FitFileFilter", "FitExportSuccessful", "FitExportError", TrainingExportService.ExportFit),
                    () => this.selectedTrainings.Count > 0));
            }
        }

        // One file for one selected training; several get a folder name and it is used for all selected ones.
        private async Task ExportSelectionAsync(string extension, string fileFilterKey, string successKey, string errorKey, Action<string, Training> export)
        {
            // The reference is read once, so a selection change made by UpdateSelection during the
            // export does not switch the list being exported.
            var selection = this.selectedTrainings;

            if (selection.Count == 0)
            {
                return;
            }

            try
            {
                if (selection.Count == 1)
                {
                    var training = selection[0];

                    // The suggested file name is built from the training's start date, for example
                    // "Training" plus year, month and day plus ".fit".
                    if (!this.DialogService.CreateFileDialog(
                        out string fileName,
                        this.TextSource.GetText(fileFilterKey),
                        extension,
                        null,
                        $"Training{training.Start:yyyyMMdd}.{extension}"))
                    {
                        return;
                    }

                    export(fileName, training);
                    this.DialogService.Info(this.TextSource.GetText(successKey));
                }
                else
                {
                    if (!this.DialogService.CreateFolderDialog(
                        out string folder, this.TextSource.GetText("ExportFolderTitle", selection.Count)))
                    {
                        return;
                    }

                    int exported = 0;
                    var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    using (var progress = this.DialogService.BeginProgress(
                        this.TextSource.GetText("ExportProgressTitle"),
                        this.TextSource.GetText("ProgressFormat"),
                        selection.Count))
                    {
                        // Trainings are exported in start order, so the file names and the
                        // progress follow their chronological order.
                        foreach (var training in selection.OrderBy(t => t.Start))
                        {
                            await progress.ReportAsync(exported + 1);

                            if (progress.CancellationToken.IsCancellationRequested)
                            {
                                break;
                            }

                            // The predicate rejects names already produced in this run
                            // (case-insensitive) as well as files that already exist in the
                            // folder, so two trainings from the same day do not overwrite each
                            // other or existing files.
                            string fileName = TrainingExportService.CreateUniqueFileName(
                                training.Start,
                                extension,
                                candidate => usedNames.Contains(candidate) || File.Exists(Path.Combine(folder, candidate)));

                            usedNames.Add(fileName);
                            export(Path.Combine(folder, fileName), training);
                            exported++;
                        }
                    }

                    // A shortfall here comes from cancelling, so the message reports how many
                    // files were written and where.
                    this.DialogService.Info(exported < selection.Count
                        ? this.TextSource.GetText("ExportCancelled", exported, selection.Count, folder)
                        : this.TextSource.GetText("ExportMultipleSuccessful", selection.Count, folder));
                }
            }
            catch (Exception exception)
            {
                this.DialogService.Info(this.TextSource.GetText(errorKey, exception.Messages()));
            }

            await Task.CompletedTask;
        }

        public IMvxAsyncCommand UploadToStravaCommand
        {
            get
            {
                return this.uploadToStravaCommand ?? (this.uploadToStravaCommand = new MvxAsyncCommand(
                    async () =>
                    {
                        // The selection is copied, and saving is passed in as a delegate, so the
                        // upload flow decides when changes to the trainings are written to the
                        // database context.
                        var uploaded = await this.StravaUploadFlow.UploadAsync(this.selectedTrainings.ToList(), () => this.Context.SaveChanges(), this.TextSource);

                        if (uploaded)
                        {
                            // After a successful upload the list is rebuilt, and the Strava-link
                            // state of the selection is raised again so that the context menu
                            // entry is evaluated anew.
                            ApplyFilter();
                            await RaisePropertyChanged(nameof(this.CanOpenSelectedOnStrava));
                        }
                    },
                    () => this.selectedTrainings.Count > 0));
            }
        }

        public bool IsStravaEnabled => this.StravaUploadFlow?.IsEnabled == true;

        // Opens the training's Strava page in the default browser.
        public IMvxCommand<Training> OpenStravaActivityCommand
        {
            get
            {
                // Does nothing when the training is null, has no activity id, or no upload flow
                // exists; UseShellExecute is needed so that a URL is handed to the system's
                // default handler instead of being started as a program.
                return this.openStravaActivityCommand ?? (this.openStravaActivityCommand = new MvxCommand<Training>(
                    (training) =>
                    {
                        if (training?.StravaActivityId is long activityId && this.StravaUploadFlow != null)
                        {
                            System.Diagnostics.Process.Start(
                                new System.Diagnostics.ProcessStartInfo(this.StravaUploadFlow.ActivityUrl(activityId)) { UseShellExecute = true });
                        }
                    }));
            }
        }

        public string ShowOnStrava => this.TextSource.GetText("ShowOnStrava");
        public string UploadToStrava => this.TextSource.GetText("UploadToStrava");
        public string UploadToStravaToolTip => this.TextSource.GetText("UploadToStravaToolTip");

        public IMvxAsyncCommand ExportCsvAllCommand
        {
            get
            {
                // Enabled by the displayed list, not by the selection, so it turns off when the
                // filter leaves nothing to export.
                return this.exportCsvAllCommand ?? (this.exportCsvAllCommand = new MvxAsyncCommand(ExportCsvAllAsync, () => this.Trainings.Count > 0));
            }
        }

        private async Task ExportCsvAllAsync()
        {
            // This overload passes no default name, unlike the single exports.
            if (!this.DialogService.CreateFileDialog(out string fileName, this.TextSource.GetText("CsvFileFilter"), "csv"))
            {
                return;
            }

            try
            {
                TrainingExportService.ExportCsvAll(fileName, this.Trainings); // Exports only what is currently shown.
                // The count in the message is the number of displayed trainings.
                this.DialogService.Info(this.TextSource.GetText("MultipleCsvExportSuccessful", this.Trainings.Count));
            }
            catch (Exception exception)
            {
                this.DialogService.Info(this.TextSource.GetText("MultipleCsvExportError", exception.Messages()));
            }

            await Task.CompletedTask;
        }

        public IMvxAsyncCommand ShowDetailCommand
        {
            get
            {
                return this.showDetailCommand ?? (this.showDetailCommand = new MvxAsyncCommand(ShowDetailAsync, () => this.SingleSelected != null));
            }
        }

        private Task ShowDetailAsync()
        {
            var training = this.SingleSelected;

            // Without a single selection nothing happens; otherwise the shell opens the detail
            // view for the training's id.
            return training == null ? Task.CompletedTask : this.Shell.ShowTrainingDetailAsync(training.Id);
        }

        public BrinoLin.Core.Model.ErgometerDataPlotControl ErgoData { get => ergoData; set => SetProperty(ref ergoData, value); }

        private EcContext Context { get; }
        public virtual ImageService ImageService { get; }

        public ObservableCollection<Training> Trainings
        {
            get { return this.trainings; }
            set { SetProperty(ref this.trainings, value); }
        }

        /// <summary>
        /// Only a real change persists the period as its enum name and re-filters; IsCustomPeriod
        /// is raised because the view shows the date pickers only for a custom period.
        /// </summary>
        public TrainingPeriod Period
        {
            get => this.period;
            set
            {
                if (!SetProperty(ref this.period, value))
                {
                    return;
                }

                this.RaisePropertyChanged(nameof(this.IsCustomPeriod));
                this.Settings.TrainingFilterPeriod = value.ToString();
                ApplyFilter();
            }
        }

        public bool IsCustomPeriod => this.Period == TrainingPeriod.Custom;

        /// <summary>
        /// Dates are stored as invariant "yyyy-MM-dd" text; null becomes an empty string, which
        /// ParseDate turns back into null.
        /// </summary>
        private static string FormatDate(DateTime? date) => date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";

        /// <summary>
        /// Parses only the exact stored format; empty, missing or differently formatted text gives
        /// null, meaning no limit.
        /// </summary>
        private static DateTime? ParseDate(string text) =>
            DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;

        /// <summary>
        /// The dates are saved and trigger a re-filter even when the period is not custom, but
        /// GetDateRange uses them only for a custom period.
        /// </summary>
        public DateTime? DateFrom
        {
            get => this.dateFrom;
            set
            {
                if (!SetProperty(ref this.dateFrom, value))
                {
                    return;
                }

                this.Settings.TrainingFilterDateFrom = FormatDate(value);
                ApplyFilter();
            }
        }

        public DateTime? DateTo
        {
            get => this.dateTo;
            set
            {
                if (!SetProperty(ref this.dateTo, value))
                {
                    return;
                }

                this.Settings.TrainingFilterDateTo = FormatDate(value);
                ApplyFilter();
            }
        }

        /// <summary>
        /// Search text is not persisted, so it starts empty in each new view model.
        /// </summary>
        public string SearchText
        {
            get => this.searchText;
            set
            {
                if (SetProperty(ref this.searchText, value))
                {
                    ApplyFilter();
                }
            }
        }

        /// <summary>
        /// Grouping is only saved here; it does not re-filter, and the grouping itself is not done
        /// in this class.
        /// </summary>
        public TrainingGroupMode GroupMode
        {
            get => this.groupMode;
            set
            {
                if (SetProperty(ref this.groupMode, value))
                {
                    this.Settings.TrainingGroupMode = value.ToString();
                }
            }
        }

        /// <summary>
        /// Set only by UpdateSummary, so it always reflects the displayed list.
        /// </summary>
        public string Summary
        {
            get => this.summary;
            private set => SetProperty(ref this.summary, value);
        }

        /// <summary>
        /// Custom dates count as active only through the period, because a custom period already
        /// differs from All.
        /// </summary>
        public bool IsFilterActive => this.Period != TrainingPeriod.All
            || !string.IsNullOrWhiteSpace(this.SearchText)
            || this.TypeFilters.Any(f => !f.IsChecked);

        public IMvxCommand ResetFilterCommand
        {
            get
            {
                // Enabled only while a filter is active; ApplyFilter raises CanExecuteChanged so
                // the button follows filter changes.
                return this.resetFilterCommand ?? (this.resetFilterCommand = new MvxCommand(this.ResetFilter, () => this.IsFilterActive));
            }
        }

        public string FilterLabel => this.TextSource.GetText("Filter");
        public string PeriodLabel => this.TextSource.GetText("Period");
        public string DateFromLabel => this.TextSource.GetText("DateFrom");
        public string DateToLabel => this.TextSource.GetText("DateTo");
        public string TypeFilterLabel => this.TextSource.GetText("TypeFilter");
        public string SearchPlaceholder => this.TextSource.GetText("SearchPlaceholder");
        public string GroupByLabel => this.TextSource.GetText("GroupBy");
        public string ResetFilterToolTip => this.TextSource.GetText("ResetFilter");

        /// <summary>
        /// Builds the option lists and type filters and restores the saved state. The backing
        /// fields are written directly so that restoring neither writes the values back to the
        /// settings nor re-filters before Initialize calls ApplyFilter.
        /// </summary>
        private void InitializeFilter()
        {
            this.PeriodOptions.Clear();
            this.PeriodOptions.Add(new TrainingFilterOption<TrainingPeriod>(TrainingPeriod.All, this.TextSource.GetText("PeriodAll")));
            this.PeriodOptions.Add(new TrainingFilterOption<TrainingPeriod>(TrainingPeriod.Week, this.TextSource.GetText("PeriodWeek")));
            this.PeriodOptions.Add(new TrainingFilterOption<TrainingPeriod>(TrainingPeriod.Month, this.TextSource.GetText("PeriodMonth")));
            this.PeriodOptions.Add(new TrainingFilterOption<TrainingPeriod>(TrainingPeriod.Last30Days, this.TextSource.GetText("Period30Days")));
            this.PeriodOptions.Add(new TrainingFilterOption<TrainingPeriod>(TrainingPeriod.Year, this.TextSource.GetText("PeriodYear")));
            this.PeriodOptions.Add(new TrainingFilterOption<TrainingPeriod>(TrainingPeriod.Custom, this.TextSource.GetText("PeriodCustom")));

            this.GroupModeOptions.Clear();
            this.GroupModeOptions.Add(new TrainingFilterOption<TrainingGroupMode>(TrainingGroupMode.None, this.TextSource.GetText("GroupNone")));
            this.GroupModeOptions.Add(new TrainingFilterOption<TrainingGroupMode>(TrainingGroupMode.Month, this.TextSource.GetText("GroupMonth")));
            this.GroupModeOptions.Add(new TrainingFilterOption<TrainingGroupMode>(TrainingGroupMode.Type, this.TextSource.GetText("GroupType")));

            // The hidden-types setting is a comma-separated list of type keys; a missing setting
            // means every type is shown.
            var hidden = (this.Settings.HiddenTrainingTypes ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);

            this.TypeFilters.Clear();
            foreach (var (key, headerKey) in new (string, string)[]
            {
                (FreeTypeKey, "TypeFree"),
                (ProfileType.PulseControlled, "TypePulse"),
                (ProfileType.PowbrinoLinled, "TypePower"),
                (ProfileType.Topographic, "TypeTopographic")
            })
            {
                var filter = new TrainingTypeFilter
                {
                    Key = key,
                    Header = this.TextSource.GetText(headerKey),
                    IsChecked = !hidden.Contains(key)
                };

                // Each checkbox change is routed to a handler that saves the hidden types and
                // re-filters.
                filter.PropertyChanged += this.TypeFilter_PropertyChanged;
                this.TypeFilters.Add(filter);
            }

            // An empty or unknown stored name falls back to All for the period and to None for
            // grouping.
            this.period = Enum.TryParse<TrainingPeriod>(this.Settings.TrainingFilterPeriod, out var p) ? p : TrainingPeriod.All;
            this.dateFrom = ParseDate(this.Settings.TrainingFilterDateFrom);
            this.dateTo = ParseDate(this.Settings.TrainingFilterDateTo);
            this.groupMode = Enum.TryParse<TrainingGroupMode>(this.Settings.TrainingGroupMode, out var g) ? g : TrainingGroupMode.None;
        }

        /// <summary>
        /// Stores the unchecked keys joined by commas, for example the free key alone when only
        /// free trainings are hidden, and then re-filters.
        /// </summary>
        private void TypeFilter_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            this.Settings.HiddenTrainingTypes = string.Join(",", this.TypeFilters.Where(f => !f.IsChecked).Select(f => f.Key));
            this.ApplyFilter();
        }

        /// <summary>
        /// Writes the fields and settings directly so the property setters do not each run the
        /// filter, then raises the bound properties once and filters once at the end.
        /// </summary>
        private void ResetFilter()
        {
            this.period = TrainingPeriod.All;
            this.Settings.TrainingFilterPeriod = nameof(TrainingPeriod.All);
            this.dateFrom = this.dateTo = null;
            this.Settings.TrainingFilterDateFrom = this.Settings.TrainingFilterDateTo = "";
            this.searchText = null;

            // Without detaching, each unchecking would call ApplyFilter once.
            foreach (var filter in this.TypeFilters)
            {
                filter.PropertyChanged -= this.TypeFilter_PropertyChanged;
            }

            foreach (var filter in this.TypeFilters)
            {
                filter.IsChecked = true;
            }

            foreach (var filter in this.TypeFilters)
            {
                filter.PropertyChanged += this.TypeFilter_PropertyChanged;
            }

            // Needed explicitly because the handler that would normally save the hidden types was
            // detached while the checkboxes were reset.
            this.Settings.HiddenTrainingTypes = "";

            this.RaisePropertyChanged(nameof(this.Period));
            this.RaisePropertyChanged(nameof(this.IsCustomPeriod));
            this.RaisePropertyChanged(nameof(this.DateFrom));
            this.RaisePropertyChanged(nameof(this.DateTo));
            this.RaisePropertyChanged(nameof(this.SearchText));

            ApplyFilter();
        }

        // Computes an inclusive date range from the choice; null means no limit on that side.
        private (DateTime? From, DateTime? To) GetDateRange()
        {
            var today = DateTime.Today;

            switch (this.Period)
            {
                case TrainingPeriod.Week: // Monday as the first day of the week, per German locale.
                    // Counts back to the latest Monday: the expression maps Sunday to 6 and Monday
                    // to 0. Example: on a Wednesday (DayOfWeek 3), (3 + 6) % 7 = 2, so the range
                    // starts two days earlier.
                    return (today.AddDays(-(((int)today.DayOfWeek + 6) % 7)), null);

                case TrainingPeriod.Month:
                    return (new DateTime(today.Year, today.Month, 1), null);

                case TrainingPeriod.Last30Days:
                    // Starts 30 days before today, so together with today the range spans 31
                    // calendar days.
                    return (today.AddDays(-30), null);

                case TrainingPeriod.Year:
                    return (new DateTime(today.Year, 1, 1), null);

                case TrainingPeriod.Custom:
                    // Either date may be null, which leaves that side open; the time part is
                    // dropped so the limits cover whole days.
                    return (this.DateFrom?.Date, this.DateTo?.Date);

                default:
                    return (null, null);
            }
        }

        /// <summary>
        /// Rebuilds the displayed list from the cache, so the result never depends on earlier
        /// filter runs.
        /// </summary>
        private void ApplyFilter()
        {
            var (from, to) = this.GetDateRange();
            var hiddenTypes = this.TypeFilters.Where(f => !f.IsChecked).Select(f => f.Key).ToArray();
            // A whitespace-only search trims to empty and then disables text filtering.
            var search = this.SearchText?.Trim();

            // All conditions must hold: start date within the inclusive range, type not hidden
            // (null type counts as the free key), and, when searching, the note containing the
            // text case-insensitively under the current culture; a training without a note never
            // matches a search.
            var filtered = this.allTrainings.Where(t =>
                (from == null || t.Start.Date >= from) &&
                (to == null || t.Start.Date <= to) &&
                !hiddenTypes.Contains(t.ProfileType ?? FreeTypeKey) &&
                (string.IsNullOrEmpty(search) || (t.Notiz?.Contains(search, StringComparison.CurrentCultureIgnoreCase) ?? false))).ToList();

            // Saved before clearing, so the current item can be restored when it survives the
            // filter.
            Training selected = this.SelectedItem;
            this.Trainings.Clear();
            foreach (var item in filtered)
            {
                this.Trainings.Add(item);
            }

            // Assigning SelectedItem fires the selection handler, which refreshes commands, icon
            // and detail columns, also when it becomes null.
            this.SelectedItem = selected != null && filtered.Contains(selected) ? selected : null;
            this.UpdateSummary();
            this.RaisePropertyChanged(nameof(this.IsFilterActive));
            // The reset and export-all commands depend on the new filter state and list size, so
            // their enabled state is refreshed here.
            this.ResetFilterCommand.RaiseCanExecuteChanged();
            this.ExportCsvAllCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// The total of all trainings is passed only when the filter hides some; when every
        /// training is shown null is passed, so the summary can show one count instead of a
        /// fraction. Example: 8 of 20 shown passes 20.
        /// </summary>
        private void UpdateSummary()
        {
            this.Summary = TrainingSummary.From(this.Trainings).Format(
                this.TextSource.GetText,
                this.Trainings.Count == this.allTrainings.Count ? (int?)null : this.allTrainings.Count);
        }

        public Training Current { get => current; set => SetProperty(ref current, value); }
        public Training SelectedItem { get => selectedItem; set => SetProperty(ref selectedItem, value); }
        public byte[] OkImage => this.ImageService.Ok;
        public byte[] ContinueIcon { get => continueIcon; set => SetProperty(ref continueIcon, value); }
        /// <summary>
        /// Writes the setting on every set, changed or not.
        /// </summary>
        public bool IsDetailVisible
        {
            get => this.isDetailVisible;
            set
            {
                SetProperty(ref this.isDetailVisible, value);
                this.Settings.IsTrainingSessionsDetailVisible = value;
            }
        }

        /// <summary>
        /// Looks up a column by key; an unknown key returns null.
        /// </summary>
        public TrainingColumn this[string key] => this.Columns.FirstOrDefault(c => c.Key == key);

        /// <summary>
        /// Comma-separated column keys; a missing setting gives an empty array.
        /// </summary>
        public string[] SavedColumnOrder => (this.Settings.TrainingColumnOrder ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);

        public void SaveColumnOrder(IEnumerable<string> orderedKeys) => this.Settings.TrainingColumnOrder = string.Join(",", orderedKeys);

        public ObservableCollection<TrainingFilterOption<TrainingPeriod>> PeriodOptions { get; } = new ObservableCollection<TrainingFilterOption<TrainingPeriod>>();
        public ObservableCollection<TrainingFilterOption<TrainingGroupMode>> GroupModeOptions { get; } = new ObservableCollection<TrainingFilterOption<TrainingGroupMode>>();
        public ObservableCollection<TrainingTypeFilter> TypeFilters { get; } = new ObservableCollection<TrainingTypeFilter>();

        public ObservableCollection<TrainingColumn> Columns { get; } = new ObservableCollection<TrainingColumn>();

        // Columns correspond to the fields of the training, defaults to "visible in the table".
        private void InitializeColumns()
        {
            // The setting stores only differences from the defaults: a bare key hides a column
            // that is shown by default, and a key prefixed with "+" shows a column that is hidden
            // by default.
            var hidden = (this.Settings.HiddenTrainingColumns ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);

            foreach (var def in TrainingStatDefinitions.All)
            {
                // These four statistics never become grid columns, so they also never appear in
                // the column chooser.
                if (def.Key is "Duration" or "StartKmInProfile" or "EndKmInProfile" or "ProfileLength")
                {
                    continue;
                }

                var column = new TrainingColumn
                {
                    Key = def.Key,
                    HeaderProvider = () => this.TextSource.GetText(def.Key),
                    ValueSelector = t => FormatWithUnit(def, t),

                    IsVisible = hidden.Contains("+" + def.Key) || (def.DefaultVisibleInGrid && !hidden.Contains(def.Key))
                };

                // Visibility changes made by the user are saved through this handler.
                column.PropertyChanged += this.TrainingColumn_PropertyChanged;
                this.Columns.Add(column);
            }
        }

        /// <summary>
        /// Formats one statistic for display: values marked as text keys are localized; empty
        /// values, and values without any unit, are returned unchanged; otherwise the unit follows
        /// after a space, for example "12.5" and "km" become "12.5 km".
        /// </summary>
        private string FormatWithUnit(TrainingStatDefinitions.Definition def, Training training)
        {
            string raw = def.ValueSelector(training, UnitConverter.Current);

            if (def.ValueIsTextKey && !string.IsNullOrEmpty(raw))
            {
                return this.TextSource.GetText(raw);
            }

            if (string.IsNullOrEmpty(raw) || (def.UnitKey == null && def.UnitSelector == null))
            {
                return raw;
            }

            return raw + " " + UnitText(def);
        }

        // The unit switches with the setting, so it is read off display time.
        private string UnitText(TrainingStatDefinitions.Definition def)
            => def.UnitSelector?.Invoke(UnitConverter.Current) ?? this.TextSource.GetText(def.UnitKey);

        /// <summary>
        /// Runs when the current item changes; every column's value is recomputed from the new
        /// item, or cleared when there is none.
        /// </summary>
        private void RefreshColumnValues()
        {
            Training training = this.SelectedItem;

            foreach (TrainingColumn column in this.Columns)
            {
                column.Value = training == null ? null : column.ValueSelector(training);
            }
        }

        // Marks what differs from the default, not the full state.
        private void TrainingColumn_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(TrainingColumn.IsVisible))
            {
                return;
            }

            // Defaults are rebuilt from every definition, so columns skipped in InitializeColumns
            // do not matter here; only columns in Columns are examined.
            var defaults = TrainingStatDefinitions.All.ToDictionary(d => d.Key, d => d.DefaultVisibleInGrid);

            this.Settings.HiddenTrainingColumns = string.Join(",",
                this.Columns
                    .Where(c => c.IsVisible != defaults[c.Key])
                    .Select(c => c.IsVisible ? "+" + c.Key : c.Key));
        }

        /// <summary>
        /// Texts are fetched from the binder on every read rather than cached, and the unit symbols
        /// below come from the current unit converter at read time.
        /// </summary>
        public string Type => this.TextSource.GetText("Type");
        public string Start => this.TextSource.GetText("Start");
        public string Duration => this.TextSource.GetText("Duration");
        public string AvgPulse => this.TextSource.GetText("AvgPulse");
        public string AvgPower => this.TextSource.GetText("AvgPower");
        public string AvgPowerUnit => this.TextSource.GetText("AvgPowerUnit");
        public string AvgCadence => this.TextSource.GetText("AvgCadence");
        public string AvgSpeed => this.TextSource.GetText("AvgSpeed");
        public string AvgSpeedUnit => UnitConverter.Current.SpeedSymbol;
        public string FitnessNote => this.TextSource.GetText("FitnessNote");
        public string TrainingLoad => this.TextSource.GetText("TrainingLoad");
        public string TrainingFocus => this.TextSource.GetText("TrainingFocus");
        public string Notiz => this.TextSource.GetText("Notiz");
        public string Calories => this.TextSource.GetText("Calories");
        public string Distance => this.TextSource.GetText("Distance");
        public string DistanceUnit => UnitConverter.Current.DistanceSymbol;
        public string MaxPulse => this.TextSource.GetText("MaxPulse");
        public string MaxFrequency => this.TextSource.GetText("MaxFrequency");
        public string MaxPower => this.TextSource.GetText("MaxPower");
        public string MaxPowerUnit => this.TextSource.GetText("MaxPowerUnit");
        public string HeightDrivenTotal => this.TextSource.GetText("HeightDrivenTotal");
        public string HeightDrivenAscending => this.TextSource.GetText("HeightDrivenAscending");
        public string ElevationUnit => UnitConverter.Current.ElevationSymbol;
        public string HeightDrivenDescending => this.TextSource.GetText("HeightDrivenDescending");
        public string ContinueToolTip => this.TextSource.GetText("ContinueToolTip");
        public string CreatePowerProfileToolTip => this.TextSource.GetText("CreatePowerProfileToolTip");
        public string Export => this.TextSource.GetText("Export");
        public string ExportHRM => this.TextSource.GetText("ExportHRM");
        public string ExportCSV => this.TextSource.GetText("ExportCSV");
        public string ExportCSVAll => this.TextSource.GetText("ExportCSVAll");
        public string ExportTcx => this.TextSource.GetText("ExportTcx");
        public string ExportFit => this.TextSource.GetText("ExportFit");
        public string ExportToolTip => this.TextSource.GetText("ExportToolTip");
        public string ExportHRMToolTip => this.TextSource.GetText("ExportHRMToolTip");
        public string ExportCSVToolTip => this.TextSource.GetText("ExportCSVToolTip");
        public string ExportCSVAllToolTip => this.TextSource.GetText("ExportCSVAllToolTip");
        public string ExportTcxToolTip => this.TextSource.GetText("ExportTcxToolTip");
        public string ExportFitToolTip => this.TextSource.GetText("ExportFitToolTip");
        public string ColumnChooser => this.TextSource.GetText("ColumnChooser");
    }
}
