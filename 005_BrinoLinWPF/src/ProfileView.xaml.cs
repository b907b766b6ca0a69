/*
 * Code-behind for the profile screen that connects WPF controls to a ProfileViewModel. The tree
 * view gets Ctrl/Shift multi-selection and drag-and-drop of nodes. The point grids get immediate
 * commits and Tab-to-add, and node and point changes from the view model are mirrored back into
 * the tree and grids. The plot's aim cursor drives a map marker and a tooltip, and a timed
 * playback sweeps the aim along the profile. dragStart/dragCandidate are set on mouse down and
 * consumed by move and up, while the playback fields are set by StartPlayback, read on each tick
 * and reset by StopPlayback.
 */
using BrinoLin.Core.Services;
using BrinoLin.Core.ViewModels;
using BrinoLin.Model;
using BrinoLin.WPF.Controls;
using MvvmCross;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.Localization;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using WpfUi = Wpf.Ui.Controls;

namespace BrinoLin.WPF
{
	public partial class ProfileView : MvxWpfView
	{
		/// <summary>
		/// When true, the map marker stays put after the aim leaves the plot. It is set by clicking
		/// an aim point and by starting playback.
		/// </summary>
		private bool aimPinned;

		/// <summary>
		/// A playback sweeps the whole profile in 120 seconds, ticking every 50 ms. The position
		/// comes from elapsed wall-clock time, not from the tick count, so late ticks do not slow
		/// the sweep.
		/// </summary>
		private const double PlaybackDurationSeconds = 120;
		private const double PlaybackIntervalMs = 50;
		private DispatcherTimer playTimer;
		private DateTime playStartUtc;
		private decimal playTotalKm;
		/// <summary>
		/// The profile captured at playback start; each tick stops playback if the selection no
		/// longer refers to this same instance.
		/// </summary>
		private Profile playedProfile;
		private bool playing;

		public ProfileView()
		{
			InitializeComponent();
			// The view model subscription has to follow DataContext changes, so it is managed in
			// the handler rather than here.
			DataContextChanged += ProfileView_DataContextChanged;
			ProfilePlot.AimPositionChanged += ProfilePlot_AimPositionChanged;
			ProfilePlot.AimPointClicked += ProfilePlot_AimPointClicked;
			// A plot click is forwarded with its time position and tolerance; it is ignored while
			// no ProfileViewModel is the DataContext.
			ProfilePlot.PlotPositionClicked += (minutes, tolerance) =>
				(DataContext as ProfileViewModel)?.SelectPointNear(minutes, tolerance);
			Unloaded += ProfileView_Unloaded;
		}

		/// <summary>
		/// Opens the button's context menu anchored to the button on a normal left click. Export
		/// reuses this handler.
		/// </summary>
		private void ImportButton_Click(object sender, RoutedEventArgs e)
		{
			var button = (Button)sender;
			button.ContextMenu.PlacementTarget = button;
			button.ContextMenu.IsOpen = true;
		}

		private void ExportButton_Click(object sender, RoutedEventArgs e) => ImportButton_Click(sender, e);

		// --- Baumansicht: Drag & Drop mit eigenem Datenformat.
		private const string DragFormat = "BrinoLin.ProfileTreeNode";
		private Point dragStart;
		private ProfileTreeNode dragCandidate;

		/// <summary>
		/// Walks up from the hit element to the enclosing TreeViewItem. Non-visual elements such as
		/// text content have no visual parent, so the logical parent is used for them. Returns null
		/// outside any item or when the item's data is not a ProfileTreeNode.
		/// </summary>
		private static ProfileTreeNode NodeAt(DependencyObject source)
		{
			while (source != null && source is not TreeViewItem)
			{
				source = source is Visual || source is System.Windows.Media.Media3D.Visual3D
					? VisualTreeHelper.GetParent(source)
					: LogicalTreeHelper.GetParent(source);
			}
			return (source as TreeViewItem)?.DataContext as ProfileTreeNode;
		}

