using BrinoLin.Core.Services;
using MvvmCross.Base;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoLin.Core.ViewModels
{
    /// <summary>
    /// Modal window that runs a device test off the UI thread and shows its progress.
    /// While the test is running the button reads "Abort" (abandons the test); once the test has succeeded
    /// it flips to the Ok icon and reads "Ok". The window stays open until the user closes it, so the
    /// result can be read.
    /// </summary>
    public class TestRunningViewModel : MvxViewModel<TestRunningRequest>
    {
        protected TestRunningViewModel()
        {
        }

        public TestRunningViewModel(IMvxNavigationService navigationService, ImageService imageService,
            IMvxMainThreadAsyncDispatcher mainThreadDispatcher)
        {
            NavigationService = navigationService;
            ImageService = imageService;
            MainThreadDispatcher = mainThreadDispatcher;
        }

        private IMvxNavigationService NavigationService { get; }
        private IMvxMainThreadAsyncDispatcher MainThreadDispatcher { get; }
        public virtual ImageService ImageService { get; }
        public virtual IMvxLanguageBinder TextSource => new MvxLanguageBinder("", GetType().Name);

        private TestRunningRequest Request { get; set; }
        private CancellationTokenSource cancellationTokenSource;
        private Task testTask;
        private bool choiceMade;
        private IMvxAsyncCommand abortCommand;
        private string statusText;
        private bool testSucceeded;

        public string WindowTitle
        {
            get { return Request?.Title; }
        }

        public string HeadingText
        {
            get { return Request?.Heading; }
        }

        private bool TestFinished { get; set; }

        public override void Prepare(TestRunningRequest parameter)
        {
            Request = parameter;
        }

        /// <summary>
        /// Progress must be created here on the UI thread, because it captures the current
        /// synchronization context for its callbacks.
        /// </summary>
        public override Task Initialize()
        {
            // Run the test off the UI thread so the window stays responsive; progress is marshalled back
            // through an IProgress<string>.
            cancellationTokenSource = new CancellationTokenSource();
            Progress<string> progress = new Progress<string>(text => StatusText = text);
            // Not awaited, so Initialize returns at once. The task is kept so AbortAsync can wait
            // for it.
            testTask = RunTestAsync(progress, cancellationTokenSource.Token);

            return base.Initialize();
        }

        private async Task RunTestAsync(IProgress<string> progress, CancellationToken cancellationToken)
        {
            try
            {
                try
                {
                    // Request.Test must be set. Exceptions other than cancellation stay in
                    // testTask and are observed only when AbortAsync awaits it.
                    await Request.Test(progress, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // aborted by the user - the dialog is already closing
                }
            }
            finally
            {
                // Set on every outcome, including failure, so a later close is not flagged as a
                // cancellation.
                TestFinished = true;

                // Flip the button now, while the dialog is still up.
                await MainThreadDispatcher.ExecuteOnMainThreadAsync(() => TestSucceeded = Request.Succeeded);
            }
        }

        public override void ViewDisappearing()
        {
            // closed by other means (owner closed): make sure a still-running test stops,
            // and flag it as cancelled unless the user finished it with a decision.
            cancellationTokenSource?.Cancel();
            // Cancelled is set only when neither an Abort/Ok click nor test completion has
            // happened.
            if (!choiceMade && !TestFinished)
            {
                Request.Cancelled = true;
            }
        }

        public IMvxAsyncCommand AbortCommand => abortCommand
                                                ?? (abortCommand = new MvxAsyncCommand(AbortAsync));

        private async Task AbortAsync()
        {
            // Read before choiceMade is set, so a click after completion closes the window without
            // cancelling.
            bool finished = TestFinished;
            choiceMade = true;

            // abort only matters while the test is still running - once it has finished the button
            // just closes the window
            if (!finished)
            {
                Request.Cancelled = true;
                cancellationTokenSource?.Cancel();

                // wait for the worker to stop so it cannot keep streaming into the closed window
                try
                {
                    await testTask;
                }
                catch
                {
                    // already handled / not of interest
                }
            }

            await NavigationService.Close(this);
        }

        public string StatusText
        {
            get => statusText;
            set => SetProperty(ref statusText, value);
        }

        // True once the test completed successfully; switches the button label and icon.
        public bool TestSucceeded
        {
            get => testSucceeded;
            private set
            {
                // SetProperty returns true only on a real change, so the label and icon are raised
                // only then.
                if (SetProperty(ref testSucceeded, value))
                {
                    RaisePropertyChanged(nameof(ButtonLabel));
                    RaisePropertyChanged(nameof(ButtonIcon));
                }
            }
        }

        public string ButtonLabel => TestSucceeded ? TextSource.GetText("Ok") : TextSource.GetText("Abort");

        public byte[] ButtonIcon => TestSucceeded ? ImageService.Ok : ImageService.Cancel;
    }
}
