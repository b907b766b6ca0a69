using System;
using System.ComponentModel;
using System.Linq;
using BrinoLin.Core.ViewModels;
using BrinoLin.Model;
using BrinoLin.WPF.Controls;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace BrinoLin.WPF;

public partial class TrainingSessionsView : MvxWpfView
{
    #region Private Fields

    /// <summary>
    /// Holds the view model whose PropertyChanged this view subscribes to; kept so the handler can
    /// be detached when the DataContext changes to another instance.
    /// </summary>
    private TrainingSessionsViewModel? groupingViewModel;
    /// <summary>
    /// Sort column picked by the user; null until the first header click, in which case groups fall
    /// back to newest start first.
    /// </summary>
    private string? userSortPath;
    private ListSortDirection userSortDirection;

    #endregion Private Fields

    #region Public Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="TrainingSessionsView"/> class.
    /// </summary>
    public TrainingSessionsView()
    {
        InitializeComponent();
    }

    #endregion Public Constructors

    #region Private Methods

    private void ColumnChooserButton_Click(object sender, RoutedEventArgs e)
    {
        OpenContextMenu((Button)sender);
    }

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        OpenContextMenu((Button)sender);
    }

    private void TypeFilterButton_Click(object sender, RoutedEventArgs e)
    {
        OpenContextMenu((Button)sender);
    }

    /// <summary>
    /// Passt die Gruppierung des <see cref="DataGrid"/> an den Wert der
    /// <see cref="TrainingSessionsViewModel.GroupMode"/>-Property an. Die
    /// CollectionView steht erst zur Verfügung, nachdem das
    /// <see cref="DataGrid"/> seine <see cref="ItemsControl.ItemsSource"/>
    /// bekommen hat, deshalb passiert das im <see cref="TrainingsGrid_Loaded"/>-Ereignis
    /// und wird bei Änderungen von <see cref="TrainingSessionsViewModel.GroupMode"/>
    /// wiederholt.
    /// </summary>
    private void ApplyGrouping()
    {
        if (groupingViewModel == null) return;

        // The default view is shared by everything bound to the same source, so grouping and
        // sorting set here apply to it as well.
        var view = CollectionViewSource.GetDefaultView(TrainingsGrid.ItemsSource);
        if (view == null) return;

        // Deferring means clearing groups, adding one and resorting trigger a single refresh
        // instead of one per change.
        using (view.DeferRefresh())
        {
            // Clearing first makes the switch idempotent; a mode other than the two cases leaves
            // the grid ungrouped.
            view.GroupDescriptions.Clear();
            switch (groupingViewModel.GroupMode)
            {
                case TrainingGroupMode.Month:
                    view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(Training.StartMonth)));
                    break;
                case TrainingGroupMode.Type:
                    view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(Training.ProfileType)));
                    break;
            }
            // Sorting must be re-applied because the group column has to be the primary sort key
            // for groups to appear in order.
            ApplySort(view);
        }
    }

    /// <summary>
    /// Kombiniert die Gruppen-Spalte (primaere Sortierung, bestimmt die
    /// Reihenfolge der Gruppen) mit einer vom Anwender gewaehlten Sortierung
    /// zu einer SortDescription-Liste. Ist die angeklickte Spalte bereits
    /// die Gruppen-Spalte, gewinnt deren Richtung.
    /// </summary>
    private void ApplySort(ICollectionView view)
    {
        // Must stay in sync with the group descriptions in ApplyGrouping, otherwise group order
        // and grouping disagree.
        var groupPath = groupingViewModel?.GroupMode switch
        {
            TrainingGroupMode.Month => nameof(Training.StartMonth),
            TrainingGroupMode.Type => nameof(Training.ProfileType),
            _ => null,
        };

        using (view.DeferRefresh())
        {
            view.SortDescriptions.Clear();
            if (groupPath != null)
            {
                // Months default to descending so the latest month comes first, activities to
                // ascending; a user sort on the same column overrides this.
                view.SortDescriptions.Add(new SortDescription(groupPath,
                    groupPath == userSortPath ? userSortDirection
                    : groupPath == nameof(Training.StartMonth) ? ListSortDirection.Descending
                    : ListSortDirection.Ascending));
            }
            // A user sort on a different column becomes the secondary key inside each group; with
            // no user sort, grouped rows fall back to newest start first.
            if (userSortPath != null && userSortPath != groupPath)
                view.SortDescriptions.Add(new SortDescription(userSortPath, userSortDirection));
            else if (userSortPath == null && groupPath != null)
                view.SortDescriptions.Add(new SortDescription(nameof(Training.Start), ListSortDirection.Descending));
        }
    }

    /// <summary>
    /// Ersetzt die Standard-Sortierung des DataGrid (wuerde die
    /// Gruppen-Sortierung in der CollectionView loeschen) durch eine, die
    /// Gruppierung erhaelt.
    /// </summary>
    private void TrainingsGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        var sortPath = e.Column.SortMemberPath;
        var view = CollectionViewSource.GetDefaultView(TrainingsGrid.ItemsSource);
        // Columns without a SortMemberPath keep the grid's built-in behaviour.
        if (string.IsNullOrEmpty(sortPath) || view == null) return;

        // Marking it handled stops the DataGrid from replacing the SortDescriptions and dropping
        // the group sort.
        e.Handled = true;
        // Only an ascending column flips to descending; unsorted or descending columns become
        // ascending, so the first click sorts ascending.
        userSortDirection = e.Column.SortDirection == ListSortDirection.Ascending
            ? ListSortDirection.Descending
            : ListSortDirection.Ascending;
        userSortPath = sortPath;
        // Clears the arrows on other headers, since only one user sort column is kept.
        foreach (var column in TrainingsGrid.Columns) column.SortDirection = null;
        e.Column.SortDirection = userSortDirection;
        ApplySort(view);
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TrainingSessionsViewModel.GroupMode))
        {
            ApplyGrouping();
        }
    }

    private static void OpenContextMenu(Button button)
    {
        // PlacementTarget is set so the menu opens at the button; the null-forgiving operator
        // assumes every caller has a ContextMenu in XAML.
        button.ContextMenu!.PlacementTarget = button;
        button.ContextMenu.IsOpen = true;
    }

    /// <summary>
    /// Überträgt die Mehrfachselektion des <see cref="DataGrid"/> an das ViewModel.
    /// </summary>
    private void TrainingsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is TrainingSessionsViewModel viewModel)
        {
            viewModel.UpdateSelection(((DataGrid)sender).SelectedItems.OfType<Training>());
        }
    }

    private void TrainingsGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Bei einem Rechtsklick auf eine (noch) nicht selektierte Zeile vor
        // dem Öffnen des Kontextmenüs exklusiv auswählen — WPF erledigt das
        // selbst für die Links-Taste, rechts nicht.
        var element = e.OriginalSource as DependencyObject;
        // Walks up from the clicked element to its row; ParentOf is needed because content such as
        // text runs is not a Visual.
        while (element != null && element is not DataGridRow)
        {
            element = ParentOf(element);
        }
        if (element is DataGridRow row && !row.IsSelected)
        {
            // Clearing first makes the right-clicked row the only selection, so the menu acts on
            // that row alone.
            TrainingsGrid.SelectedItems.Clear();
            row.IsSelected = true;
        }
    }

    private static DependencyObject? ParentOf(DependencyObject element) =>
        element is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
            ? System.Windows.Media.VisualTreeHelper.GetParent(element)
            : System.Windows.LogicalTreeHelper.GetParent(element);

    private void TrainingsGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Suppresses the row context menu entirely while the Strava feature is off.
        if (DataContext is TrainingSessionsViewModel viewModel && !viewModel.IsStravaEnabled)
        {
            e.Handled = true;
        }
    }

    private void TrainingsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is TrainingSessionsViewModel viewModel && viewModel.SelectedItem != null &&
            viewModel.ShowDetailCommand.CanExecute(null))
        {
            viewModel.ShowDetailCommand.Execute(null);
        }
    }

    private void TrainingsGrid_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again after the view is re-attached, so the subscription is swapped
        // rather than added twice.
        if (DataContext is not TrainingSessionsViewModel viewModel) return;
        var grid = (DataGrid)sender;

        // Gruppierung an den aktuellen Wert anpassen und die
        // Änderungen der GroupMode-Property danach nachziehen.
        if (!ReferenceEquals(groupingViewModel, viewModel))
        {
            if (groupingViewModel != null)
            {
                groupingViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }
            groupingViewModel = viewModel;
            groupingViewModel.PropertyChanged += ViewModel_PropertyChanged;
        }
        ApplyGrouping();

        // Das ViewModel übernimmt die im DataGrid ausgewählten Einträge.
        viewModel.UpdateSelection(grid.SelectedItems.OfType<Training>());

        // Spaltenreihenfolge aus der Persistenz wiederherstellen.
        var index = 0;
        // DisplayIndex starts at 0, and keys not found among the current columns are skipped
        // without taking an index.
        foreach (var key in viewModel.SavedColumnOrder)
        {
            var column = grid.Columns.FirstOrDefault(c => ColumnKey.GetKey(c) == key);
            if (column != null) column.DisplayIndex = index++;
        }

        // Die gemerkte letzte Trainingseinheit in den sichtbaren Bereich scrollen und fokussieren.
        if (viewModel.SelectedItem != null)
        {
            var selected = viewModel.SelectedItem;
            // Deferred to Loaded priority so rows exist before scrolling and the row container can
            // be looked up.
            grid.Dispatcher.BeginInvoke(new Action(() =>
            {
                grid.ScrollIntoView(selected);
                // Forces layout so the scrolled-to row is realized and ContainerFromItem returns
                // it.
                grid.UpdateLayout();
                var column = grid.Columns
                    .Where(c => c.Visibility == Visibility.Visible)
                    .OrderBy(c => c.DisplayIndex)
                    .FirstOrDefault();
                if (column == null) return;
                grid.CurrentCell = new DataGridCellInfo(selected, column);
                var row = grid.ItemContainerGenerator.ContainerFromItem(selected) as DataGridRow;
                // The row can still be virtualized; then focus falls back to the grid itself.
                DependencyObject? element = row == null ? null : column.GetCellContent(row);
                while (element != null && element is not DataGridCell)
                {
                    element = System.Windows.Media.VisualTreeHelper.GetParent(element);
                }
                var cell = element as DataGridCell;
                if (cell != null)
                {
                    cell.Focus();
                }
                else
                {
                    grid.Focus();
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    private void TrainingsGrid_ColumnReordered(object sender, DataGridColumnEventArgs e)
    {
        if (DataContext is not TrainingSessionsViewModel viewModel) return;

        var grid = (DataGrid)sender;
        // Keys of columns without a ColumnKey are dropped, so the saved order only covers keyed
        // columns.
        viewModel.SaveColumnOrder(grid.Columns
            .OrderBy(c => c.DisplayIndex)
            .Select(c => ColumnKey.GetKey(c))
            .Where(key => key != null)
            .ToArray()!);
    }

    #endregion Private Methods
}