		private void ProfileTreeView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			dragStart = e.GetPosition(null);
			// A press on the expander toggle neither starts a drag nor changes the selection.
			var onToggle = e.OriginalSource is DependencyObject d
				&& FindAncestor<System.Windows.Controls.Primitives.ToggleButton>(d) != null;
			dragCandidate = onToggle ? null : NodeAt(e.OriginalSource as DependencyObject);
			if (dragCandidate == null || DataContext is not ProfileViewModel viewModel)
				return;
			// If the view model accepts a Ctrl toggle or a Shift range, the event is handled so
			// the TreeView does not replace the selection, and no drag can start. If it declines,
			// a modified click falls through to default handling.
			if (Keyboard.Modifiers == ModifierKeys.Control && viewModel.ToggleMultiSelection(dragCandidate) ||
				Keyboard.Modifiers == ModifierKeys.Shift && viewModel.SelectRangeTo(dragCandidate))
			{
				dragCandidate = null;
				e.Handled = true;
				return;
			}
			if (Keyboard.Modifiers != ModifierKeys.None)
				return;
			// A plain press on an already marked node is swallowed so the multi-selection survives
			// a possible drag of all marked nodes. A press on an unmarked node drops the
			// multi-selection.
			if (viewModel.MultiSelection.Contains(dragCandidate))
				e.Handled = true;
			else
				viewModel.ClearMultiSelection();
		}

