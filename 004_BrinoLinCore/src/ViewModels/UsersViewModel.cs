/*
 * Edits the user table through one shared EF Core context. It loads users sorted by last name and
 * then first name, and finds unsaved edits on the selected user through the change tracker. Before
 * the selection can leave a user with pending edits, it asks whether to save, discard or cancel.
 * Commands create, save, reload and delete users. Saving also fills empty per-training snapshot
 * values the first time max pulse, resting pulse or FTP gets a value. Several flows set
 * SelectedUser to null and back so that bindings re-read the same instance.
 */
using BrinoLin.Core.Services;
using BrinoLin.Model;
using Microsoft.EntityFrameworkCore;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using System.Collections.ObjectModel;
using BrinoLin.Model.Services;
using System;
using BrinoLin.Selections;

namespace BrinoLin.Core.ViewModels;

public class UsersViewModel : MvxViewModel, IShellChildViewModel, IUnsavedChangesGuard
{
    private ObservableCollection<User> users;
    private User selectedUser;
    private bool isDirty;
    private IMvxCommand applyCalculatedMaxPulseCommand;
    private IMvxAsyncCommand newUserCommand;
    private IMvxAsyncCommand saveCommand;
    private IMvxAsyncCommand cancelCommand;
    private IMvxAsyncCommand deleteCommand;

    public List<Sex> SexValues { get; } =
    [
        Sex.Male,
        Sex.Female,
        Sex.Diverse
    ];

    /// <summary>
    /// Leaves every service property unset, so any member that touches Context, Prefs, Application
    /// or the dialog service cannot run on an instance built this way.
    /// </summary>
    protected UsersViewModel()
    { }

    public UsersViewModel(
        EcContext context,
        IDialogService dialogService,
        BrinoLinApplication application,
        Prefs prefs,
        ImageService imageService)
    {
        Context = context;
        DialogService = dialogService;
        Application = application;
        Prefs = prefs;
        ImageService = imageService;
    }

    /// <summary>
    /// Creates a new binder on each read and keys texts by the runtime type name, so a subclass
    /// looks up texts under its own name.
    /// </summary>
    public virtual IMvxLanguageBinder TextSource => new MvxLanguageBinder("", GetType().Name);
    public string WeightLabel => TextSource.GetText("Weight",
        UnitConverter.Current.WeightInputSymbol);

    private EcContext Context { get; }
    private IDialogService DialogService { get; }
    private BrinoLinApplication Application { get; }
    private Prefs Prefs { get; }
    public virtual ImageService ImageService { get; }

    public double SplitterWidth
    {
        // Stored in the UI preferences. It is 220 when nothing has been stored yet.
        get => Prefs.GetUIValue("UsersView.SplitterWidth", 220d);
        set => Prefs.SetUIValue("UsersView.SplitterWidth", value);
    }

    public ShellViewModel Shell { get; set; }

    public override async Task Initialize()
    {
        await base.Initialize();
        // Users and SelectedUser stay null until this load completes.
        await LoadUsersAsync();
    }

    private async Task LoadUsersAsync()
    {
        var list = await Context.User
            .OrderBy(x => x.LastName)
            .ThenBy(x => x.FirstName)
            .ToListAsync();
        Users = new ObservableCollection<User>(list);
        // Null when the table is empty.
        SelectedUser = Users.FirstOrDefault();
    }

    public ObservableCollection<User> Users
    {
        get => users;
        set => SetProperty(ref users, value);
    }

    public User SelectedUser
    {
        get => selectedUser;
        set
        {
            // The guard applies only when moving from one user to a different one while edits are
            // pending. The new value is then not stored: SwitchUserAsync runs without being
            // awaited and the old selection stays. Assigning null, making a first selection or
            // assigning the same user skips the guard.
            if (value != null && selectedUser != null && value != selectedUser && RefreshDirty())
            {
                SwitchUserAsync(value);
                return;
            }

            // Nothing is raised when the same reference is assigned again, which is why other
            // methods clear the selection first and then restore it.
            if (SetProperty(ref selectedUser, value))
            {
                // Delete availability depends on which user is selected, so it is queried again on
                // every change of selection.
                DeleteCommand.RaiseCanExecuteChanged();
                RefreshDirty();
                RefreshComputedFields();
            }
        }
    }

