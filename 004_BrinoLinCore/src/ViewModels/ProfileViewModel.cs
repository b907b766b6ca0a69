/*
 * Runs the profile management screen. It loads profile folders and profiles from the EF Core
 * context into a tree of ProfileTreeNode, keeps one selected node plus an optional multi-selection
 * among siblings, and shows the selected profile's plot, statistics and editable points. Setting
 * SelectedNode drives everything else: it clears the multi-selection, re-raises the dependent
 * properties and command states, redraws the plot and reloads the point rows. Point edits are held
 * in memory until SavePointsAsync writes them or CancelPoints undoes them, and IsDirty gates both
 * commands and also blocks drag-and-drop moves. Creating, importing, deleting, moving and
 * switching power mode all save through the shared context first and then patch the in-memory
 * tree, so no reload is needed.
 */
using System.Collections.ObjectModel;
using BrinoLin.Core.Model;
using BrinoLin.Core.Services;
using BrinoLin.Model;
using BrinoLin.Model.Services;
using BrinoLin.Selections;
using Microsoft.EntityFrameworkCore;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using OxyPlot;

namespace BrinoLin.Core.ViewModels
{
/// <summary>
/// Binds tree, plot and point editor for profiles. Initialize must finish before RootNodes is
/// non-null.
/// </summary>
public class ProfileViewModel : MvxViewModel, IShellChildViewModel
{
    /// <summary>
    /// Looks up texts under the runtime type's name, so a subclass would read its own text section.
    /// </summary>
    public virtual IMvxLanguageBinder TextSource => new MvxLanguageBinder("", GetType().Name);
    /// <summary>
    /// One shared context for all operations. Every SaveChangesAsync call writes whatever is
    /// tracked at that moment.
    /// </summary>
    private EcContext Context { get; }
    private IDialogService DialogService { get; }
    private IMvxNavigationService Navigation { get; }
    private BrinoLinApplication App { get; }
    /// <summary>
    /// Owns the plot. UpdatePlot and SelectedPoint forward the profile and the highlighted point to
    /// it.
    /// </summary>
    private ErgometerDataPlotControl PlotControl { get; }
    public virtual ImageService ImageService { get; }

    private PlotModel model;
    private ObservableCollection<ProfileTreeNode> rootNodes;
    /// <summary>
    /// Backing field for SelectedNode. It is null until LoadTreeAsync picks the root.
    /// </summary>
    private ProfileTreeNode selectedNode;

    public ProfileTreeNode RootNode { get; }
    public ShellViewModel Shell { get; set; }

    public PlotModel Model
    {
        get => model;
        set => SetProperty(ref model, value);
    }

    /// <summary>
    /// Leaves every service and RootNode unset. Only subclasses can call it.
    /// </summary>
    protected ProfileViewModel()
    {
    }

    public ProfileViewModel(EcContext context,
                              IDialogService dialogService,
                              BrinoLinApplication app,
                              IMvxNavigationService navigation,
                              ImageService imageService)
    {
        Context = context;
        DialogService = dialogService;
        Navigation = navigation;
        App = app;
        ImageService = imageService;
        // Pan and zoom are enabled so the user can inspect long profiles. The skin and user come
        // from the application object.
        PlotControl = new ErgometerDataPlotControl(app.Skin, app.ConnectedUser, 
                                                   panEnabled: true, zoomEnabled: true,
                                                   1d, LiveMetrics.All);
        // The view gets the plot control's model through Model, assigned once here.
        Model = PlotControl.Model;
        // The root node carries only a localized label. Folders and profiles hang below it.
        RootNode = new ProfileTreeNode(TextSource.GetText("Root"));
    }

    /// <summary>
    /// The base initialization runs first, then the tree is built from the database.
    /// </summary>
    public override async Task Initialize()
    {
        await base.Initialize();
        await LoadTreeAsync();
    }

    /// <summary>
    /// Queries both tables sorted by name and builds the whole tree. Folders are attached before
    /// profiles, so within every parent the folders come first and each group stays in name order.
    /// </summary>
    private async Task LoadTreeAsync()
    {
        var folders = await Context.ProfileFolder.OrderBy(x => x.Name).ToListAsync();
        var profiles = await Context.Profile.OrderBy(x => x.Name).ToListAsync();

        // Cleared so that calling this again does not duplicate children under the same root
        // object.
        RootNode.Children.Clear();

        // Maps each folder Id to its node, so every profile finds its parent folder in one lookup.
        var folderNodes = new Dictionary<int, ProfileTreeNode>();

        // --------------------------------------------------
        // Ordner erzeugen
        // --------------------------------------------------
        foreach (var folder in folders.Where(x => x.Parent_id == null))
            AddFolderNode(folder, RootNode, folderNodes, folders);

        // --------------------------------------------------
        // Profile einhängen
        // --------------------------------------------------
        foreach (var profile in profiles)
        {
            // A profile with no folder id, or whose folder never made it into the tree, is placed
            // directly under the root.
            ProfileTreeNode parentNode =
                profile.ProfileFolder_id is not null
                    && folderNodes.TryGetValue(profile.ProfileFolder_id.Value,
                                               out var folderNode)
                    ? folderNode
                    : RootNode;

            var profileNode = new ProfileTreeNode(profile, parentNode);
            parentNode.Children.Add(profileNode);
        }

        // A new one-element collection each time, so the setter always raises a change for the
        // tree view.
        RootNodes = new ObservableCollection<ProfileTreeNode> { RootNode };

        // Keeps an existing selection on reload. Only the first load selects the root.
        if (SelectedNode is null)
            SelectedNode = RootNode;
    }


    /// <summary>
    /// Adds a folder node, then recurses depth-first into its child folders. The folder is
    /// registered before its children are visited. Folders that sit in a parent cycle are never
    /// reached from a top-level folder, so they are left out rather than causing endless recursion.
    /// </summary>
    private static void AddFolderNode(ProfileFolder folder,
                                        ProfileTreeNode parentNode,
                                        Dictionary<int, ProfileTreeNode> folderNodes,
                                        List<ProfileFolder> folders)
    {
        var node = new ProfileTreeNode(folder, parentNode);

        // Registering here lets the profile loop in LoadTreeAsync find this folder later.
        folderNodes[folder.Id] = node;
        parentNode.Children.Add(node);

        // Where keeps the name order of the already sorted list, so subfolders are added
        // alphabetically.
        foreach (var child in folders.Where(x => x.Parent_id == folder.Id))
            AddFolderNode(child, node, folderNodes, folders);
    }

    public ObservableCollection<ProfileTreeNode> RootNodes
    {
        get => rootNodes;
        set => SetProperty(ref rootNodes, value);
    }

