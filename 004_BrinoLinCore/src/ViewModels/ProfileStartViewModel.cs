/*
 * Runs a dialog in which the user picks where along a stored profile a session starts.
 * ChooseStartDistanceAsync builds a ProfileStartRequest and navigates to ProfileStartViewModel.
 * The view model receives the request in Prepare, loads the profile in Initialize and shows it on
 * a plot. The start distance is held in meters and can be typed in the user's unit or taken from a
 * plot axis position, and both routes pass through SetStartDistance for clamping. Start, Cancel or
 * the view disappearing write the outcome back into that same request object, which the extension
 * method then reads.
 */
using BrinoLin.Core.Model;
using BrinoLin.Core.Services;
using BrinoLin.Model;
using BrinoLin.Model.Services;
using Microsoft.EntityFrameworkCore;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;

namespace BrinoLin.Core.ViewModels
{
	public class ProfileStartViewModel : MvxViewModel<ProfileStartRequest>
	{
		private ProfileStartRequest Request;
		private IMvxNavigationService NavigationService { get; }
		private EcContext Context { get; }
		public virtual ImageService ImageService { get; }
		/// <summary>
		/// A new binder is created on each access, keyed by this class's name, so every label below
		/// looks up its text under this view model's name.
		/// </summary>
		public virtual IMvxLanguageBinder TextSource => new MvxLanguageBinder("", GetType().Name);

		public string WindowTitle => TextSource.GetText(nameof(WindowTitle));
		public string HeadingLabel => TextSource.GetText(nameof(HeadingLabel));
		public string LengthLabel => TextSource.GetText(nameof(LengthLabel));
		public string HintLabel => TextSource.GetText(nameof(HintLabel));
		/// <summary>
		/// The distance unit symbol is passed as a format argument so the radio text can name the
		/// user's unit.
		/// </summary>
		public string StartAtZeroRadio => TextSource.GetText(nameof(StartAtZeroRadio), UnitConverter.Current.DistanceSymbol);
		public string StartAtDistanceRadio => TextSource.GetText(nameof(StartAtDistanceRadio));
		public string DistanceUnitLabel => UnitConverter.Current.DistanceSymbol;
		public string StartLabel => TextSource.GetText("Start");
		public string AbortLabel => TextSource.GetText("Abort");

		public Profile SelectedProfile { get; private set; }

		private ErgometerDataPlotControl PlotControl { get; }

		private PlotModel model;
		public PlotModel Model
		{
			get => model;
			set => SetProperty(ref model, value);
		}

		private string headingText;
		public string HeadingText
		{
			get => headingText;
			private set => SetProperty(ref headingText, value);
		}

		private string lengthInfoText;
		public string LengthInfoText
		{
			get => lengthInfoText;
			private set => SetProperty(ref lengthInfoText, value);
		}

		private bool startAtZero = true;
		public bool StartAtZero
		{
			get => startAtZero;
			set => SetProperty(ref startAtZero, value);
		}

		private decimal startDistanceMeters;
		public decimal StartDistanceMeters
		{
			get => startDistanceMeters;
			private set => SetProperty(ref startDistanceMeters, value);
		}

		/// <summary>
		/// Shows StartDistanceMeters in the display unit, rounded to four decimals, and gives null
		/// instead of zero, so an empty field means starting at the beginning. The setter ignores
		/// null and negative input and stores meters rounded to three decimals.
		/// </summary>
		public decimal? StartDistanceValue
		{
			get => StartDistanceMeters > 0 ? (decimal)Math.Round(UnitConverter.Current.DistanceFromMeters((double)StartDistanceMeters), 4) : null;
			set
			{
				if (!value.HasValue || value.Value < 0)
				{
					return;
				}
				SetStartDistance(Math.Round((decimal)UnitConverter.Current.DistanceToMeters((double)value.Value), 3));
			}
		}

		public void SetStartDistanceFromAxis(double distance)
		{
			if (double.IsNaN(distance) || distance < 0)
			{
				return;
			}
			// Snaps to the nearest 10 meters. For example, 1234 m becomes 123.4, rounds to 123 and
			// is stored as 1230, while 1235 m becomes 123.5, rounds away from zero to 124 and is
			// stored as 1240.
			var meters = Math.Round((decimal)UnitConverter.Current.DistanceToMeters(distance) / 10m, MidpointRounding.AwayFromZero) * 10m;
			SetStartDistance(meters);
		}

