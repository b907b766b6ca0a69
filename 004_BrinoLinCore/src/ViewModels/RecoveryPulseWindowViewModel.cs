/*
 * Records the heart rate over a 60-second window after pedalling stops and turns the first and
 * last recorded pulses into a fitness note. Prepare stores the request, and Initialize seeds the
 * pulse list with the starting pulse, subscribes to the data sender and starts a 100 ms display
 * timer. Each data event (about once a second) adds to the measured time, rebases the display
 * clock and appends at most one pulse per rounded second, while the timer counts down between
 * events. Resumed cadence closes the window early, completion stores the list in Request.Result,
 * and ViewDisappearing unsubscribes, stops the timer and invokes Closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using BrinoLin.Core.Model;
using BrinoLin.Core.Services;
using BrinoLin.Model;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;

namespace BrinoLin.Core.ViewModels;

/// <summary>
/// Nimmt nach dem Pedalstop den Erholungspuls ueber eine Minute auf und
/// berechnet daraus eine Fitness-Note.
/// </summary>
public class RecoveryPulseWindowViewModel : MvxViewModel<RecoveryPulseRequest>
{
    private const int MeasuringSeconds = 60;
    private static readonly TimeSpan MeasuringDuration = TimeSpan.FromSeconds(MeasuringSeconds);
    /// <summary>
    /// Monotonic clock started at construction; it only supplies the offsets the display
    /// interpolation uses, while measured time comes from DateTime.Now deltas between events.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();

    // Der Puls-Event (DataSender) liefert nur ~1 Hz. Die Anzeige tickt deshalb
    // flüssig und interpoliert vom zuletzt gemessenen Pulswert aus.
    private const double DisplayClockIntervalMs = 100;
    /// <summary>
    /// Example: if the last value rebased the display at 10 s and no event follows for 3 s, the
    /// countdown runs ahead only to 11.5 s and then holds.
    /// </summary>
    private const double DisplayClockMaxAheadMs = 1500; // max. Vorgriff bei überfälligem Wert

    private RecoveryPulseRequest Request;
    /// <summary>
    /// Set in Initialize, so the first event's delta also covers the wait between Initialize and
    /// that event.
    /// </summary>
    private DateTime lastTick;
    /// <summary>
    /// Sum of the deltas of events that carried a valid pulse; the delta of a pulse-lost event is
    /// consumed but not added, so that time is left out.
    /// </summary>
    private TimeSpan measured;
    private List<RecoveryPulse> recoveryPulseList;

    // Display-Clock state.
    private System.Timers.Timer displayClockTimer;
    private TimeSpan displayBase;
    private double displayBaseMs;
    private bool displayClockRunning;
    /// <summary>
    /// Starts at the full 60 and is only ever lowered by SetRemainingSeconds.
    /// </summary>
    private int displayedSecondsLeft = MeasuringSeconds;

    protected RecoveryPulseWindowViewModel()
    {
    }

    public RecoveryPulseWindowViewModel(
        IMvxNavigationService navigationService,
        ImageService imageService)
    {
        NavigationService = navigationService;
        ImageService = imageService;
    }

    private IMvxNavigationService NavigationService { get; }

    public virtual ImageService ImageService { get; }

    public virtual IMvxLanguageBinder TextSource => new MvxLanguageBinder("", GetType().Name);

    public string Title => TextSource.GetText("Title");

    private IMvxAsyncCommand closeCommand;
    private int startingPulse;
    private bool pulseLost;
    private int currentPulse;
    private string timeRemainingText;
    private int pulseDiff;
    private double? fitnessNoteValue;
    private bool finished;

    public override void Prepare(RecoveryPulseRequest parameter)
    {
        Request = parameter;
    }

    public async override Task Initialize()
    {
        lastTick = DateTime.Now;
        recoveryPulseList = new List<RecoveryPulse>
        {
            new RecoveryPulse { Time = 0, Pulse = Request.StartingPulse }
        };

        StartingPulse = Request.StartingPulse;
        CurrentPulse = Request.StartingPulse;
        // Shows "1:00" until the first countdown update arrives.
        TimeRemainingText = TimeSpan.FromSeconds(MeasuringSeconds).ToString("m\\:ss");

        // Removed again in both CloseAsync and ViewDisappearing; removing a handler that is
        // already gone has no effect.
        Request.DataSender.SendingData += DataSender_SendingData;

        // Flüssige "verstrichene Zeit"-Anzeige; eigen weil der Puls nur einmal pro Sekunde tickt.
        // Der Callback marshallt zum UI-Thread und interpoliert vom letzten gemessenen Puls.
        displayClockTimer = new System.Timers.Timer { Interval = DisplayClockIntervalMs, AutoReset = true };
        // Elapsed fires on a thread-pool thread, so each tick is marshalled to the main thread
        // before it touches bound properties.
        displayClockTimer.Elapsed += (_, _) => Mvx.IoCProvider.Resolve<IMvxMainThreadAsyncDispatcher>()
            .ExecuteOnMainThreadAsync(UpdateDisplayClock);
        displayClockTimer.Start();

        await base.Initialize();
    }

    public override void ViewDisappearing()
    {
        Request.DataSender.SendingData -= DataSender_SendingData;
        displayClockTimer?.Stop();
        // Lets the caller react once the window goes away and read Result or CadenceResumed from
        // the request.
        Request.Closed?.Invoke();

        base.ViewDisappearing();
    }

    private async void DataSender_SendingData(ErgometerData data)
    {
        if (Finished)
        {
            // Fenster steht schon auf dem Endzustand; kein Mehrfach-Ende mehr.
            return;
        }

        // Any positive cadence ends the measurement at once, even partway through, and leaves
        // Result unset.
        if (data.Cadence > 0)
        {
            // Der Benutzer hat den Pedalstop verworfen und tritt weiter: Messung abbrechen.
            Request.CadenceResumed = true;
            await CloseAsync();
            return;
        }

        DateTime now = DateTime.Now;
        TimeSpan delta = now - lastTick;
        lastTick = now;

        // Freezes the countdown while the pulse is lost; lastTick has already moved on, so the
        // missing time is not counted later.
        PulseLost = data.PulseLost;
        if (data.PulseLost)
        {
            displayClockRunning = false;
            return;
        }

        measured += delta;
        // Rounds to the nearest second for the list key: 1.4 s gives 1 and 1.6 s gives 2.
        int elapsed = (int)Math.Round(measured.TotalSeconds);
        bool finished = measured >= MeasuringDuration;

        CurrentPulse = data.Pulse;

        // Anzeige-Uhr auf den Zeitpunkt dieses neuen Pulswerts rebasen.
        displayBase = measured;
        displayBaseMs = clock.Elapsed.TotalMilliseconds;
        displayClockRunning = !finished;
        // Example: measured 59.2 s gives SecondsLeft = ceil(0.8) = 1, shown as "0:01".
        SetRemainingSeconds(finished ? 0 : SecondsLeft(measured));

        // Keeps one entry per rounded second: if events at 3.4 s and 3.45 s both round to 3, only
        // the first is stored.
        if (recoveryPulseList[recoveryPulseList.Count - 1].Time != elapsed)
        {
            recoveryPulseList.Add(new RecoveryPulse { Time = elapsed, Pulse = data.Pulse });
        }

        if (finished)
        {
            // Uses the first entry, which is always the starting pulse from the request, and the
            // most recently stored entry as the end value.
            int maxPulse = recoveryPulseList[0].Pulse;
            int endPulse = recoveryPulseList[recoveryPulseList.Count - 1].Pulse;
            FitnessNoteValue = RecoveryPulse.FitnessNote(maxPulse, endPulse);
            PulseDiff = maxPulse - endPulse;
            Finished = true;
            // Hands the complete list, including the starting entry at time 0, back to the caller.
            Request.Result = recoveryPulseList;
        }
    }

    /// <summary>
    /// Rounds up so the display shows 1 until the full minute is reached and never drops below 0.
    /// </summary>
    private static int SecondsLeft(TimeSpan elapsed) =>
        Math.Max(0, (int)Math.Ceiling(MeasuringSeconds - elapsed.TotalSeconds));

    // Setze TimeRemainingText nur auf einen kleineren Wert (nie hoch)
    private void SetRemainingSeconds(int secondsLeft)
    {
        // A late event can rebase to a point behind the interpolated time, which would raise the
        // value; such increases are ignored so the countdown never jumps back.
        if (secondsLeft > displayedSecondsLeft)
        {
            return; // nie hochzählen
        }

        displayedSecondsLeft = secondsLeft;
        TimeRemainingText = TimeSpan.FromSeconds(secondsLeft).ToString("m\\:ss");
    }

    // @ Main-Thread
    private void UpdateDisplayClock()
    {
        if (!displayClockRunning)
        {
            return;
        }

        // Vorgriff deckeln, falls der nächste Pulswert ausbleibt.
        double ahead = Math.Min(clock.Elapsed.TotalMilliseconds - displayBaseMs, DisplayClockMaxAheadMs);
        SetRemainingSeconds(SecondsLeft(displayBase + TimeSpan.FromMilliseconds(ahead)));
    }

    public IMvxAsyncCommand CloseCommand => closeCommand
        ?? (closeCommand = new MvxAsyncCommand(CloseAsync));

    private async Task CloseAsync()
    {
        Request.DataSender.SendingData -= DataSender_SendingData;
        displayClockTimer?.Stop();
        await NavigationService.Close(this);
    }

    public int StartingPulse
    {
        get { return startingPulse; }
        private set { SetProperty(ref startingPulse, value); }
    }

    public bool PulseLost
    {
        get { return pulseLost; }
        private set { SetProperty(ref pulseLost, value); }
    }

    public int CurrentPulse
    {
        get { return currentPulse; }
        private set { SetProperty(ref currentPulse, value); }
    }

    public string TimeRemainingText
    {
        get { return timeRemainingText; }
        private set { SetProperty(ref timeRemainingText, value); }
    }

    public int PulseDiff
    {
        get { return pulseDiff; }
        private set { SetProperty(ref pulseDiff, value); }
    }

    public double? FitnessNoteValue
    {
        get { return fitnessNoteValue; }
        private set { SetProperty(ref fitnessNoteValue, value); }
    }

    public bool Finished
    {
        get { return finished; }
        private set
        {
            // SetProperty returns true only on an actual change, so ShowCancelButton is notified
            // only then.
            if (SetProperty(ref finished, value))
            {
                RaisePropertyChanged(nameof(ShowCancelButton));
            }
        }
    }

    public bool ShowCancelButton => !Finished;
}

/// <summary>
/// Carries the data source and starting pulse into the window and carries the pulse list, the
/// cadence flag and the close callback back out to the caller.
/// </summary>
public class RecoveryPulseRequest
{
    public RecoveryPulseRequest(DataSender dataSender, int startingPulse)
    {
        DataSender = dataSender;
        StartingPulse = startingPulse;
    }

    public DataSender DataSender { get; }

    public int StartingPulse { get; }

    public List<RecoveryPulse> Result { get; set; }

    public bool CadenceResumed { get; set; }

    public Action Closed { get; set; }
}