    /// <summary>
    /// The single selection that most members read. SetProperty returns false when the same node is
    /// assigned again, so none of the refresh work below runs in that case; MoveNodesAsync relies
    /// on this and sets null first.
    /// </summary>
    public ProfileTreeNode SelectedNode
    {
        get => selectedNode;
        set
        {
            // Every property and command whose value depends on the selected node is re-raised
            // here. A new derived property needs to be added to this list, or the view keeps its
            // stale value.
            if (SetProperty(ref selectedNode, value))
            {
                // Einzel-Selektion ersetzt Multi-Selektion
                ClearMultiSelection();

                RaisePropertyChanged(nameof(SelectedNodeName));
                RaisePropertyChanged(nameof(CanRenameSelected));
                RaisePropertyChanged(nameof(PlacementLocationText));
                RaisePropertyChanged(nameof(IsPowerProfileSelected));
                RaisePropertyChanged(nameof(IsPulseProfileSelected));
                RaisePropertyChanged(nameof(IsTopographicProfileSelected));
                RaisePropertyChanged(nameof(IsPointsEditorVisible));
                RaisePropertyChanged(nameof(IsPowerRelative));
                RaisePropertyChanged(nameof(IsPowerAbsolute));
                RaisePropertyChanged(nameof(PowerHeader));
                // The can-execute of these commands depends on the node type, so they must be
                // re-queried after every selection change.
                DeleteCommand.RaiseCanExecuteChanged();
                ExportFitCommand.RaiseCanExecuteChanged();
                ExportGpxCommand.RaiseCanExecuteChanged();
                RaisePropertyChanged(nameof(CanExport));
                StartTrainingCommand.RaiseCanExecuteChanged();
                AddPointCommand.RaiseCanExecuteChanged();

                // UpdatePlot still sees the previous SelectedPoint. LoadPoints then resets it to
                // null, and its setter removes that highlight.
                UpdatePlot();
                LoadPoints();
            }
        }
    }

    /// <summary>
    /// Profile is null for folder and root nodes, so all three type checks are false for them.
    /// </summary>
    public bool IsPowerProfileSelected =>
        SelectedNode?.Profile?.ProfileType == ProfileType.PowbrinoLinled;

    public bool IsPulseProfileSelected =>
        SelectedNode?.Profile?.ProfileType == ProfileType.PulseControlled;

    public bool IsTopographicProfileSelected =>
        SelectedNode?.Profile?.ProfileType == ProfileType.Topographic;

    /// <summary>
    /// Topographic profiles have no point editor. Only power and pulse profiles show it.
    /// </summary>
    public bool IsPointsEditorVisible => IsPowerProfileSelected || IsPulseProfileSelected;

    // Leistungsprofile: Modus aus Profile.IsRelative (relativ = % FTP)
    public bool IsPowerRelative => IsPowerProfileSelected && SelectedNode!.Profile!.IsRelative;

    /// <summary>
    /// The null-forgiving operators are safe because IsPowerProfileSelected is evaluated first and
    /// has already proved Profile non-null.
    /// </summary>
    public bool IsPowerAbsolute => IsPowerProfileSelected && !SelectedNode!.Profile!.IsRelative;

    /// <summary>
    /// Gives 0 when no user is connected. Callers treat 0 as no usable FTP.
    /// </summary>
    private int FtpOrZero => App.ConnectedUser?.Ftp ?? 0;

    /// <summary>
    /// Raised after a power-mode change, including the no-op paths, so bound controls re-read the
    /// mode and the statistics.
    /// </summary>
    private void RaisePowerModeChanged()
    {
        RaisePropertyChanged(nameof(IsPowerRelative));
        RaisePropertyChanged(nameof(IsPowerAbsolute));
        RaisePropertyChanged(nameof(PowerHeader));
        RaiseStatsChanged();
    }

    // Länge in der aktuell eingestellten Einheit
    public double LengthDisplay => UnitConverter.Current.DistanceFromMeters(
        (double)(SelectedNode?.Profile?.Length ?? 0));

    /// <summary>
    /// Puts the current distance unit symbol into the localized header text.
    /// </summary>
    public string LengthHeader => TextSource.GetText(
        "Length", UnitConverter.Current.DistanceSymbol);

    // Höhendaten in der aktuell eingestellten Einheit
    public double Ascent => UnitConverter.Current.ElevationFromMeters(
        (double)(SelectedNode?.Profile?.Ascent ?? 0));

    /// <summary>
    /// Like Ascent, gives 0 for folders and converts from metres to the selected unit.
    /// </summary>
    public double Descent => UnitConverter.Current.ElevationFromMeters(
        (double)(SelectedNode?.Profile?.Descent ?? 0));

    public double HeightDifferenceTotal => UnitConverter.Current.ElevationFromMeters(
        (double)(SelectedNode?.Profile?.HeightDifferenceTotal ?? 0));

    public string HeightDifferenceTotalHeader => TextSource.GetText(
        "HeightDifferenceTotal", UnitConverter.Current.ElevationSymbol);

    public string AscentHeader => TextSource.GetText(
        "Ascent", UnitConverter.Current.ElevationSymbol);

    public string DescentHeader => TextSource.GetText(
        "Descent", UnitConverter.Current.ElevationSymbol);

    /// <summary>
    /// TimeSpan.Zero for folders, the root and an empty selection.
    /// </summary>
    public TimeSpan Duration
         => SelectedNode?.Profile?.DurationAsTimeSpan ?? TimeSpan.Zero;

    /// <summary>
    /// For pulse profiles the stored height is the percentage of maximum pulse, so the generic
    /// height statistics are reused directly.
    /// </summary>
    public decimal MinPulsePercent => SelectedNode?.Profile?.MinHeight ?? 0;
    public decimal MaxPulsePercent => SelectedNode?.Profile?.MaxHeight ?? 0;
    public decimal AvgPulsePercent => SelectedNode?.Profile?.AvgHeight ?? 0;

    /// <summary>
    /// Beats per minute are derived from the percentages using MaxPulseWithFallback, so they give 0
    /// without a connected user.
    /// </summary>
    public int MinPulseBpm => SelectedNode?.Profile?.MinPulseBpm(MaxPulseWithFallback) ?? 0;
    public int MaxPulseBpm => SelectedNode?.Profile?.MaxPulseBpm(MaxPulseWithFallback) ?? 0;
    public int AvgPulseBpm => SelectedNode?.Profile?.AvgPulseBpm(MaxPulseWithFallback) ?? 0;

    // Leistung in Watt: Relativ-Profil über FTP, Absolut-Profil liegt bereits in Watt vor
    public decimal MinPowerWatt => SelectedNode?.Profile is not { } p ? 0
        : !p.IsRelative ? p.MinHeight
        : p.MinPowerWatt(FtpOrZero);
    /// <summary>
    /// An absolute profile already stores watts in its heights. Only a relative profile goes
    /// through the FTP conversion.
    /// </summary>
    public decimal MaxPowerWatt => SelectedNode?.Profile is not { } p ? 0
        : !p.IsRelative ? p.MaxHeight
        : p.MaxPowerWatt(FtpOrZero);
    public decimal AvgPowerWatt => SelectedNode?.Profile is not { } p ? 0
        : !p.IsRelative ? p.AvgHeight
        : p.AvgPowerWatt(FtpOrZero);

