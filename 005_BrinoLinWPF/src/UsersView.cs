using System;
using BrinoLin.Core.ViewModels;
using MvvmCross.Platforms.Wpf.Views;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace BrinoLin.WPF;

/// <summary>
/// Interaktionslogik für UsersView.xaml
/// </summary>
public partial class UsersView : MvxWpfView
{
    #region Public Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="UsersView"/> class.
    /// </summary>
    public UsersView()
    {
        InitializeComponent();
        // Subscribing here follows every DataContext replacement, including the first assignment.
        DataContextChanged += UsersView_DataContextChanged;
    }

    #endregion Public Constructors

    #region Private Methods

    /// <summary>
    /// Berechnet die abhängigen Felder im ViewModel neu.
    /// </summary>
    private void RecomputeZones(object sender, RoutedEventArgs e)
    {
        (DataContext as UsersViewModel)?.RefreshComputedFields();
    }

    /// <summary>
    /// Aktualisiert die "Daten geändert"-Anzeige und die abhängigen Felder nach
    /// Änderungen im Formular. Der Dispatcher stellt sicher, dass das Binding des
    /// geänderten Felds bereits aktualisiert ist.
    /// </summary>
    private void FormField_Changed(object sender, RoutedEventArgs e)
    {
        // Background priority runs after the pending binding update, so the view model sees the
        // edited value.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (DataContext is UsersViewModel viewModel)
            {
                viewModel.RefreshDirty();
                viewModel.RefreshComputedFields();
            }
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void UsersView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is UsersViewModel oldViewModel)
        {
            // Detaching from the previous view model keeps it from calling back into this view.
            oldViewModel.SelectionRejected -= ViewModel_SelectionRejected;
        }
        if (e.NewValue is UsersViewModel newViewModel)
        {
            // Restores the saved list width whenever a view model is attached.
            UsersListColumn.Width = new GridLength(newViewModel.SplitterWidth);
            newViewModel.SelectionRejected += ViewModel_SelectionRejected;
        }
    }

    /// <summary>
    /// Setzt die Benutzerliste nach einem per Bestätigungs-Dialog abgelehnten
    /// Wechsel auf den aktuell im ViewModel ausgewählten Eintrag zurück.
    /// </summary>
    private void ViewModel_SelectionRejected(object? sender, EventArgs e)
    {
        if (sender is UsersViewModel viewModel)
        {
            // ContextIdle lets the ListBox finish its own selection handling first, otherwise it
            // would re-apply the rejected item.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // SetCurrentValue changes the selection without overwriting the SelectedItem
                // binding.
                UsersList.SetCurrentValue(ListBox.SelectedItemProperty, viewModel.SelectedUser);
                if (viewModel.SelectedUser != null)
                {
                    // Den zugehörigen Listeneintrag zusätzlich direkt auswählen und fokussieren.
                    var currentItem = UsersList.ItemContainerGenerator.ContainerFromItem(viewModel.SelectedUser) as ListBoxItem;
                    // The container is null when the item is not realized; only the selection
                    // reset is applied then.
                    if (currentItem != null)
                    {
                        currentItem.IsSelected = true;
                        currentItem.Focus();
                    }
                }
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
    }

    private void UsersListSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        if (DataContext is UsersViewModel viewModel)
        {
            // ActualWidth is the width after the drag, stored for the next time the view is
            // attached.
            viewModel.SplitterWidth = UsersListColumn.ActualWidth;
        }
    }

    #endregion Private Methods
}