		/// <summary>
		/// dragCandidate is still set only if no drag started, so this reduces the selection to the
		/// clicked node only on a real click.
		/// </summary>
		private void ProfileTreeView_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Einfachklick auf einen markierten Knoten hebt die Mehrfachauswahl auf.
			if (dragCandidate != null && DataContext is ProfileViewModel viewModel &&
				viewModel.MultiSelection.Contains(dragCandidate))
			{
				var clicked = dragCandidate;
				viewModel.ClearMultiSelection();
				viewModel.SelectedNode = clicked;
			}
			dragCandidate = null;
		}

		private void ProfileTreeView_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			// Root nodes are never dragged.
			if (e.LeftButton != MouseButtonState.Pressed || dragCandidate == null || dragCandidate.IsRoot)
				return;
			var diff = e.GetPosition(null) - dragStart;
			// The drag starts only once the pointer exceeds the system threshold on either axis.
			if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
				Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
				return;
			var node = dragCandidate;
			// Cleared before the drag so the following mouse up does not collapse the
			// multi-selection and further moves do not start a second drag.
			dragCandidate = null;
			// Markierten Knoten ziehen → alle markierten Knoten mitnehmen.
			var nodes = DataContext is ProfileViewModel viewModel && viewModel.MultiSelection.Contains(node)
				? viewModel.MultiSelection.ToList()
				: new List<ProfileTreeNode> { node };
			// The payload is a list under a private format, so data from other drag sources is
			// rejected in DragOver and Drop.
			DragDrop.DoDragDrop(ProfileTreeView, new DataObject(DragFormat, nodes), DragDropEffects.Move);
		}

		private void ProfileTreeView_DragOver(object sender, DragEventArgs e)
		{
			// Move is offered if at least one dragged node may move to the resolved target;
			// otherwise the cursor shows no drop.
			e.Effects = DragDropEffects.None;
			if (DataContext is ProfileViewModel vm &&
				e.Data.GetData(DragFormat) is List<ProfileTreeNode> nodes)
			{
				var target = vm.ResolveDropTarget(NodeAt(e.OriginalSource as DependencyObject));
				if (nodes.Any(n => vm.CanMoveNode(n, target)))
					e.Effects = DragDropEffects.Move;
			}
			e.Handled = true;
		}

		private async void ProfileTreeView_Drop(object sender, DragEventArgs e)
		{
			if (DataContext is not ProfileViewModel vm ||
				e.Data.GetData(DragFormat) is not List<ProfileTreeNode> nodes)
				return;
			e.Handled = true;
			// The target is resolved the same way as in DragOver, so the feedback matches the
			// actual move.
			await vm.MoveNodesAsync(nodes, vm.ResolveDropTarget(NodeAt(e.OriginalSource as DependencyObject)));
		}

		/// <summary>
		/// Checks the start element itself first, then its visual parents only.
		/// </summary>
		private static T FindAncestor<T>(DependencyObject child) where T : DependencyObject
		{
			for (var parent = child; parent != null; parent = VisualTreeHelper.GetParent(parent))
			{
				if (parent is T match)
					return match;
			}
			return null;
		}

		private void ProfileTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			// This pushes the tree selection into the view model. The resulting PropertyChanged
			// then runs SelectInTree for the same node.
			if (DataContext is ProfileViewModel viewModel)
				viewModel.SelectedNode = e.NewValue as ProfileTreeNode;
		}

		/// <summary>Übernimmt eine laufende Zellbearbeitung ins ViewModel (für den Speichern-Button).</summary>
		private void CommitPointEdit_Click(object sender, RoutedEventArgs e)
		{
			(DataContext is ProfileViewModel { IsPowerProfileSelected: true } ? PowerPointsGrid : PulsePointsGrid).CommitEdit(
				DataGridEditingUnit.Row, true);
		}

		/// <summary>Änderungen sofort ins ViewModel übernehmen – sonst fehlen sie im Plot, solange die Zeile in Bearbeitung ist.</summary>
		private void PointsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
		{
			// Only commits are forwarded; cancelled edits are left alone.
			if (e.EditAction != DataGridEditAction.Commit || sender is not DataGrid grid)
				return;
			// Deferred to Background priority so the row commit runs after the current cell commit
			// has finished and the plot sees the new value.
			Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
				grid.CommitEdit(DataGridEditingUnit.Row, true)));
		}

		/// <summary>
		/// Tab in der letzten Zelle der letzten Zeile legt einen neuen Punkt an
		/// und setzt den Fokus in dessen erste Zelle – so kann
		/// der neue Punkt direkt weiter bearbeitet werden. Übergänge innerhalb der
		/// Tabelle übernimmt das Grid selbst.
		/// </summary>
		private void PointsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Only plain Tab is handled; Shift+Tab and other keys keep the grid's own navigation.
			if (e.Key != Key.Tab || Keyboard.Modifiers != ModifierKeys.None ||
				sender is not DataGrid grid ||
				DataContext is not ProfileViewModel viewModel)
				return;
			var cell = grid.CurrentCell;
			// Acts only in the last column by display position on the last row; an empty grid or a
			// missing current cell falls through.
			if (cell.Column == null || grid.Items.Count == 0 ||
				cell.Column.DisplayIndex != grid.Columns.Count - 1 ||
				cell.Item != grid.Items[grid.Items.Count - 1])
				return;
			e.Handled = true;
			// The pending edit is committed first so it is not lost when a row is added.
			grid.CommitEdit(DataGridEditingUnit.Row, true);
			((ICommand)viewModel.AddPointCommand).Execute(null);
			// Runs at Loaded priority so the new row has been generated. It focuses whatever
			// SelectedPoint is after the command and does nothing if that is null.
			Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() =>
			{
				if (viewModel.SelectedPoint == null)
					return;
				grid.ScrollIntoView(viewModel.SelectedPoint, grid.Columns[0]);
				// Forces layout so the row container exists right after scrolling it into view.
				grid.UpdateLayout();
				grid.CurrentCell = new DataGridCellInfo(viewModel.SelectedPoint, grid.Columns[0]);
				// Focuses the first cell of the new row; if its container cannot be found, the
				// grid itself gets focus.
				if (grid.ItemContainerGenerator.ContainerFromItem(viewModel.SelectedPoint) is DataGridRow row &&
					FindDescendant<System.Windows.Controls.Primitives.DataGridCellsPresenter>(row) is { } presenter &&
					presenter.ItemContainerGenerator.ContainerFromIndex(0) is DataGridCell firstCell)
					firstCell.Focus();
				else
					grid.Focus();
			}));
		}

		/// <summary>
		/// Depth-first search that returns the first match in child order, or null.
		/// </summary>
		private static T FindDescendant<T>(DependencyObject parent) where T : DependencyObject
		{
			for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
			{
				var child = VisualTreeHelper.GetChild(parent, i);
				if (child is T match)
					return match;
				var nestedMatch = FindDescendant<T>(child);
				if (nestedMatch != null)
					return nestedMatch;
			}
			return null;
		}

		private void ProfileView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Moves the subscription from the old view model to the new one so a replaced view
			// model no longer drives this view.
			if (e.OldValue is ProfileViewModel oldViewModel)
				oldViewModel.PropertyChanged -= ViewModel_PropertyChanged;
			if (e.NewValue is ProfileViewModel newViewModel)
				newViewModel.PropertyChanged += ViewModel_PropertyChanged;
		}

		private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(ProfileViewModel.SelectedNode) &&
				DataContext is ProfileViewModel viewModel)
			{
				SelectInTree(viewModel.SelectedNode);
			}
			else if (e.PropertyName == nameof(ProfileViewModel.SelectedPoint) &&
				DataContext is ProfileViewModel pointViewModel && pointViewModel.SelectedPoint != null)
			{
				(pointViewModel.IsPowerProfileSelected ? PowerPointsGrid : PulsePointsGrid).ScrollIntoView(pointViewModel.SelectedPoint);
			}
		}

		/// <summary>
		/// Wählt den Knoten in der Baumansicht aus und klappt seine Vorfahren auf.
		/// Sind die Container einer Ebene noch nicht erzeugt, wird nach deren
		/// Erzeugung weitergemacht.
		/// </summary>
		private void SelectInTree(ProfileTreeNode node)
		{
			if (node == null)
				return;
			// Builds the chain root-first; for example root → folder → profile gives [root,
			// folder, profile].
			var path = new List<ProfileTreeNode>();
			for (ProfileTreeNode current = node; current != null; current = current.Parent)
				path.Insert(0, current);
			SelectNext(ProfileTreeView, path, 0);
		}

		/// <summary>
		/// Handles one tree level per call. If the item's container does not exist yet, it waits
		/// for the generator to report generated containers, removes its one-shot handler and
		/// retries the same level.
		/// </summary>
		private void SelectNext(ItemsControl container, List<ProfileTreeNode> path, int index)
		{
			if (index >= path.Count)
				return;
			container.UpdateLayout();
			var generator = container.ItemContainerGenerator;
			var item = generator.ContainerFromItem(path[index]) as TreeViewItem;
			if (item == null)
			{
				EventHandler onStatusChanged = null;
				onStatusChanged = (s, e) =>
				{
					if (generator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
					{
						generator.StatusChanged -= onStatusChanged;
						SelectNext(container, path, index);
					}
				};
				generator.StatusChanged += onStatusChanged;
				return;
			}
			if (index == path.Count - 1)
			{
				// Only the last node in the path is selected; nodes above it are just expanded.
				item.IsSelected = true;
				// Der Wurzelknoten wird beim Auswählen immer aufgeklappt.
				if (path[index].IsRoot)
					item.IsExpanded = true;
				item.BringIntoView();
				item.Focus();
				return;
			}
			item.IsExpanded = true;
			// Deferred to Loaded priority so the children of the just-expanded item have
			// containers before the next level is looked up.
			Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() =>
				SelectNext(item, path, index + 1)));
		}

		private void ProfilePlot_AimPositionChanged(double km)
		{
			// NaN means the aim left the plot. The marker is cleared only when not pinned, while a
			// valid aim moves the marker even when pinned.
			if (double.IsNaN(km))
			{
				if (!aimPinned)
					TrackMap.ClearPoint();
				return;
			}
			ShowAimedPointOnMap(km);
			ShowAimToolTip(km);
		}

		private void ProfilePlot_AimPointClicked(double km)
		{
			if (double.IsNaN(km))
			{
				// Clicking outside a valid position always unpins; clicking a position toggles the
				// pin.
				aimPinned = false;
				TrackMap.ClearPoint();
				return;
			}
			aimPinned = !aimPinned;
			if (aimPinned)
				ShowAimedPointOnMap(km);
			else
				TrackMap.ClearPoint();
		}

		private void ShowAimedPointOnMap(double km)
		{
			// Only a topographic profile with at least one point carrying both coordinates can
			// place the marker.
			if (DataContext is not ProfileViewModel { IsTopographicProfileSelected: true } viewModel)
				return;
			var profile = viewModel.SelectedNode?.Profile;
			if (profile?.ProfilePoints == null || !profile.ProfilePoints.Any(p => p.Latitude.HasValue && p.Longitude.HasValue))
				return;

			// Log-Skala: zur Punkt-Interpolation lineare Meter.
			var meters = (decimal)BrinoLin.Core.Services.UnitConverter.Current.DistanceToMeters(km);
			var lastPosition = profile.ProfilePoints.Max(p => p.Position);
			if (meters > lastPosition)
				meters = lastPosition;
			if (meters < 0)
				meters = 0;

			var (latitude, longitude) = profile.GetLatLonFromPosition(meters);
			// (0, 0) is treated as no coordinates.
			if (latitude == 0 && longitude == 0)
				return; // Punkt ohne Koordinaten – Marker bleibt dort, wo er ist

			TrackMap.ShowPoint((double)latitude, (double)longitude);
		}

		private void ShowAimToolTip(double km)
		{
			if (DataContext is not ProfileViewModel { IsTopographicProfileSelected: true } viewModel ||
				viewModel.SelectedNode?.Profile is not { } profile)
			{
				ProfilePlot.HideAimToolTip();
				return;
			}
			// Aimwert aus linearen Metern rechnen (Log-Skala).
			var meters = (decimal)BrinoLin.Core.Services.UnitConverter.Current.DistanceToMeters(km);
			ProfilePlot.ShowAimToolTip(BrinoLin.Core.Model.ProfileAreaSeries.FormatPoint(
				km,
				profile.HeightAt(meters, true),
				profile.Steigung(meters)));
		}

		private void PlayProfileButton_Click(object sender, RoutedEventArgs e)
		{
			if (playing)
				StopPlayback(clearAim: true);
			else
				StartPlayback();
		}

		private void StartPlayback()
		{
			if (DataContext is not ProfileViewModel { IsTopographicProfileSelected: true } viewModel ||
				viewModel.SelectedNode?.Profile is not { } profile)
				return;
			// A profile with zero or negative length does not start playback.
			playTotalKm = profile.LengthKm;
			if (playTotalKm <= 0)
				return;
			playedProfile = profile;
			playing = true;
			aimPinned = true; // bleibt nach dem Ende der Wiedergabe stehen

			// The timer is created once at Render priority and reused by later playbacks.
			if (playTimer == null)
			{
				playTimer = new DispatcherTimer(DispatcherPriority.Render)
				{
					Interval = TimeSpan.FromMilliseconds(PlaybackIntervalMs)
				};
				playTimer.Tick += Playback_Tick;
			}
			playStartUtc = DateTime.UtcNow;
			UpdatePlayButton();
			// An immediate tick shows the start position without waiting for the first interval.
			Playback_Tick(this, EventArgs.Empty);
			playTimer.Start();
		}

		private void Playback_Tick(object sender, EventArgs e)
		{
			// Stops and clears if the view model is gone, the profile is no longer topographic, or
			// a different profile instance is selected.
			if (DataContext is not ProfileViewModel { IsTopographicProfileSelected: true } viewModel ||
				viewModel.SelectedNode?.Profile != playedProfile)
			{
				// Profil währenddessen gewechselt oder weggefallen.
				StopPlayback(clearAim: true);
				return;
			}
			var elapsed = (DateTime.UtcNow - playStartUtc).TotalSeconds;
			// Bewegung linear über die Profillänge.
			var km = UnitConverter.Current.DistanceFromMeters((double)playTotalKm * 1000) * elapsed / PlaybackDurationSeconds;
			ProfilePlot.SetAimPosition(km);
			// Ending normally keeps the aim and marker at the end, since aimPinned stays true.
			if (elapsed >= PlaybackDurationSeconds)
				StopPlayback(clearAim: false);
		}

		/// <summary>
		/// Works whether or not playback was running, which the Unloaded handler relies on.
		/// </summary>
		private void StopPlayback(bool clearAim)
		{
			if (playTimer != null)
				playTimer.Stop();
			playing = false;
			playedProfile = null;
			if (clearAim)
			{
				aimPinned = false;
				ProfilePlot.ClearAimPosition();
				TrackMap.ClearPoint();
			}
			UpdatePlayButton();
		}

		/// <summary>
		/// Leaving the view stops the timer and removes the aim and marker.
		/// </summary>
		private void ProfileView_Unloaded(object sender, RoutedEventArgs e) => StopPlayback(clearAim: true);

		private void UpdatePlayButton()
		{
			// The button label is looked up through the localization text provider under the view
			// model's PlayProfile or StopProfile key, matching the current playing state.
			var textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
			if (playing)
			{
				PlayIcon.Symbol = WpfUi.SymbolRegular.Stop24;
				PlayLabel.Text = textProvider.GetText("", nameof(ProfileViewModel), nameof(ProfileViewModel.StopProfile));
			}
			else
			{
				PlayIcon.Symbol = WpfUi.SymbolRegular.Play24;
				PlayLabel.Text = textProvider.GetText("", nameof(ProfileViewModel), nameof(ProfileViewModel.PlayProfile));
			}
		}
	}
}
