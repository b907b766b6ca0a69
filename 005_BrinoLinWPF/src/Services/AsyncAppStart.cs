/*
 * Starts the app at most once per reset by navigating to the splash screen view model, with the
 * navigation service resolved from the MvvmCross IoC container on each use. Start does not await
 * the async start, so any navigation failure is logged instead of thrown.
 */
using System;
using System.Threading.Tasks;
using BrinoLin.Core.ViewModels;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;

namespace BrinoLin.WPF.Services;

public class AsyncAppStart : IMvxAppStart
{
    private IMvxNavigationService NavigationService
        => Mvx.IoCProvider.Resolve<IMvxNavigationService>();

    public bool IsStarted { get; private set; }

    public void ResetStart()
    {
        IsStarted = false;
    }

    public void Start(object? hint = null)
    {
        _ = StartAsync(hint);
    }

    public async Task StartAsync(object? hint = null)
    {
        if (IsStarted)
            return;

        // The flag is set before the await, so a second Start during navigation returns early;
        // ResetStart clears it.
        IsStarted = true;

        try
        {
            await NavigationService.Navigate<SplashScreenViewModel>();
        }
        catch (Exception ex)
        {
            Mvx.IoCProvider.Resolve<ILogger<AsyncAppStart>>()
                .LogError(ex, "App-Start fehlgeschlagen.");
        }
    }
}
