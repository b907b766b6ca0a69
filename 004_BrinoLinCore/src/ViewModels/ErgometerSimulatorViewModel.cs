/*
 * Simulates an ergometer by pushing cadence, power and pulse readings to a DataSender once per
 * second. Prepare stores the sender and Initialize sets the starting values and starts the timer,
 * so Prepare must run first. Each timer tick is marshalled to the main thread, where the bound
 * properties are read and random jitter is added to cadence and pulse.
 */
using System;
using System.Threading.Tasks;
using BrinoLin.Core.Services;
using MvvmCross.ViewModels;
using MvvmCross.Localization;
using MvvmCross.Base;

namespace BrinoLin.Core.ViewModels;

public class ErgometerSimulatorViewModel : MvxViewModel<DataSender>
{
    private System.Timers.Timer? Timer;
    private DataSender? Sender;

    public int PowerMin { get; set; } = 25;
    public int PowerMax { get; set; } = 400;
    public int PowerStep { get; set; } = 5;

    public ErgometerSimulatorViewModel(IMvxMainThreadAsyncDispatcher mainThreadDispatcher)
    {
        MainThreadDispatcher = mainThreadDispatcher;
    }

    private IMvxMainThreadAsyncDispatcher MainThreadDispatcher { get; }

    /// <summary>
    /// Seeds the bound values and starts the one-second timer, which keeps firing until Stop is
    /// called.
    /// </summary>
    public override Task Initialize()
    {
        Power = 100; // default power on startup
        Pulse = 80; // default pulse on startup
        Cadence = 70; // default cadence on startup

        CadenceVariance = 3;
        PulseVariance = 3;

        Timer = new System.Timers.Timer {Interval = 1000};
        Timer.Elapsed += new System.Timers.ElapsedEventHandler(Timer_Elapsed);
        Timer.Start();
        return base.Initialize();
    }

    /// <summary>
    /// Only halts ticks; the Elapsed handler stays attached, so restarting the timer would resume
    /// sending.
    /// </summary>
    public void Stop()
    {
        if (Timer is not null) 
            Timer.Stop();
    }

    private void Timer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        MainThreadDispatcher.ExecuteOnMainThreadAsync(() =>
            {
                // random.Next(n) yields 0 to n-1, so with cadence 70 and variance 3 the value sent
                // is 70, 71 or 72. A cadence of 0 stays exactly 0, and a negative variance makes
                // Next throw.
                int cad = (Cadence > 0) ? Cadence + random.Next(CadenceVariance) : 0;
                int pow = Power;
                // Pulse gets the same upward-only jitter: 80 with variance 3 sends 80 to 82, while
                // power is sent unchanged.
                int pul = Pulse + random.Next(PulseVariance);

                Sender!.SendData(cad, pow, pul);
            }, true
        );
    }

    private readonly Random random = new();
    public virtual IMvxLanguageBinder TextSource => new MvxLanguageBinder("", GetType().Name);

    public int Cadence { get => cadence; set => SetProperty(ref cadence, value); }
    public int Power { get => power; set => SetProperty(ref power, value); }
    /// <summary>
    /// Derived rather than stored, so with the default step of 5 the large step is 25 and it
    /// follows any change to PowerStep.
    /// </summary>
    public int PowerLargeStep { get => PowerStep * 5; }
    public int Pulse { get => pulse; set => SetProperty(ref pulse, value); }

    public int CadenceVariance { get => cadenceVariance; set => SetProperty(ref cadenceVariance, value); }
    public int PulseVariance { get => pulseVariance; set => SetProperty(ref pulseVariance, value); }


    /// <summary>
    /// Receives the navigation parameter; a tick that arrives while Sender is still null throws at
    /// the null-forgiving call.
    /// </summary>
    public override void Prepare(DataSender parameter)
    {
        Sender = parameter;
    }

    public bool PowerSliderEnabled { get => powerSliderEnabled; set => SetProperty(ref powerSliderEnabled, value); }
    public bool PulseSliderEnabled { get => pulseSliderEnabled; set => SetProperty(ref pulseSliderEnabled, value); }

    private int cadence;
    private int power;
    private int pulse;
    private int cadenceVariance;
    private int pulseVariance;
    private bool powerSliderEnabled = true;
    private bool pulseSliderEnabled = true;
}