    public bool IsDirty
    {
        get => isDirty;
        private set
        {
            if (SetProperty(ref isDirty, value))
            {
                SaveCommand.RaiseCanExecuteChanged();
                CancelCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool RefreshDirty()
    {
        var dirty = false;
        if (selectedUser != null)
        {
            // Refreshes the tracked entry states before they are read. Only Modified counts as
            // dirty.
            Context.ChangeTracker.DetectChanges();
            dirty = Context.Entry(selectedUser).State == EntityState.Modified;
        }
        IsDirty = dirty;
        return dirty;
    }

    private async Task<bool> ConfirmLeaveUserAsync()
    {
        if (!RefreshDirty())
        {
            return true;
        }
        // A null answer means cancel, and the user stays. True saves and false reloads from the
        // database. If the save or reload fails, the message is shown and leaving is refused, so
        // the edits stay in memory.
        var answer = DialogService.YesNoCancelDialog(
            TextSource.GetText("UnsavedChangesTitle"),
            TextSource.GetText("UnsavedChangesMessage", SelectedUser),
            TextSource.GetText("Save"),
            TextSource.GetText("Discard"),
            TextSource.GetText("Cancel"));
        if (answer == null)
        {
            return false;
        }
        try
        {
            if (answer == true)
            {
                await SaveAsync();
            }
            else
            {
                await CancelAsync();
            }
        }
        catch (Exception ex)
        {
            DialogService.Info(TextSource.GetText("SaveFailedMessage", ex.Message));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Each read re-runs change detection and updates IsDirty as a side effect.
    /// </summary>
    public bool HasUnsavedChanges => RefreshDirty();

    public Task<bool> ConfirmLeaveAsync()
        => ConfirmLeaveUserAsync();

    private async Task SwitchUserAsync(User target)
    {
        // Lets the setter that started this return before the modal prompt opens.
        await Task.Yield();
        // Raised before the prompt and again if leaving is refused, so subscribers can restore the
        // visible selection. After a save or discard the user is no longer dirty, so assigning the
        // target passes the guard.
        SelectionRejected?.Invoke(this, EventArgs.Empty);
        if (await ConfirmLeaveUserAsync())
        {
            SelectedUser = target;
        }
        else
        {
            SelectionRejected?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler SelectionRejected;

    /// <summary>
    /// These read straight through to the selected user and are null when nothing is selected.
    /// Bindings learn of changes only through RefreshComputedFields.
    /// </summary>
    public int? MaxPulseCalculated => SelectedUser?.MaxPulseCalculated;

    public int? PulsErholungUnten => SelectedUser?.PulsErholungUnten;
    public int? PulsErholungOben => SelectedUser?.PulsErholungOben;
    public int? PulsLeichtUnten => SelectedUser?.PulsLeichtUnten;
    public int? PulsLeichtOben => SelectedUser?.PulsLeichtOben;
    public int? PulsMittelUnten => SelectedUser?.PulsMittelUnten;
    public int? PulsMittelOben => SelectedUser?.PulsMittelOben;
    public int? PulsHartUnten => SelectedUser?.PulsHartUnten;
    public int? PulsHartOben => SelectedUser?.PulsHartOben;
    public int? PulsMaximumUnten => SelectedUser?.PulsMaximumUnten;
    public int? PulsMaximumOben => SelectedUser?.PulsMaximumOben;

    /// <summary>
    /// Puts the value into the localized "Calculated" template, for example 185. It is null when
    /// there is no calculated value.
    /// </summary>
    public string MaxPulseCalculatedText => SelectedUser?.MaxPulseCalculated is int v
        ? string.Format(TextSource.GetText("Calculated"), v)
        : null;

    public void RefreshComputedFields()
    {
        RaisePropertyChanged(nameof(MaxPulseCalculated));
        RaisePropertyChanged(nameof(MaxPulseCalculatedText));

        RaisePropertyChanged(nameof(PulsErholungUnten));
        RaisePropertyChanged(nameof(PulsErholungOben));
        RaisePropertyChanged(nameof(PulsLeichtUnten));
        RaisePropertyChanged(nameof(PulsLeichtOben));
        RaisePropertyChanged(nameof(PulsMittelUnten));
        RaisePropertyChanged(nameof(PulsMittelOben));
        RaisePropertyChanged(nameof(PulsHartUnten));
        RaisePropertyChanged(nameof(PulsHartOben));
        RaisePropertyChanged(nameof(PulsMaximumUnten));
        RaisePropertyChanged(nameof(PulsMaximumOben));

        ApplyCalculatedMaxPulseCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Enabled only when the selected user has a calculated max pulse.
    /// </summary>
    public IMvxCommand ApplyCalculatedMaxPulseCommand =>
        applyCalculatedMaxPulseCommand ??= new MvxCommand(
            ApplyCalculatedMaxPulse,
            () => SelectedUser?.MaxPulseCalculated.HasValue == true);

    private void ApplyCalculatedMaxPulse()
    {
        if (SelectedUser?.MaxPulseCalculated is not int calculated)
        {
            return;
        }

        SelectedUser.MaxPulse = calculated;
        // Makes Save and Cancel available right away.
        RefreshDirty();

        var u = SelectedUser;
        // Setting null drops IsDirty to false. Setting the user again skips the guard because the
        // old value is null, recomputes IsDirty as true and makes views re-read the edited fields.
        SelectedUser = null;
        SelectedUser = u;
    }

    public IMvxAsyncCommand NewUserCommand =>
        newUserCommand ??= new MvxAsyncCommand(
            NewUserAsync, () =>
            {
                return true;
            });

    private async Task NewUserAsync()
    {
        // A cancelled or failed prompt aborts creation before anything is added.
        if (!await ConfirmLeaveUserAsync())
        {
            return;
        }
        // The new user is saved at once, so its entry is Unchanged and not dirty. It is appended
        // at the end of the list and not sorted into place.
        var newUser = new User
        {
            UserID = await NextUserIdAsync(),
            Sex = Sex.Male
        };
        Context.User.Add(newUser);
        await Context.SaveChangesAsync();
        Users.Add(newUser);
        SelectedUser = newUser;
    }

    private async Task<string> NextUserIdAsync()
    {
        // Each candidate costs one query. If the base name and "(1)" already exist, the loop
        // returns "(2)".
        var candidate = "Neuer Benutzer";
        var counter = 0;
        // AnyAsync is SQL-side; no need to materialise all users
        // to check the uniqueness of one UserID.
        while (await Context.User.AnyAsync(x => x.UserID == candidate))
        {
            counter++;
            candidate = $"{"Neuer Benutzer"} ({counter})";
        }
        return candidate;
    }

    public IMvxAsyncCommand SaveCommand =>
        saveCommand ??= new MvxAsyncCommand(SaveAsync, () => IsDirty);

    private async Task SaveAsync()
    {
        var savedUser = SelectedUser;
        // These checks must run before saving, because after SaveChangesAsync the original values
        // equal the current ones.
        var maxPulseChanged = IsNewlySet(x => x.MaxPulse);
        var restingPulseChanged = IsNewlySet(x => x.RestingPulse);
        var ftpChanged = IsNewlySet(x => x.Ftp);

        await Context.SaveChangesAsync();

        if (maxPulseChanged)
        {
            // ExecuteUpdateAsync writes directly in the database and bypasses the change tracker.
            // It fills only trainings of this user whose snapshot is still null, so existing
            // snapshots are kept.
            await Context.Training
                .Where(t => t.User_id == savedUser.Id
                         && t.MaxPulseAtRecording == null)
                .ExecuteUpdateAsync(s => s.SetProperty(
                    t => t.MaxPulseAtRecording,
                    savedUser.MaxPulse));

            // Resolves the backfill service from the container and runs it on a pool thread.
            await Task.Run(() => Mvx.IoCProvider.Resolve<TrainingLoadBackfillService>().Backfill());
        }

        if (restingPulseChanged)
        {
            await Context.Training
                .Where(t => t.User_id == savedUser.Id
                         && t.RestingPulseAtRecording == null)
                .ExecuteUpdateAsync(s => s.SetProperty(
                    t => t.RestingPulseAtRecording,
                    savedUser.RestingPulse));
        }

        if (ftpChanged)
        {
            await Context.Training
                .Where(t => t.User_id == savedUser.Id
                         && t.FtpAtRecording == null)
                .ExecuteUpdateAsync(s => s.SetProperty(
                    t => t.FtpAtRecording,
                    savedUser.Ftp));
        }

        if (savedUser.Id == Application.ConnectedUser?.Id)
        {
            // ToObject gives the application a separate copy built from the current values, not
            // the tracked entity itself.
            Application.ConnectedUser = (User)Context.Entry(savedUser).CurrentValues.ToObject();
        }

        RefreshComputedFields();
        // Replacing the row makes list views redraw it. The null-and-back assignment then
        // refreshes the detail bindings.
        RefreshUserInList(savedUser);

        SelectedUser = null;
        SelectedUser = savedUser;
    }

    /// <summary>
    /// True when the property currently has a value but did not before
    /// the current change batch (original value was null / unset).
    /// </summary>
    private bool IsNewlySet(System.Linq.Expressions.Expression<Func<User, int?>> property)
    {
        // Compiles the expression on every call to read the current value. The tracker supplies
        // the original value for the same property. With original null and current 190 the result
        // is true. With original 180 and current 190 it is false, so later edits don't overwrite
        // snapshots.
        var current = property.Compile().Invoke(SelectedUser);
        var original = Context.Entry(SelectedUser).Property(property).OriginalValue;
        return !original.HasValue && current.HasValue;
    }

    private void RefreshUserInList(User user)
    {
        if (user == null)
        {
            return;
        }
        // Finds the row by reference. A user not in the list is ignored.
        var index = Users.IndexOf(user);
        if (index < 0)
        {
            return;
        }
        // Removing and inserting at the same index raises collection change events without
        // changing the order.
        Users.RemoveAt(index);
        Users.Insert(index, user);
    }

    public IMvxAsyncCommand CancelCommand =>
        cancelCommand ??= new MvxAsyncCommand(CancelAsync, () => IsDirty);

    private async Task CancelAsync()
    {
        var user = SelectedUser;
        if (user == null)
        {
            return;
        }

        // Overwrites both the current and the original values from the database. This discards the
        // edits and leaves the entry Unchanged.
        await Context.Entry(user).ReloadAsync();
        RefreshUserInList(user);
        SelectedUser = null;
        SelectedUser = user;
    }

    public IMvxAsyncCommand DeleteCommand =>
        deleteCommand ??= new MvxAsyncCommand(
            DeleteAsync, CanDeleteSelectedUser);

    /// <summary>
    /// The connected user can never be deleted, and nothing can be deleted without a selection. The
    /// result is only re-queried when the selection changes.
    /// </summary>
    private bool CanDeleteSelectedUser()
    {
        if (SelectedUser != null)
        {
            return SelectedUser.Id != Application.ConnectedUser?.Id;
        }

        return false;
    }

    private async Task DeleteAsync()
    {
        var user = SelectedUser;
        if (user == null)
        {
            return;
        }

        // Loads the related trainings so they can be counted. A user who has any trainings is
        // refused with a message and is not deleted.
        await Context.Entry(user).Collection(x => x.Trainings).LoadAsync();
        if (user.Trainings.Count > 0)
        {
            DialogService.Info(TextSource.GetText("UserHasTrainingsMessage", user));
            return;
        }

        if (!DialogService.YesNoDialog(
                TextSource.GetText("DeleteUserTitle"),
                TextSource.GetText("DeleteUserMessage", user)))
        {
            return;
        }

        Context.User.Remove(user);
        await Context.SaveChangesAsync();
        Users.Remove(user);
        // Selects the first remaining user, or null if none remain.
        SelectedUser = Users.FirstOrDefault();
    }
}