    /// <summary>
    /// These return the stored heights unchanged, so for an absolute power profile they hold watt
    /// values rather than percentages.
    /// </summary>
    public decimal MinPowerPercent => SelectedNode?.Profile?.MinHeight ?? 0;
    public decimal MaxPowerPercent => SelectedNode?.Profile?.MaxHeight ?? 0;
    public decimal AvgPowerPercent => SelectedNode?.Profile?.AvgHeight ?? 0;

    /// <summary>
    /// Raises only the statistics. Headers and unit labels are raised separately where they change.
    /// </summary>
    private void RaiseStatsChanged()
    {
        RaisePropertyChanged(nameof(LengthDisplay));
        RaisePropertyChanged(nameof(Ascent));
        RaisePropertyChanged(nameof(Descent));
        RaisePropertyChanged(nameof(HeightDifferenceTotal));
        RaisePropertyChanged(nameof(Duration));
        RaisePropertyChanged(nameof(MinPulsePercent));
        RaisePropertyChanged(nameof(MaxPulsePercent));
        RaisePropertyChanged(nameof(AvgPulsePercent));
        RaisePropertyChanged(nameof(MinPulseBpm));
        RaisePropertyChanged(nameof(MaxPulseBpm));
        RaisePropertyChanged(nameof(AvgPulseBpm));
        RaisePropertyChanged(nameof(MinPowerWatt));
        RaisePropertyChanged(nameof(MaxPowerWatt));
        RaisePropertyChanged(nameof(AvgPowerWatt));
        RaisePropertyChanged(nameof(MinPowerPercent));
        RaisePropertyChanged(nameof(MaxPowerPercent));
        RaisePropertyChanged(nameof(AvgPowerPercent));
    }

    /// <summary>
    /// Localized labels are looked up on every read. They have no backing fields.
    /// </summary>
    public string Import => TextSource.GetText("Import");
    public string ImportGpxProfile => TextSource.GetText("ImportGpxProfile");
    public string ImportWorkoutProfile => TextSource.GetText("ImportWorkoutProfile");
    public string Export => TextSource.GetText("Export");
    public string PlayProfile => TextSource.GetText("PlayProfile");
    public string StopProfile => TextSource.GetText("StopProfile");
    public string ExportToolTip => TextSource.GetText("ExportToolTip");
    public string ExportFit => TextSource.GetText("ExportFit");
    public string ExportGpx => TextSource.GetText("ExportGpx");
    public string MinPulsePercentUnit => TextSource.GetText("MinPulsePercentUnit");
    public string MaxPulsePercentUnit => TextSource.GetText("MaxPulsePercentUnit");
    public string AvgPulsePercentUnit => TextSource.GetText("AvgPulsePercentUnit");
    public string MinPulseBpmUnit => TextSource.GetText("MinPulseBpmUnit");
    public string MaxPulseBpmUnit => TextSource.GetText("MaxPulseBpmUnit");
    public string AvgPulseBpmUnit => TextSource.GetText("AvgPulseBpmUnit");
    public string MinPowerWattUnit => TextSource.GetText("MinPowerWattUnit");
    public string MaxPowerWattUnit => TextSource.GetText("MaxPowerWattUnit");
    public string AvgPowerWattUnit => TextSource.GetText("AvgPowerWattUnit");
    public string MinPowerPercentUnit => TextSource.GetText("MinPowerPercentUnit");
    public string MaxPowerPercentUnit => TextSource.GetText("MaxPowerPercentUnit");
    public string AvgPowerPercentUnit => TextSource.GetText("AvgPowerPercentUnit");
    public string PositionMinutes => TextSource.GetText("PositionMinutes");
    public string PowerWatt => TextSource.GetText("PowerWatt");
    public string PowerPercentFtp => TextSource.GetText("PowerPercentFtp");
    /// <summary>
    /// Depends on the selected profile's mode, which is why SelectedNode and RaisePowerModeChanged
    /// both raise it.
    /// </summary>
    public string PowerHeader => IsPowerRelative ? PowerPercentFtp : PowerWatt;
    public string PowerMode => TextSource.GetText("PowerMode");
    public string PowerModeWatt => TextSource.GetText("PowerModeWatt");
    public string PowerModePercentFtp => TextSource.GetText("PowerModePercentFtp");
    public string PulsePercent => TextSource.GetText("PulsePercent");
    public string Pulse => TextSource.GetText("Pulse");

    /// <summary>
    /// Passes a null profile when a folder or the root is selected. Zoom runs after the profile and
    /// highlight are set so it fits the new data.
    /// </summary>
    private void UpdatePlot()
    {
        PlotControl.ShowProfile(SelectedNode?.Profile);
        PlotControl.HighlightProfilePoint(SelectedPoint?.ProfilePoint);
        PlotControl.Zoom();
        RaiseStatsChanged();
    }

    // --------------------------------------------------
    // Punkte-Editor
    // --------------------------------------------------
    private ObservableCollection<ProfilePointRow> points = new();
    /// <summary>
    /// Points added to the profile's collection but not yet saved. CancelPoints removes them, and
    /// DeletePoint drops them outright instead of queueing them.
    /// </summary>
    private readonly List<ProfilePoint> pendingNewPoints = new();
    /// <summary>
    /// Saved points the user has deleted. They stay in the profile's collection until
    /// SavePointsAsync or SetPowerModeAsync removes them, so cancelling only has to reload the
    /// rows.
    /// </summary>
    private readonly List<ProfilePoint> pendingDeletedPoints = new();
    /// <summary>
    /// Position and height of every point, captured by LoadPoints. CancelPoints writes them back.
    /// </summary>
    private readonly Dictionary<ProfilePoint, (decimal,decimal)> originalValues = new();
    
    /// <summary>
    /// Starting height of the first point in a pulse profile, used when the editor is still empty.
    /// </summary>
    private const decimal DefaultPulsePercent = 70;       // beim Start definierte Puls-%
    /// <summary>
    /// Starting height of the first point in a relative power profile, used when the editor is
    /// still empty.
    /// </summary>
    private const decimal DefaultPowerPercent = 60;       // beim Start definierte Leistung-%
    /// <summary>
    /// Example: with the last point at 10 minutes, AddPoint places the new one at 15.
    /// </summary>
    private const decimal PointIntervalMinutes = 5;       // Abstand eines neuen Punktes zum letzten

    /// <summary>
    /// Replaced as a whole collection by LoadPoints. AddPoint and DeletePoint change it in place.
    /// </summary>
    public ObservableCollection<ProfilePointRow> Points
    {
        get => points;
        set => SetProperty(ref points, value);
    }

    private ProfilePointRow selectedPoint;
    /// <summary>
    /// Changing it updates the delete command and moves the plot highlight to the new row's point.
    /// </summary>
    public ProfilePointRow SelectedPoint
    {
        get => selectedPoint;
        set
        {
            if (SetProperty(ref selectedPoint, value))
            {
                DeletePointCommand.RaiseCanExecuteChanged();
                PlotControl.HighlightProfilePoint(value?.ProfilePoint);
            }
        }
    }

