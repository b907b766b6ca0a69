// Stands in for MvvmCross: what a platform's setup, its view presenter and the navigation hand
// each other (the WPF platform stand-in in stubs/MvvmCross.Platforms.Wpf builds on it).
using MvvmCross.ViewModels;

namespace MvvmCross.ViewModels
{
    public interface IMvxApplication
    {
        void Initialize();
    }

    /// <summary>A view model to be shown; the navigation has already built and initialized it.</summary>
    public class MvxViewModelRequest(IMvxViewModel viewModelInstance)
    {
        public IMvxViewModel ViewModelInstance { get; } = viewModelInstance;
        public Type ViewModelType => ViewModelInstance.GetType();
    }

    public abstract class MvxPresentationHint
    {
    }
}

namespace MvvmCross.Presenters.Hints
{
    public class MvxClosePresentationHint(IMvxViewModel viewModelToClose) : MvxPresentationHint
    {
        public IMvxViewModel ViewModelToClose { get; } = viewModelToClose;
    }
}

namespace MvvmCross.Views
{
    /// <summary>
    /// Shows a view model's view and closes it; a platform that has views registers one, and the
    /// navigation calls it when a view model is shown and when it is closed.
    /// </summary>
    public interface IMvxViewDispatcher
    {
        Task<bool> ShowViewModel(MvxViewModelRequest request);
        Task<bool> ChangePresentation(MvxPresentationHint hint);
    }
}

namespace MvvmCross.Core
{
    public static class MvxSetupExtensions
    {
        /// <summary>The setup class that the platform's application builds when it starts.</summary>
        public static Type? RegisteredSetupType { get; private set; }

        public static void RegisterSetupType<TMvxSetup>(this object platformApplication) where TMvxSetup : class, new()
            => RegisteredSetupType = typeof(TMvxSetup);
    }
}
