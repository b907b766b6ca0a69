// Stands in for MvvmCross: view models, property change, the application and its start.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using MvvmCross.Logging;
using MvvmCross.Navigation;

namespace MvvmCross.ViewModels;

/// <summary>Raises PropertyChanged at once on the calling thread (there is no UI thread here).</summary>
public abstract class MvxNotifyPropertyChanged : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = "")
    {
        if (EqualityComparer<T>.Default.Equals(storage, value))
        {
            return false;
        }
        storage = value;
        RaisePropertyChanged(propertyName);
        return true;
    }

    public Task RaisePropertyChanged([CallerMemberName] string whichProperty = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(whichProperty));
        return Task.CompletedTask;
    }

    public Task RaisePropertyChanged<T>(Expression<Func<T>> property)
        => RaisePropertyChanged(((MemberExpression)property.Body).Member.Name);
}

public interface IMvxViewModel
{
    Task Initialize();
    void ViewAppeared();
    void ViewDisappearing();
}

public interface IMvxViewModel<in TParameter> : IMvxViewModel
{
    void Prepare(TParameter parameter);
}

public abstract class MvxViewModel : MvxNotifyPropertyChanged, IMvxViewModel
{
    public virtual Task Initialize() => Task.CompletedTask;

    public virtual void ViewAppeared()
    {
    }

    public virtual void ViewDisappearing()
    {
    }
}

public abstract class MvxViewModel<TParameter> : MvxViewModel, IMvxViewModel<TParameter>
{
    public abstract void Prepare(TParameter parameter);
}

/// <summary>Presentation hints handed to a navigation; this stand-in's navigation takes none.</summary>
public interface IMvxBundle
{
}

public interface IMvxAppStart
{
    void Start(object? hint = null);
    bool IsStarted { get; }
    void ResetStart();
}

/// <summary>The app start that RegisterAppStart registers: it navigates to the first view model.</summary>
public class MvxAppStart<TViewModel> : IMvxAppStart where TViewModel : class, IMvxViewModel
{
    public bool IsStarted { get; private set; }

    /// <summary>
    /// The hint is ignored in this stub, whereas MvvmCross's app start hands it on to the
    /// application's startup.
    /// </summary>
    public void Start(object? hint = null)
    {
        if (IsStarted)
        {
            return;
        }
        IsStarted = true;
        _ = NavigateAsync();
    }

    private static async Task NavigateAsync()
    {
        try
        {
            await Mvx.IoCProvider!.Resolve<IMvxNavigationService>().Navigate<TViewModel>();
        }
        catch (Exception e)
        {
            MvxLogHost.Default?.LogError(e, "App start failed");
        }
    }

    public void ResetStart() => IsStarted = false;
}

public abstract class MvxApplication : IMvxApplication
{
    public virtual void Initialize()
    {
    }

    protected void RegisterAppStart<TViewModel>() where TViewModel : class, IMvxViewModel
        => Mvx.IoCProvider!.RegisterSingleton<IMvxAppStart>(new MvxAppStart<TViewModel>());
}