    /// <summary>
    /// Selektiert den Profilpunkt, dessen Position am nächsten am angeklickten
    /// Wert(in Minuten) liegt. Wird vom MouseClick-Handler des PlotViews aufgerufen.
    /// </summary>
    public void SelectPointNear(double minutes, double tolerance)
    {
        // Clicks on the plot are ignored for topographic profiles, folders and the root.
        if (!IsPointsEditorVisible)
            return;

        // Picks the nearest row within the tolerance. Example: rows at 0, 5 and 10 minutes, a
        // click at 6.2 with tolerance 1.5 gives distances 6.2, 1.2 and 3.8, so the row at 5 is
        // chosen. On equal distances the earlier row wins because OrderBy is stable.
        var match = Points.Select(row => (row, dist: Math.Abs((double)row.Position - minutes)))
                          .Where(x => x.dist <= tolerance)
                          .OrderBy(x => x.dist)
                          .Select(x => x.row)
                          .FirstOrDefault();

        // A click with no row in range leaves the current point selection unchanged.
        if (match is not null)
            SelectedPoint = match;
    }

    /// <summary>
    /// Uses the stored maximum pulse first, then the calculated one, and 0 when there is no user or
    /// neither value is set.
    /// </summary>
    private int MaxPulseWithFallback => App.ConnectedUser?.MaxPulse ?? App.ConnectedUser?.MaxPulseCalculated ?? 0;

    /// <summary>
    /// Inverse of IsDirty, for bindings. CanMoveNode uses it to block moves while edits are
    /// pending.
    /// </summary>
    public bool IsPointsClean => !IsDirty;

