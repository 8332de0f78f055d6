// Stands in for NinjaTrader 8 itself, the host of the add-on: it creates the add-on, moves it
// through its states, hands it the Control Center window and trades one simulated account through
// the NinjaTrader stand-in (stubs/NinjaTrader). It needs WPF, so it runs only where WPF does.
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns;

namespace NinjaTrader.Host
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // The add-on's files go to a folder of the example's own (the platform's user folder in NinjaTrader).
            Globals.UserDataDir = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "DormeVelHost");
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            try
            {
                // Start-up: the platform creates the add-on and moves it to SetDefaults, then Configure.
                var addOn = new DormeVel();
                addOn.SetState(State.SetDefaults);
                addOn.SetState(State.Configure);

                // The Control Center opens: the add-on puts its items into the New menu.
                var controlCenter = new ControlCenter();
                controlCenter.Show();
                addOn.NotifyWindowCreated(controlCenter);

                // A connection comes up with its account; the add-on subscribes the account.
                Connection connection = Connection.Connect(new ConnectOptions { Name = "Simulated Data Feed" });
                var account = new Account("Sim101", connection);
                new MasterInstrument("MES", InstrumentType.Future, 0.25, 5.0);
                Instrument mes = Instrument.GetInstrument("MES 03-26", true);
                MarketData.Push(mes, MarketDataType.Last, 5000.00);
                // Fills inside the first seconds after subscribing count as re-delivered history.
                Pump(TimeSpan.FromSeconds(3));

                // A trade: a market entry, its protective stop, a move, and a market exit.
                Order entry = account.CreateOrder(mes, OrderAction.Buy, OrderType.Market, OrderEntry.Automated,
                    TimeInForce.Day, 1, 0, 0, "", "Entry", Globals.MaxDate, null);
                account.Submit(new[] { entry });
                Order stop = account.CreateOrder(mes, OrderAction.Sell, OrderType.StopMarket, OrderEntry.Automated,
                    TimeInForce.Day, 1, 0, 4995.00, "", "Stop loss", Globals.MaxDate, null);
                account.Submit(new[] { stop });
                MarketData.Push(mes, MarketDataType.Last, 5003.25);
                Pump(TimeSpan.FromSeconds(6));
                account.Cancel(new[] { stop });
                Order exit = account.CreateOrder(mes, OrderAction.Sell, OrderType.Market, OrderEntry.Automated,
                    TimeInForce.Day, 1, 0, 0, "", "Exit", Globals.MaxDate, null);
                account.Submit(new[] { exit });
                // The PSI poll, the integrity tick and the delayed trade record run meanwhile.
                Pump(TimeSpan.FromSeconds(6));

                // Shut-down: the Control Center closes and the add-on is terminated (everything saved).
                addOn.NotifyWindowDestroyed(controlCenter);
                controlCenter.Close();
                addOn.SetState(State.Terminated);
                Pump(TimeSpan.FromSeconds(1));

                foreach (LogEntry line in NinjaTrader.NinjaScript.NinjaScript.LogEntries)
                    Console.WriteLine(line);
                Console.WriteLine("Data folder: " + Globals.UserDataDir);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return 1;
            }
            finally
            {
                app.Shutdown();
            }
        }

        // Runs the UI thread's dispatcher for a while, as the platform's message loop would.
        private static void Pump(TimeSpan duration)
        {
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer { Interval = duration };
            timer.Tick += (s, e) => { timer.Stop(); frame.Continue = false; };
            timer.Start();
            Dispatcher.PushFrame(frame);
        }
    }
}
