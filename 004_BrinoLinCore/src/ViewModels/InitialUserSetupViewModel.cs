/*
 * Collects a new user's profile, shows the heart rate zones the User model derives from it, and
 * saves the user into the database named by the request. Prepare keeps the request before
 * Initialize creates a default male user. After edits, RefreshComputedFields must be called so the
 * derived values and the apply command update. Saving sets UserCreated on the shared request and
 * closes the view model, while cancelling closes it with the flag still false.
 */
using Microsoft.EntityFrameworkCore;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using MvvmCross.Navigation;
using BrinoLin.Core.Services;
using BrinoLin.Model;
using BrinoLin.Model.Services;
using BrinoLin.Selections;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrinoLin.Core.ViewModels
{
    public class InitialUserSetupViewModel : MvxViewModel<InitialUserSetupRequest>
    {
        /// <summary>
        /// Fixed choices for the sex selection, in this order.
        /// </summary>
        public List<Sex> SexValues { get; } = new List<Sex>() { Sex.Male, Sex.Female, Sex.Diverse };

        private InitialUserSetupRequest? Request;
        private User? newUser;
        private IMvxCommand? applyCalculatedMaxPulseCommand;
        private IMvxAsyncCommand? createUserCommand;
        private IMvxAsyncCommand? cancelCommand;

        protected InitialUserSetupViewModel() { }
        public InitialUserSetupViewModel(IMvxNavigationService navigationService, ImageService imageService)
        {
            NavigationService = navigationService;
            ImageService = imageService;
        }

        private IMvxNavigationService NavigationService { get; }
        public virtual ImageService ImageService { get; }

        public virtual IMvxLanguageBinder TextSource => new MvxLanguageBinder("", GetType().Name);

        /// <summary>
        /// The label includes the weight unit symbol of the current unit converter.
        /// </summary>
        public string WeightLabel => TextSource.GetText("Weight", UnitConverter.Current.WeightInputSymbol);
        public string Title => TextSource.GetText("Title");

        public override void Prepare(InitialUserSetupRequest parameter)
        {
            Request = parameter;
        }

        public override Task Initialize()
        {
            // Each initialization replaces any earlier user with a fresh one preset to Sex.Male.
            NewUser = new User() { Sex = Sex.Male };
            return base.Initialize();
        }

        public User? NewUser { get => newUser; set => SetProperty(ref newUser, value); }

        # region ComputedProperties

        public int? MaxPulseCalculated => NewUser?.MaxPulseCalculated;
        public int? PulsErholungUnten => NewUser?.PulsErholungUnten;
        public int? PulsErholungOben => NewUser?.PulsErholungOben;
        public int? PulsLeichtUnten => NewUser?.PulsLeichtUnten;
        public int? PulsLeichtOben => NewUser?.PulsLeichtOben;
        public int? PulsMittelUnten => NewUser?.PulsMittelUnten;
        public int? PulsMittelOben => NewUser?.PulsMittelOben;
        public int? PulsHartUnten => NewUser?.PulsHartUnten;
        public int? PulsHartOben => NewUser?.PulsHartOben;
        public int? PulsMaximumUnten => NewUser?.PulsMaximumUnten;
        public int? PulsMaximumOben => NewUser?.PulsMaximumOben;
        /// <summary>
        /// Null when no calculated maximum exists; otherwise the localized Calculated text with the
        /// value inserted by string.Format.
        /// </summary>
        public string? MaxPulseCalculatedText => NewUser?.MaxPulseCalculated is { } maxPulse ? string.Format(TextSource.GetText("Calculated"), maxPulse) : null;

        /// <summary>
        /// The properties above only read NewUser, so nothing notifies the view when its fields
        /// change; this raises all of them and re-evaluates whether the calculated pulse can be
        /// applied.
        /// </summary>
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

        public IMvxCommand ApplyCalculatedMaxPulseCommand => applyCalculatedMaxPulseCommand ??= new MvxCommand(ApplyCalculatedMaxPulse, CanApplyCalculatedMaxPulse);

        private void ApplyCalculatedMaxPulse()
        {
            // Does nothing without a user or a calculated value.
            if (NewUser?.MaxPulseCalculated is not int maxPulse) return;
            NewUser.MaxPulse = maxPulse;
            // Erzwinge Refresh der UI dieses Viewmodels.
            var user = NewUser;
            // SetProperty raises only when the reference changes, so assigning the same user would
            // notify nothing; passing through null raises two changes and makes bindings reread
            // the user's fields.
            NewUser = null;
            NewUser = user;
        }

        #endregion

        /// <summary>
        /// Enabled only once a non-blank UserID is entered.
        /// </summary>
        public IMvxAsyncCommand CreateUserCommand => createUserCommand ??= new MvxAsyncCommand(CreateUserAsync, () => !string.IsNullOrWhiteSpace(NewUser?.UserID));

        private async Task CreateUserAsync()
        {
            // Opens a context of its own on the request's path and disposes it when the method
            // ends.
            using var ctx = new EcContext(Request.DatabasePath);
            ctx.Add(NewUser);
            await ctx.SaveChangesAsync();

            // Set only after the save succeeded, so the caller sees true only for a stored user.
            Request.UserCreated = true;
            await NavigationService.Close(this);
        }

        public IMvxAsyncCommand CancelCommand => cancelCommand ??= new MvxAsyncCommand(CancelAsync);
        private async Task CancelAsync()
        {
            await NavigationService.Close(this);
        }
        /// <summary>
        /// Consulted again only when RefreshComputedFields raises CanExecuteChanged.
        /// </summary>
        private bool CanApplyCalculatedMaxPulse() => NewUser is null ? false : NewUser.MaxPulseCalculated is not null;
    }
}