    private bool isDirty;
    /// <summary>
    /// Save and cancel are enabled only while this is true, so both commands must be re-queried
    /// whenever it flips.
    /// </summary>
    public bool IsDirty
    {
        get => isDirty;
        set
        {
            if (SetProperty(ref isDirty, value))
            {
                RaisePropertyChanged(nameof(IsPointsClean));
                SavePointsCommand.RaiseCanExecuteChanged();
                CancelPointsCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Handed to every row as its change callback. Editing a cell marks the editor dirty and
    /// redraws the plot with the new value.
    /// </summary>
    private void OnPointChanged()
    {
        IsDirty = true;
        UpdatePlot();
    }

    /// <summary>Leistungsprofile zeigen entweder relative (FTP-%) oder absolute (Watt)
    /// Werte, je nach Profile.IsRelative. Puls immer %Max & BpM</summary>
    private ProfilePointRow CreateRow(ProfilePoint point) => new(
        point,
        MaxPulseWithFallback,
        isPowerProfile: IsPowerProfileSelected,
        isRelative: IsPowerRelative,
        ftp: FtpOrZero,
        onChanged: OnPointChanged);

    /// <summary>
    /// Drops all staged edits, takes a fresh snapshot of every point of the selected profile and
    /// rebuilds the rows. It runs after selection changes, saves, cancels and mode switches.
    /// </summary>
    private void LoadPoints()
    {
        SelectedPoint = null;
        pendingNewPoints.Clear();
        pendingDeletedPoints.Clear();
        originalValues.Clear();
        IsDirty = false;

        if (SelectedNode?.Profile is { } profile)
        {
            // Snapshots every point in the profile's collection, including ones queued for
            // deletion, so a cancel can restore them as well.
            foreach (var p in profile.ProfilePoints)
                originalValues[p] = (p.Position, p.Height);

            // Rows are sorted by position. The profile's own collection keeps its order.
            Points = new ObservableCollection<ProfilePointRow>(
                profile.ProfilePoints.OrderBy(x => x.Position).Select(CreateRow));
        }
        else
            Points = new ObservableCollection<ProfilePointRow>();
    }
    
    private IMvxCommand addPointCommand;

    /// <summary>
    /// Enabled for any profile node, including topographic ones. Folders and the root disable it.
    /// </summary>
    public IMvxCommand AddPointCommand => addPointCommand ??= new MvxCommand(AddPoint, () => SelectedNode?.IsProfile ?? false);

    /// <summary>
    /// Appends a point after the row with the highest position and copies its height. Example: last
    /// row at 10 minutes and 80 % gives a new point at 15 minutes and 80 %. In an empty editor the
    /// point starts at 0 with 60 for relative power, 25 W for absolute power, or 70 otherwise.
    /// </summary>
    private void AddPoint()
    {
        var profile = SelectedNode!.Profile!;
        var last = Points.OrderByDescending(x => x.Position).FirstOrDefault()?.ProfilePoint;

        var point = new ProfilePoint
        {
            Position = last == null ? 0 : last.Position + PointIntervalMinutes,
            Height = last?.Height
                ?? (IsPowerRelative ? DefaultPowerPercent
                    : IsPowerProfileSelected ? 25      // absoluter Leistungswert in Watt
                    : DefaultPulsePercent),
            Profile = profile
        };
        // Added to the profile right away so the plot shows it. It is remembered as pending so
        // CancelPoints can take it out again.
        profile.ProfilePoints.Add(point);
        pendingNewPoints.Add(point);

        // The row gets the same power and pulse settings as rows built by LoadPoints.
        var row = CreateRow(point);
        Points.Add(row);
        SelectedPoint = row;

        IsDirty = true;
        UpdatePlot();
    }

    private IMvxCommand deletePointCommand;
    public IMvxCommand DeletePointCommand => deletePointCommand ??=
        new MvxCommand(DeletePoint, () => SelectedPoint is not null);

    /// <summary>
    /// Deletes the selected row. An unsaved new point is removed from the profile outright, while a
    /// saved point is only queued until the next save.
    /// </summary>
    private void DeletePoint()
    {
        var row = SelectedPoint;
        if (row is null)
            return;

        var profile = SelectedNode!.Profile!;
        int index = Points.IndexOf(row);
        Points.Remove(row);

        if (pendingNewPoints.Remove(row.ProfilePoint))
            profile.ProfilePoints.Remove(row.ProfilePoint);
        else
            pendingDeletedPoints.Add(row.ProfilePoint);

        // Selects the previous row. Example: deleting index 2 selects index 1, and deleting index
        // 0 selects the row that has moved into index 0. Nothing is selected once the list is
        // empty.
        SelectedPoint = Points.Count == 0 ? null : Points[Math.Max(0, index - 1)];

        IsDirty = true;
        UpdatePlot();
    }

    private IMvxAsyncCommand savePointsCommand;
    public IMvxAsyncCommand SavePointsCommand => savePointsCommand ??=
        new MvxAsyncCommand(SavePointsAsync, () => IsDirty);

    /// <summary>
    /// Applies the queued deletions, then writes every tracked change in one save: edited values,
    /// new points and removals. LoadPoints then resets the staged state to the saved values.
    /// </summary>
    private async Task SavePointsAsync()
    {
        foreach (var point in pendingDeletedPoints)
            SelectedNode!.Profile!.ProfilePoints.Remove(point);

        await Context.SaveChangesAsync();
        LoadPoints();
        UpdatePlot();
    }

    private IMvxCommand cancelPointsCommand;
    public IMvxCommand CancelPointsCommand => cancelPointsCommand ??=
        new MvxCommand(CancelPoints, () => IsDirty);

    /// <summary>
    /// Undoes edits without asking the database. Queued deletions never left the profile's
    /// collection, so restoring the snapshot and rebuilding the rows is enough to bring them back.
    /// </summary>
    private void CancelPoints()
    {
        var profile = SelectedNode!.Profile!;

        // Neu angelegte Punkte verwerfen
        foreach (var point in pendingNewPoints)
            profile.ProfilePoints.Remove(point);

        // Geänderte Punkte auf den Ausgangszustand zurücksetzen
        foreach (var (point, original) in originalValues)
        {
            (point.Position, point.Height) = original;
        }

        LoadPoints();
        UpdatePlot();
    }

    /// <summary>
    /// The command parameter is the mode string that SetPowerModeAsync compares against "relative".
    /// </summary>
    private IMvxAsyncCommand<string> setPowerModeCommand;
    public IMvxAsyncCommand<string> SetPowerModeCommand => setPowerModeCommand ??=
        new MvxAsyncCommand<string>(SetPowerModeAsync);

    /// <summary>
    /// "relative" = % FTP · "absolute" = Watt. Rechnet alle Datenpunkte mit der aktuellen
    /// FTP des Benutzers um und speichert den Wert in <c>Profile.IsRelative</c>.
    /// </summary>
    private async Task SetPowerModeAsync(string mode)
    {
        var profile = SelectedNode?.Profile;
        bool toRelative = mode == "relative";

        // Other profile types and switches to the current mode change nothing. Raising anyway
        // makes bound controls show the profile's real mode again.
        if (profile is null || profile.ProfileType != ProfileType.PowbrinoLinled
            || profile.IsRelative == toRelative)
        {
            RaisePowerModeChanged();
            return;
        }

        int ftp = FtpOrZero;
        // The conversion divides by FTP and needs a real value, so without one the user is
        // informed and nothing changes.
        if (ftp <= 0)
        {
            DialogService.Info(TextSource.GetText("PowerModeNeedsFtpMessage"));
            RaisePowerModeChanged();
            return;
        }

        // Pending deletions are applied first so those points are not converted, and they are
        // saved together with the conversion.
        foreach (var point in pendingDeletedPoints)
            profile.ProfilePoints.Remove(point);

        foreach (var point in profile.ProfilePoints)
        {
            // Example with FTP 250: 123 W becomes 49.2 %. In the other direction 63 % gives 157.5
            // / 5 = 31.5, which rounds to 32 (midpoint to even), so 160 W. 5 % gives 12.5 / 5 =
            // 2.5, which rounds to 2, so 10 W, raised to the 25 W floor.
            point.Height = toRelative
                ? Math.Round(point.Height * 100m / ftp, 1)                 // Watt → % FTP
                : Math.Max(25m, Math.Round(point.Height * ftp / 100m / 5m) * 5m); // % FTP → Watt (5-W-Raster)
        }

        profile.IsRelative = toRelative;
        // This save also writes any other staged point edits. LoadPoints afterwards takes a fresh
        // snapshot of the converted values.
        await Context.SaveChangesAsync();

        LoadPoints();
        UpdatePlot();
        RaisePowerModeChanged();
    }
    
    /// <summary>
    /// Ordner-Knoten, in dem ein neuer Knoten abgelegt wird: der selektierte Ordner
    /// selbst, bei selektiertem Ordnerinhalt dessen Eltern-Ordner, sonst Wurzel.
    /// </summary>
    private ProfileTreeNode CurrentFolderNode =>
        SelectedNode is { IsFolder: true } ? SelectedNode
        : SelectedNode?.Parent ?? RootNode;

    /// <summary>
    /// Textvorschau für den Ablageort im Kontextmenü, z. B.
    /// „Neuer Eintrag wird im Ordner Intervalle angelegt”.
    /// </summary>
    public string PlacementLocationText
    {
        // Resolves to the placement-in-root text for the root, and otherwise inserts the target
        // folder's name.
        get
        {
            var node = CurrentFolderNode;
            return node is null || node.IsRoot
                ? TextSource.GetText("PlacementRoot")
                : TextSource.GetText("PlacementFolder", node.Name);
        }
    }

    public string SelectedNodeName
    {
        // Reads null when nothing is selected. Writes are ignored for the root, for an unchanged
        // name and for blank input.
        get => SelectedNode?.Name;
        set
        {
            if (SelectedNode is null || SelectedNode.IsRoot || SelectedNode.Name == value
                || string.IsNullOrWhiteSpace(value))
                return;

            SelectedNode.Name = value;
            // The save is not awaited, so the setter returns at once.
            _ = SaveAsync();
        }
    }

    /// <summary>
    /// Only the root cannot be renamed. Its label is not stored in the database.
    /// </summary>
    public bool CanRenameSelected => SelectedNode is not null && !SelectedNode.IsRoot;

    /// <summary>
    /// Writes every pending change on the shared context, not just the renamed node.
    /// </summary>
    private async Task SaveAsync() => await Context.SaveChangesAsync();

    // --------------------------------------------------
    // Anlegen: Ordner / Profile
    // --------------------------------------------------
    private IMvxAsyncCommand newFolderCommand;
    /// <summary>
    /// Always enabled. CurrentFolderNode decides where the folder goes.
    /// </summary>
    public IMvxAsyncCommand NewFolderCommand => newFolderCommand
        ??= new MvxAsyncCommand(NewFolderAsync, () => true);

    /// <summary>
    /// The folder is saved before its node is built so it has a database Id. The new node is then
    /// selected, which refreshes the rest of the screen.
    /// </summary>
    private async Task NewFolderAsync()
    {
        var parentNode = CurrentFolderNode;
        if (parentNode is null)
            return;

        var folder = new ProfileFolder { Name = "Neuer Ordner", Parent = parentNode.Folder };
        Context.ProfileFolder.Add(folder);
        await Context.SaveChangesAsync();

        var node = new ProfileTreeNode(folder, parentNode);
        // Added at the end of the parent's children. The name order from LoadTreeAsync returns
        // only on the next reload.
        parentNode.Children.Add(node);
        SelectedNode = node;
    }

    private IMvxAsyncCommand newPulseProfileCommand;
    public IMvxAsyncCommand NewPulseProfileCommand => newPulseProfileCommand
        ??= new MvxAsyncCommand(() => NewProfileAsync(ProfileType.PulseControlled),
                                () => true);

    private IMvxAsyncCommand newPowerProfileCommand;
    public IMvxAsyncCommand NewPowerProfileCommand => newPowerProfileCommand
        ??= new MvxAsyncCommand(() => NewProfileAsync(ProfileType.PowbrinoLinled),
                                () => true);
    
    /// <summary>
    /// Pulse profiles start relative, as percent of maximum pulse, while power profiles start
    /// absolute in watts. Both begin with an empty point list under a unique name.
    /// </summary>
    private async Task NewProfileAsync(ProfileType profileType)
    {
        var parentNode = CurrentFolderNode;
        if (parentNode is null)
            return;

        var newProfile = new Profile
        {
            Name = await NextProfileNameAsync("Neues Profil"),
            ProfileType = profileType,
            IsRelative = profileType == ProfileType.PulseControlled,
            ProfileFolder = parentNode.Folder,
            ProfilePoints = new List<ProfilePoint>()
        };

        Context.Profile.Add(newProfile);
        await Context.SaveChangesAsync();

        var node = new ProfileTreeNode(newProfile, parentNode);
        parentNode.Children.Add(node);
        SelectedNode = node;
    }

    private IMvxAsyncCommand importGpxProfileCommand;
    public IMvxAsyncCommand ImportGpxProfileCommand => importGpxProfileCommand
        ??= new MvxAsyncCommand(ImportGpxProfileAsync, () => true);

    /// <summary>
    /// Builds a topographic profile from a chosen GPX file. A failed import shows the error
    /// messages and nothing is added or saved.
    /// </summary>
    private async Task ImportGpxProfileAsync()
    {
        var parentNode = CurrentFolderNode;
        if (parentNode is null)
            return;

        if (!DialogService.OpenFileDialog(out var file, "GPX-Datei (*.gpx)|*.gpx"))
            return;

        var newProfile = new Profile
        {
            ProfileType = ProfileType.Topographic,
            ProfileFolder = parentNode.Folder
        };

        try
        {
            newProfile.ImportFromGpx(file);
        }
        catch (Exception e)
        {
            DialogService.Info(e.Messages());
            return;
        }

        // The name comes from the file name, with a numbered suffix if that name is already taken.
        newProfile.Name = await NextProfileNameAsync(Path.GetFileNameWithoutExtension(file));

        Context.Profile.Add(newProfile);
        await Context.SaveChangesAsync();

        var node = new ProfileTreeNode(newProfile, parentNode);
        parentNode.Children.Add(node);
        SelectedNode = node;
    }
    
    private IMvxAsyncCommand importWorkoutProfileCommand;
    public IMvxAsyncCommand ImportWorkoutProfileCommand => importWorkoutProfileCommand
        ??= new MvxAsyncCommand(ImportWorkoutProfileAsync, () => true);

    /// <summary>Übernimmt ZWO-, MRC-, ERG- und FIT-Workouts. Dateien mit FTP-abhängigen
    /// Zielzonen werden als relatives Leistungsprofil (% FTP) angelegt, feste Watt-Ziele
    /// als absolutes Leistungsprofil.</summary>
    private async Task ImportWorkoutProfileAsync()
    {
        var parentNode = CurrentFolderNode;
        if (parentNode is null)
            return;

        if (!DialogService.OpenFileDialog(out var file,
                "Workout-Dateien (*.zwo;*.mrc;*.erg;*.fit)|*.zwo;*.mrc;*.erg;*.fit"))
            return;

        WorkoutImportResult result;
        try
        {
            result = WorkoutImporter.ImportFile(file);
        }
        catch (Exception e)
        {
            DialogService.Info(e.Messages());
            return;
        }

        var newProfile = new Profile
        {
            Name = await NextProfileNameAsync(string.IsNullOrWhiteSpace(result.Name)
                ? Path.GetFileNameWithoutExtension(file)
                : result.Name),
            ProfileType = result.ProfileType,
            IsRelative = result.IsRelative,
            ProfileFolder = parentNode.Folder,
            ProfilePoints = result.Points
        };

        Context.Profile.Add(newProfile);
        await Context.SaveChangesAsync();

        var node = new ProfileTreeNode(newProfile, parentNode);
        parentNode.Children.Add(node);
        SelectedNode = node;

        // Warnings are shown only after the profile is saved and selected, with duplicates merged.
        if (result.Warnings.Count > 0)
            DialogService.Info(string.Join(Environment.NewLine, result.Warnings.Distinct()));
    }

    // --------------------------------------------------
    // Export
    // --------------------------------------------------
    private IMvxAsyncCommand exportFitCommand;
    /// <summary>
    /// FitWorkout.Export is passed as a method group matching the Action of file path and profile.
    /// </summary>
    public IMvxAsyncCommand ExportFitCommand => exportFitCommand ??= new MvxAsyncCommand(
        () => ExportAsync("fit", "FitFileFilter", "FitExportSuccessful", "FitExportError", FitWorkout.Export),
        () => CanExportFit);

    private IMvxAsyncCommand exportGpxCommand;
    public IMvxAsyncCommand ExportGpxCommand => exportGpxCommand ??= new MvxAsyncCommand(
        () => ExportAsync("gpx", "GpxFileFilter", "GpxExportSuccessful", "GpxExportError", (file, profile) => profile.ExportToGpx(file)),
        () => CanExportGpx);
    
    public bool CanExportFit => IsPowerProfileSelected || IsPulseProfileSelected;
    public bool CanExportGpx => IsTopographicProfileSelected;
    public bool CanExport => CanExportFit || CanExportGpx;

    /// <summary>Speichert das selektierte Profil als Datei; der Dateiname folgt dem Profilnamen.</summary>
    private async Task ExportAsync(string @extension, string fileFilterKey, string successKey,
                                   string errorKey, Action<string, Profile> export)
    {
        var profile = SelectedNode?.Profile;
        if (profile is null)
            return;

        // Replaces every character the platform forbids in file names with an underscore. Example:
        // "Intervalle 4/3" becomes "Intervalle 4_3".
        string fileName = string.Concat(profile.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

        if (!DialogService.CreateFileDialog(out var file, TextSource.GetText(fileFilterKey), @extension,
                                            suggestedFileName: fileName + "." + @extension))
            return;

        try
        {
            export(file, profile);
            DialogService.Info(TextSource.GetText(successKey));
        }
        catch (Exception e)
        {
            DialogService.Info(TextSource.GetText(errorKey, e.Messages()));
        }

        // This is the method's only await. The export itself runs synchronously on the calling
        // thread.
        await Task.CompletedTask;
    }
    
    /// <summary>Findet einen freien Profilnamen nach dem Muster „Text (n)”.</summary>
    private async Task<string> NextProfileNameAsync(string baseName = "Neues Profil")
    {
        string candidate = baseName;
        int counter = 0;
        while (await Context.Profile.AnyAsync(x => x.Name == candidate))
        {
            counter++;
            candidate = $"{baseName} ({counter})";
        }

        return candidate;
    }

    private IMvxAsyncCommand deleteCommand;
    /// <summary>
    /// Disabled for the root and when nothing is selected. DeleteAsync checks the same conditions
    /// again.
    /// </summary>
    public IMvxAsyncCommand DeleteCommand => deleteCommand
        ??= new MvxAsyncCommand(DeleteAsync, () => SelectedNode is not null && SelectedNode != RootNode);

    // --------------------------------------------------
    // Löschen
    // --------------------------------------------------
    private async Task DeleteAsync()
    {
        var node = SelectedNode;
        if (node is null || node == RootNode)
            return;

        if (node.IsFolder)
            await DeleteFolderAsync(node);
        else
            await DeleteProfileAsync(node);
    }

    /// <summary>
    /// Ein Profil, zu dem bereits Trainings existieren, wird beim Löschen genannt
    /// und gar nicht erst gelöscht.
    /// </summary>
    private async Task DeleteProfileAsync(ProfileTreeNode node)
    {
        var profile = node.Profile!;

        var used = await Context.Training.AnyAsync(x => x.Profile_id == profile.Id);
        if (used)
        {
            DialogService.Info(TextSource.GetText("ProfileHasTrainingsMessage", profile.Name));
            return;
        }

        if (!DialogService.YesNoDialog(
            TextSource.GetText("DeleteProfileTitle"),
            TextSource.GetText("DeleteProfileMessage", profile.Name)))
            return;

        Context.Profile.Remove(profile);
        await Context.SaveChangesAsync();
        RemoveNode(node);
    }

    /// <summary>
    /// Refuses if any profile anywhere below the folder has trainings, naming the first one found.
    /// Otherwise it removes the whole subtree with a single save.
    /// </summary>
    private async Task DeleteFolderAsync(ProfileTreeNode node)
    {
        var profileNodes = CollectProfileNodes(node);

        foreach (var profileNode in profileNodes)
        {
            var used = await Context.Training.AnyAsync(
                x => x.Profile_id == profileNode.Profile!.Id);

            if (used)
            {
                DialogService.Info(TextSource.GetText("FolderHasUsedProfilesMessage",
                    profileNode.Profile.Name, node.Folder!.Name));
                return;
            }
        }

        if (!DialogService.YesNoDialog(
            TextSource.GetText("DeleteFolderTitle"),
            TextSource.GetText("DeleteFolderMessage", node.Folder!.Name)))
            return;

        // Only marks entities for removal. Nothing is deleted until the save below, so a failed
        // save leaves the tree untouched.
        DeleteRecursive(node);

        await Context.SaveChangesAsync();
        RemoveNode(node);
    }

    /// <summary>
    /// Post-order: children are marked before their folder. The tree itself is not changed here;
    /// RemoveNode detaches the top node afterwards.
    /// </summary>
    private void DeleteRecursive(ProfileTreeNode node)
    {
        foreach (var child in node.Children.ToList())
            DeleteRecursive(child);

        if (node.IsFolder)
            Context.ProfileFolder.Remove(node.Folder!);
        else
            Context.Profile.Remove(node.Profile!);
    }

    /// <summary>
    /// Depth-first collection of profile nodes below the given node, excluding the node itself. For
    /// a folder that holds only subfolders the result can be empty.
    /// </summary>
    private static List<ProfileTreeNode> CollectProfileNodes(ProfileTreeNode node)
    {
        var result = new List<ProfileTreeNode>();

        void Walk(ProfileTreeNode n)
        {
            if (!n.IsFolder)
                result.Add(n);

            foreach (var child in n.Children)
                Walk(child);
        }

        foreach (var child in node.Children)
            Walk(child);

        return result;
    }

    /// <summary>
    /// Selecting the root afterwards clears the point editor, plot and multi-selection through the
    /// SelectedNode setter.
    /// </summary>
    private void RemoveNode(ProfileTreeNode node)
    {
        var parent = node.Parent ?? RootNode;

        parent.Children.Remove(node);

        SelectedNode = RootNode;
    }

    // --------------------------------------------------
    // Verschieben per Drag & Drop
    // --------------------------------------------------
    /// <summary>
    /// Knoten, in den hineingelegt werden soll: der Ordner selbst bzw. bei einem
    /// Profil dessen Eltern-Ordner.
    /// </summary>
    public ProfileTreeNode ResolveDropTarget(ProfileTreeNode dropNode) =>
        dropNode is { IsProfile: true }
            ? dropNode.Parent ?? RootNode
            : dropNode ?? RootNode;

    /// <summary>
    /// Prüft ein Verschieben in <paramref name="target"/>: kein Ablegen auf sich selbst,
    /// der bestehende Ort bzw. in einen eigenen Unterordner. Solange ungespeicherte
    /// Punktänderungen bestehen, erfolgt kein Verschieben.
    /// </summary>
    public bool CanMoveNode(ProfileTreeNode node, ProfileTreeNode target)
    {
        // Root nodes, profile targets and any move while point edits are unsaved are rejected.
        if (!IsPointsClean || node is null || node.IsRoot || target is null || target.IsProfile)
            return false;

        // Dropping onto the node's current parent would change nothing.
        if ((node.Parent ?? RootNode) == target)
            return false;

        // Walks up from the target. Example: moving folder A onto A/B meets A on the way up, so
        // the move would create a cycle and is refused.
        for (var current = target; current is not null; current = current.Parent)
            if (current == node)
                return false;

        // A profile target was already rejected, so any move that gets here goes into a folder or
        // the root.
        return true;
    }

    /// <summary>
    /// Filters the nodes against the target, updates their entities, saves once and then relocates
    /// the nodes in the tree. If none can move, nothing is saved.
    /// </summary>
    public async Task MoveNodesAsync(IEnumerable<ProfileTreeNode> nodes, ProfileTreeNode target)
    {
        // Each node is checked on its own, so a mixed drop moves only the valid nodes.
        var movable = nodes.Where(n => CanMoveNode(n, target)).ToList();
        if (movable.Count == 0)
            return;

        foreach (var node in movable)
        {
            if (node.IsFolder)
                node.Folder!.Parent = target.Folder;
            else
                node.Profile!.ProfileFolder = target.Folder;
        }

        await Context.SaveChangesAsync();

        foreach (var node in movable)
        {
            (node.Parent ?? RootNode).Children.Remove(node);
            // Each node is removed from its old parent before SortedIndex runs, so it is not
            // counted against itself.
            node.Parent = target;
            // Inserted at its name position, so the target keeps folders before profiles without a
            // reload.
            target.Children.Insert(SortedIndex(target, node), node);
        }

        // Erst nach dem Umhängen selektieren: SelectedNode setzt die
        // Mehrfachauswahl zurück. Der zuerst markierte Knoten bleibt aktiv,
        // die weiteren werden wieder markiert.
        SelectedNode = null;
        // Setting null first makes the setter see a change even when movable[0] was already
        // selected, so the refresh always runs.
        SelectedNode = movable[0];
        // A single moved node needs no multi-selection, so the list is cleared in that case.
        SetMultiSelection(movable.Count > 1 ? movable : Array.Empty<ProfileTreeNode>());
    }

    // --------------------------------------------------
    // Mehrfachauswahl
    // --------------------------------------------------
    // ListView.SelectedItems liefert die Auswahl nicht über ein Binding,
    // daher hält das ViewModel die Markierung selbst. Mehrfachauswahl
    // gibt es nur unter Geschwistern desselben Elternknotens; alle anderen
    // Komponenten arbeiten auf der Einzel-Selektion SelectedNode.
    private readonly List<ProfileTreeNode> multiSelection = new();

    /// <summary>
    /// Die über Ctrl-Klick oder Shift-Klick markierten Knoten; bei reiner
    /// Einzel-Selektion leer.
    /// </summary>
    public IReadOnlyList<ProfileTreeNode> MultiSelection => multiSelection;

    /// <summary>
    /// Copies the input before clearing, so a sequence built from the current selection is not
    /// emptied by the clear. Old nodes are unmarked before new ones are marked, so a node in both
    /// lists ends up marked.
    /// </summary>
    private void SetMultiSelection(IEnumerable<ProfileTreeNode> nodes)
    {
        var newNodes = nodes.ToList();

        foreach (var node in multiSelection)
            node.IsMultiSelected = false;

        multiSelection.Clear();
        multiSelection.AddRange(newNodes);

        foreach (var node in multiSelection)
            node.IsMultiSelected = true;
    }

    /// <summary>Leert die Mehrfachauswahl; die Einzel-Selektion bleibt bestehen.</summary>
    public void ClearMultiSelection() => SetMultiSelection(Array.Empty<ProfileTreeNode>());

    /// <summary>
    /// Darf <paramref name="node"/> zur aktuellen Auswahl hinzugefügt werden? Nur
    /// Knoten unter demselben Elternknoten.
    /// </summary>
    private bool CanJoinMultiSelection(ProfileTreeNode node)
    {
        // The anchor is the first multi-selected node, or the single selection if there is none.
        // Only non-root siblings with the same parent may join.
        var anchor = multiSelection.Count > 0 ? multiSelection[0] : SelectedNode;
        return node is not null
            && !node.IsRoot
            && anchor is not null && !anchor.IsRoot
            && anchor.Parent == node.Parent;
    }

    /// <summary>
    /// Nimmt <paramref name="node"/> in die Mehrfachauswahl auf oder entfernt ihn
    /// wieder (Ctrl-Klick). Die bisherige Markierung — bzw. die Einzel-Selektion,
    /// falls der Klick den Knoten erst zum Einzelknoten macht — bleibt erhalten.
    /// Liefert false bei unzulässiger Auswahl.
    /// </summary>
    public bool ToggleMultiSelection(ProfileTreeNode node)
    {
        // Example: with A selected, Ctrl-clicking B gives [A, B]. Ctrl-clicking B again leaves
        // [A], which collapses to an empty multi-selection. SelectedNode itself never changes
        // here.
        if (!CanJoinMultiSelection(node))
            return false;

        var current = multiSelection.Count > 0
            ? multiSelection.ToList()
            : new List<ProfileTreeNode> { SelectedNode! };

        if (!current.Remove(node))
            current.Add(node);

        SetMultiSelection(current.Count > 1 ? current : Array.Empty<ProfileTreeNode>());
        return true;
    }

    /// <summary>
    /// Markiert alle Knoten zwischen dem aktuell markierten Knoten und
    /// <paramref name="node"/> als Mehrfachauswahl (Shift-Klick). Liefert false bei
    /// unzulässiger Auswahl.
    /// </summary>
    public bool SelectRangeTo(ProfileTreeNode node)
    {
        // The range always starts at SelectedNode, not at the first multi-selected node.
        if (!CanJoinMultiSelection(node) || SelectedNode is null)
            return false;

        var siblings = (node.Parent ?? RootNode).Children;
        int anchor = siblings.IndexOf(SelectedNode);
        int index = siblings.IndexOf(node);
        // IndexOf gives -1 when either node is not among these siblings, for example a selection
        // on another branch.
        if (anchor < 0 || index < 0)
            return false;

        // Example: siblings [F1, P1, P2, P3], anchor P3 at index 3, click on P1 at index 1. Skip 1
        // and Take 3 select P1, P2 and P3.
        SetMultiSelection(siblings.Skip(Math.Min(anchor, index)).Take(Math.Abs(anchor - index) + 1));
        return true;
    }

    /// <summary>
    /// Index im vorhandenen Ordnerbaum des Ziels, an den der verschobene Knoten
    /// nach der Sortierung (Ordner vor Profilen, Name) gehört.
    /// </summary>
    private static int SortedIndex(ProfileTreeNode parent, ProfileTreeNode node)
    {
        // Counts the children that sort before the node, stopping at the first one that does not.
        // Example: children [folder X, profile "Alpha", profile "Delta"] and moved profile "beta"
        // give index 2. Equal names go after the existing ones.
        int index = 0;
        foreach (var child in parent.Children)
        {
            // For the same kind, compare names ignoring case. A folder always comes before a
            // profile, and a profile never comes before a folder.
            bool before = child.IsFolder == node.IsFolder
                ? string.Compare(child.Name, node.Name, StringComparison.CurrentCultureIgnoreCase) <= 0
                : child.IsFolder;

            if (!before)
                break;

            index++;
        }

        return index;
    }
    
    private IMvxAsyncCommand startTrainingCommand;
    public IMvxAsyncCommand StartTrainingCommand => startTrainingCommand ??=
        new MvxAsyncCommand(StartTrainingAsync, CanStartTraining);

    /// <summary>
    /// Any profile node may be trained. Folders and the root may not.
    /// </summary>
    private bool CanStartTraining() => SelectedNode?.IsProfile ?? false;

    /// <summary>
    /// Opens the training window for the selected profile. Topographic profiles first ask for a
    /// start distance, and a cancelled dialog stops the start.
    /// </summary>
    private async Task StartTrainingAsync()
    {
        if (!CanStartTraining())
            return;

        var profile = SelectedNode!.Profile!;
        // Topographisches Profil → 3D-Modus; Leistungs-/Pulsprofile → 2D-Modus.
        // Beim Topo-Profil wird zuerst nach der Startposition gefragt.
        if (profile.ProfileType == ProfileType.Topographic)
        {
            var startDistance = await ProfileStartNavigation.ChooseStartDistanceAsync(
                Navigation, profile.Id, 0m);
            if (startDistance is null)
                return;

            await Navigation.Navigate<FreiesTraining3DWindowViewModel, FreiesTrainingRequest>(
                new FreiesTrainingRequest
                {
                    ProfileId = profile.Id,
                    StartDistanceMeters = startDistance
                });
        }
        else
        {
            // Power and pulse profiles need no start position and pass only the profile Id.
            await Navigation.Navigate<FreiesTrainingWindowViewModel, FreiesTrainingRequest>(
                new FreiesTrainingRequest { ProfileId = profile.Id });
        }
    }
}
}