		private void SetStartDistance(decimal meters)
		{
			var length = SelectedProfile?.Length ?? 0;
			// Clamps to the range 0 to Length, so 6200 m on a 5000 m profile becomes 5000. With no
			// profile or a zero length, only the lower bound applies.
			meters = length > 0 ? Math.Min(Math.Max(meters, 0), length) : Math.Max(meters, 0);
			StartDistanceMeters = meters;
			// Keeps the radio choice in step with the value: a positive distance selects the
			// start-at-distance option, and zero selects start at zero.
			StartAtZero = meters <= 0;
			// StartDistanceValue is computed, so its change must be raised by hand for bound
			// fields to refresh.
			RaisePropertyChanged(nameof(StartDistanceValue));
		}

		/// <summary>
		/// Set by Start and Cancel so that ViewDisappearing can tell an explicit choice from the
		/// window simply being closed.
		/// </summary>
		private bool choiceMade;

		protected ProfileStartViewModel()
		{
		}

		public ProfileStartViewModel(IMvxNavigationService navigationService, EcContext context, BrinoLinApplication app, ImageService imageService)
		{
			NavigationService = navigationService;
			Context = context;
			ImageService = imageService;
			PlotControl = new ErgometerDataPlotControl(app.Skin, app.ConnectedUser, true, true, 1d, LiveMetrics.All);
			Model = PlotControl.Model;
		}

		public override void Prepare(ProfileStartRequest parameter)
		{
			Request = parameter;
		}

		public override async System.Threading.Tasks.Task Initialize()
		{
			// FirstAsync throws when no profile has the requested Id, so Initialize fails instead
			// of showing an empty dialog.
			SelectedProfile = await Context.Profile.FirstAsync(x => x.Id == Request.ProfileId);
			HeadingText = TextSource.GetText(nameof(HeadingLabel), SelectedProfile.Name);
			LengthInfoText = TextSource.GetText(nameof(LengthLabel),
				UnitConverter.Current.DistanceFromMeters((double)SelectedProfile.Length).ToString("#0.##", System.Globalization.CultureInfo.CurrentCulture),
				UnitConverter.Current.DistanceSymbol);
			PlotControl.ShowProfile(SelectedProfile);
			PlotControl.Zoom();
			// A preset start is applied only after SelectedProfile is loaded, so clamping uses the
			// real profile length.
			if (Request.InitialStartDistanceMeters > 0)
			{
				SetStartDistance(Request.InitialStartDistanceMeters);
			}
			await RaisePropertyChanged(nameof(StartDistanceMeters));
		}

		private IMvxAsyncCommand startCommand;
		public IMvxAsyncCommand StartCommand => startCommand ?? (startCommand = new MvxAsyncCommand(StartAsync));

		private async System.Threading.Tasks.Task StartAsync()
		{
			choiceMade = true;
			// When start at zero is selected, any entered distance is discarded and zero is
			// reported.
			Request.StartDistanceMeters = StartAtZero ? 0 : StartDistanceMeters;
			await NavigationService.Close(this);
		}

		private IMvxAsyncCommand cancelCommand;
		public IMvxAsyncCommand CancelCommand => cancelCommand ?? (cancelCommand = new MvxAsyncCommand(CancelAsync));

		private async System.Threading.Tasks.Task CancelAsync()
		{
			choiceMade = true;
			Request.Cancelled = true;
			await NavigationService.Close(this);
		}

		public override void ViewDisappearing()
		{
			// Closing the window without Start or Cancel counts as cancelling.
			if (!choiceMade)
			{
				Request.Cancelled = true;
			}
		}
	}

	/// <summary>Parameter/result carrier for the profile start-distance dialog.</summary>
	public class ProfileStartRequest
	{
		public int ProfileId { get; set; }
		public decimal InitialStartDistanceMeters { get; set; }
		public decimal StartDistanceMeters { get; set; }
		public bool Cancelled { get; set; }
	}

	public static class ProfileStartNavigation
	{
		/// <summary>Navigates to the profile start dialog; returns the chosen start distance (null when cancelled).</summary>
		public static async System.Threading.Tasks.Task<decimal?> ChooseStartDistanceAsync(this IMvxNavigationService navigation, int profileId, decimal initialStartDistanceMeters = 0)
		{
			// The same request instance is handed to the view model, which writes
			// StartDistanceMeters and Cancelled into it, and those fields are read once Navigate
			// returns.
			var request = new ProfileStartRequest() { ProfileId = profileId, InitialStartDistanceMeters = initialStartDistanceMeters };
			await navigation.Navigate<ProfileStartViewModel, ProfileStartRequest>(request);
			return request.Cancelled ? null : (decimal?)request.StartDistanceMeters;
		}
	}
}
