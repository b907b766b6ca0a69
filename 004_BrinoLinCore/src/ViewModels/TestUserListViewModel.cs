/*
 * Test screen that lists the users from the database context and plots a live line of random
 * values. Initialize loads the users into the context's local view and starts a timer. Each timer
 * tick appends a point to the plot's first series. Once the series passes 1000 points, the timer
 * slows down and the oldest point is dropped on every tick.
 */
using BrinoLin.Model;
using BrinoLin.Model.Services;
using Microsoft.EntityFrameworkCore;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.ObjectModel;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Threading.Tasks;

namespace BrinoLin.Core.ViewModels
{
    public class TestUserListViewModel : MvxViewModel
    {
        private Timer Timer { get; } = new Timer();
        private IMvxAsyncCommand addUser;
        private ObservableCollection<BrinoLin.Model.User> users;
        private PlotModel myModel;
        /// <summary>
        /// Horizontal position of the next point. The first tick raises it to 12, so each point
        /// sits one unit to the right of the last.
        /// </summary>
        private int x = 11;

        public TestUserListViewModel(EcContext context)
        {
            Context = context;
        }

        private EcContext Context { get; }

        public override async Task Initialize()
        {
            Context.User.Load();
            // The collection stays in sync with the context's local view, so users added through
            // AddUser are tracked by the context as well.
            Users = Context.User.Local.ToObservableCollection();

            PlotModel myModel = new PlotModel {Title = "Example 1"};

            var s1 = new LineSeries { Color = OxyColor.FromRgb(255, 0, 0) };
            myModel.Series.Add(s1);
            MyModel = myModel;

            // A 1 ms interval fills the series quickly until the 1000-point cap below slows it.
            Timer.Interval = 1;
            Timer.Elapsed += Timer_Elapsed;
            Timer.Start();

            Training training = null;
            foreach (var t in training?.TrainingPoints ?? [])
            {
                s1.Points.Add(new DataPoint(Axis.ToDouble(TimeSpan.FromSeconds((double)t.Time)), (double)t.ActualPulse));
            }

            MyModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left, Minimum = -20, Maximum = 200
            });

            await base.Initialize();
        }

        /// <summary>
        /// System.Timers.Timer raises this on a thread-pool thread rather than the UI thread;
        /// InvalidatePlot(true) makes OxyPlot re-read the points.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Random r = new Random();

            x++;
            if (MyModel.Series[0] is LineSeries lineSeries)
            {
                // Next(60, 80) excludes its upper bound, so the values run from 60 to 79, well
                // inside the left axis's -20 to 200.
                lineSeries.Points.Add(new DataPoint(x, r.Next(60,80)));
                // The 1001st point triggers this. From then on each tick adds one point and
                // removes one, keeping 1000 points that advance every 500 ms.
                if (lineSeries.Points.Count > 1000)
                {
                    Timer.Interval = 500;
                    lineSeries.Points.RemoveAt(0);
                }
            }
            MyModel.InvalidatePlot(true);
        }

        public virtual IMvxAsyncCommand AddUser => addUser ?? (addUser = new MvxAsyncCommand(
            AddUserCommandAsync, () => true, false));

        private Task AddUserCommandAsync()
        {
            Users.Add(new BrinoLin.Model.User
            {
                LastName = "Wurst"
            });
            return Task.CompletedTask;
        }

        public ObservableCollection<BrinoLin.Model.User> Users
        {
            get => users;
            set => SetProperty(ref users, value);
        }

        public PlotModel MyModel
        {
            get => myModel;
            set => SetProperty(ref myModel, value);
        }
    }
}
