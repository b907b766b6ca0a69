// Stands in for the MvvmCross WPF platform: the presenter that builds the view for a view model
// and shows it, as a window of its own or as the content of the root (the main window).
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using MvvmCross.Navigation;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.Presenters.Hints;
using MvvmCross.ViewModels;

namespace MvvmCross.Platforms.Wpf.Presenters.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MvxWindowPresentationAttribute : Attribute
    {
        /// <summary>Shown with ShowDialog instead of Show.</summary>
        public bool Modal { get; set; }
    }
}

namespace MvvmCross.Platforms.Wpf.Presenters
{
    public interface IMvxWpfViewPresenter
    {
        Task<bool> Show(MvxViewModelRequest request);
        Task<bool> ChangePresentation(MvxPresentationHint hint);
    }

    public class MvxWpfViewPresenter(ContentControl root) : IMvxWpfViewPresenter
    {
        private readonly List<Window> windows = [];

        /// <summary>
        /// The view of a view model is the class of the program named like it without "Model"
        /// (HomeViewModel: HomeView). Without one, nothing is shown and false comes back.
        /// </summary>
        public virtual async Task<bool> Show(MvxViewModelRequest request)
        {
            var viewName = request.ViewModelType.Name.EndsWith("Model") ? request.ViewModelType.Name[..^5] : request.ViewModelType.Name;
            var viewType = Assembly.GetEntryAssembly()?.GetTypes()
                .FirstOrDefault(t => t.Name == viewName && typeof(FrameworkElement).IsAssignableFrom(t) && typeof(IMvxWpfView).IsAssignableFrom(t));
            if (viewType == null)
            {
                return false;
            }
            var view = (FrameworkElement)Activator.CreateInstance(viewType)!;
            ((IMvxWpfView)view).ViewModel = request.ViewModelInstance;
            if (view is Window)
            {
                return await ShowWindow(view, viewType.GetCustomAttribute<MvxWindowPresentationAttribute>() ?? new(), request);
            }
            root.Content = view;
            return true;
        }

        /// <summary>A window closed by the user closes its view model too.</summary>
        protected virtual Task<bool> ShowWindow(FrameworkElement element, MvxWindowPresentationAttribute attribute, MvxViewModelRequest request)
        {
            var window = (Window)element;
            windows.Add(window);
            window.Closed += (_, _) =>
            {
                if (windows.Remove(window))
                {
                    Mvx.IoCProvider!.Resolve<IMvxNavigationService>().Close(request.ViewModelInstance);
                }
            };
            if (attribute.Modal)
            {
                window.ShowDialog();
            }
            else
            {
                window.Show();
            }
            return Task.FromResult(true);
        }

        /// <summary>A close hint closes the view model's window, or takes its view out of the root.</summary>
        public virtual Task<bool> ChangePresentation(MvxPresentationHint hint)
        {
            if (hint is not MvxClosePresentationHint close)
            {
                return Task.FromResult(false);
            }
            var window = windows.FirstOrDefault(w => ((IMvxWpfView)w).ViewModel == close.ViewModelToClose);
            if (window != null)
            {
                windows.Remove(window);
                window.Close();
                return Task.FromResult(true);
            }
            if (root.Content is IMvxWpfView view && view.ViewModel == close.ViewModelToClose)
            {
                root.Content = null;
                return Task.FromResult(true);
            }
            return Task.FromResult(false);
        }
    }
}
