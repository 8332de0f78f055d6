/*
 * Drives a guard engine and runtime against a scratch directory, using a clock that moves only
 * when a test moves it. The constructor and Restart each build an engine, a person book and a
 * runtime, then subscribe to the runtime's Step event so that every step is appended to Steps.
 * Restart also saves the config before reloading and calls Restore afterwards. Fill, Trade and
 * Tick push synthetic events through the runtime. The counting helpers read the recorded steps,
 * HoldOf reads the live engine, and StateHasHold reads the on-disk state file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NinjaTrader.NinjaScript.AddOns
{
    /// <summary>One throwaway engine running against a temp directory with a settable clock.</summary>
    internal sealed class GuardTestWorld
    {
        /// <summary>
        /// Time changes only when a test assigns UtcNow or calls Advance, so time-based rules
        /// behave the same on every run.
        /// </summary>
        internal sealed class TestClock : IGuardClock
        {
            public DateTime UtcNow { get; set; }
        }

        public readonly string Dir;
        /// <summary>
        /// Every world starts at the same fixed UTC instant, and only Advance, Trade or direct
        /// assignment move it forward.
        /// </summary>
        public readonly TestClock Clock = new TestClock { UtcNow = new DateTime(2026, 10, 16, 14, 0, 0, DateTimeKind.Utc) };
        public GuardEngine Engine;
        public PersonBook Book;
        public GuardRuntime Rt;
        /// <summary>
        /// The Step handler appends under a lock on this list, and every reader takes the same
        /// lock.
        /// </summary>
        public readonly List<GuardStep> Steps = new List<GuardStep>();
        /// <summary>
        /// Fill and Trade share this counter, so fill ids and trade order ids never repeat within
        /// one world.
        /// </summary>
        private int _seq;

        public const string Contract = "MNQ 12-26";

        public GuardTestWorld(string dir)
        {
            Dir = dir;
            Directory.CreateDirectory(dir);
            // SetDataDir is a static call, so this class repeats it before engine operations to
            // point the engine at this world's directory.
            GuardEngine.SetDataDir(dir);
            Engine = GuardEngine.LoadFromFile(null);
            Book = new PersonBook();
            Rt = new GuardRuntime(Engine, Book, Clock, dir, null);
            Rt.Step += st => { lock (Steps) Steps.Add(st); };
        }

        /// <summary>A brand-new engine over the same directory, exactly like an add-on restart.</summary>
        public void Restart()
        {
            GuardEngine.SetDataDir(Dir);
            // The config is saved before the reload so that the new engine reads the current
            // settings from disk.
            Engine.SaveConfig();
            Engine = GuardEngine.LoadFromFile(null);
            Book = new PersonBook();
            Rt = new GuardRuntime(Engine, Book, Clock, Dir, null);
            // Only the new runtime gets the handler and the old one is dropped, so steps keep
            // collecting in the same list across restarts.
            Rt.Step += st => { lock (Steps) Steps.Add(st); };
            // Restore runs after the Step subscription, so any steps it raises are recorded as
            // well.
            Rt.Restore();
        }

        public GuardRule Add(GuardRule r) { GuardEngine.SetDataDir(Dir); Engine.AddRule(r); return r; }
        public void SetMaster(bool on) { GuardEngine.SetDataDir(Dir); Engine.MasterEnabled = on; }
        public bool ForceReset() { GuardEngine.SetDataDir(Dir); return Engine.ForceReset(); }
        public void Advance(double minutes) { Clock.UtcNow = Clock.UtcNow.AddMinutes(minutes); }

        public void Fill(string acct, int side, double qty, double price, string orderId)
        {
            // The counter is incremented before use, so the first fill id is g1.
            _seq++;
            GuardEngine.SetDataDir(Dir);
            Rt.OnFill(new FillFact
            {
                Account = acct, FillId = "g" + _seq, Contract = Contract, Root = "MNQ",
                Side = side, Qty = qty, Price = price, PointValue = 1.0,
                OrderId = orderId, OrderName = "", At = Clock.UtcNow, BrokerTimeUtc = Clock.UtcNow
            });
        }

        /// <summary>A short one-contract round trip that realises <paramref name="pnl"/>.
        /// Buy first, then sell.</summary>
        public void Trade(double pnl, string acct = "A")
        {
            string id = "t" + (++_seq);
            // Example: Trade(-50) buys one at 100 and sells one at 50 with a point value of 1, a
            // round trip of -50. The sell uses a distinct order id (the trade id plus x). The two
            // 30-second steps move the clock one minute per trade, and each trade uses three
            // counter values.
            Fill(acct, +1, 1, 100, id);
            Clock.UtcNow = Clock.UtcNow.AddSeconds(30);
            Fill(acct, -1, 1, 100 + pnl, id + "x");
            Clock.UtcNow = Clock.UtcNow.AddSeconds(30);
        }

        public void Tick(double psi)
        {
            GuardEngine.SetDataDir(Dir);
            // Passing null supplies the price only, with no per-leg marks.
            Rt.OnTick(psi, null);
        }

        public void Tick(double psi, string acct, double unrealizedPnl)
        {
            GuardEngine.SetDataDir(Dir);
            // Sends one mark for the world's single contract, carrying the given unrealized PnL
            // for that account.
            Rt.OnTick(psi, new[] { new LegMark { Account = acct, Contract = Contract, UnrealizedPnl = unrealizedPnl } });
        }

        /// <summary>How many times this rule fired across all recorded steps.</summary>
        public int Fired(GuardRule r)
        {
            // Every occurrence counts, so a rule listed twice in one step adds two.
            lock (Steps) return Steps.Sum(st => st.Fired.Count(x => x.Id == r.Id));
        }
        public int Notified(GuardRule r)
        {
            lock (Steps) return Steps.Sum(st => st.Notify.Count(x => x.Id == r.Id));
        }
        public int Acknowledged(GuardRule r)
        {
            lock (Steps) return Steps.Sum(st => st.Acknowledge.Count(x => x.Id == r.Id));
        }
        public int Released(GuardRule r)
        {
            // Counts transitions: steps where a hold listing the rule existed before and none did
            // after. A hold that persists through a step, or one created and cleared within a
            // single step, adds nothing.
            lock (Steps) return Steps.Count(st => st.HoldsBefore.Any(h => h.RuleIds.Contains(r.Id)) &&
                                                  !st.HoldsAfter.Any(h => h.RuleIds.Contains(r.Id)));
        }

        public GuardHold HoldOf(GuardRule r)
        {
            // Reads the live engine, not the disk, and returns the default when no active hold
            // lists the rule.
            return Engine.ActiveHolds.FirstOrDefault(h => h.RuleIds.Contains(r.Id));
        }

        public string StatePath { get { return Path.Combine(Dir, "guard_state.json"); } }
        public string LegacyPausePath { get { return Path.Combine(Dir, "guard_pause_state.dat"); } }

        /// <summary>True while any hold containing <paramref name="r"/> is persisted on disk.</summary>
        public bool StateHasHold(GuardRule r = null)
        {
            // A missing file and a root that is not a JSON object both read as no hold.
            if (!File.Exists(StatePath)) return false;
            var st = MiniJson.Parse(File.ReadAllText(StatePath)) as Dictionary<string, object>;
            if (st == null) return false;
            foreach (object ho in MiniJson.Arr(st, "holds"))
            {
                var h = ho as Dictionary<string, object>;
                if (h == null) continue;
                // When no rule is given, any hold entry that is an object counts.
                if (r == null) return true;
                // Ids are compared as strings, so non-string entries never match.
                foreach (object id in MiniJson.Arr(h, "ids"))
                    if (id as string == r.Id) return true;
            }
            return false;
        }
    }
}
