// Stands in for NinjaTrader 8's platform API: NinjaTrader.Cbi instruments and master instruments.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using NinjaTrader.Core;

namespace NinjaTrader.Cbi
{
    /// <summary>
    /// A tradable product ("MES", "CL"): its contract specification and the contracts of it the
    /// platform knows. Creating one registers it in <see cref="All"/>.
    /// </summary>
    public sealed class MasterInstrument
    {
        private readonly Dictionary<string, Instrument> _instruments = new Dictionary<string, Instrument>(StringComparer.Ordinal);

        /// <summary>Host: a new master instrument, registered in <see cref="All"/> in place of any of the same name.</summary>
        public MasterInstrument(string name, InstrumentType instrumentType, double tickSize, double pointValue)
        {
            Name = name;
            InstrumentType = instrumentType;
            TickSize = tickSize;
            PointValue = pointValue;
            All.RemoveAll(m => m.Name == name);
            All.Add(this);
        }

        /// <summary>Every master instrument the platform knows. A host may remove entries or clear it.</summary>
        public static SyncList<MasterInstrument> All { get; } = new SyncList<MasterInstrument>();

        public string Name { get; }

        public InstrumentType InstrumentType { get; }

        public double TickSize { get; }

        /// <summary>Currency value of a one-point move for one contract.</summary>
        public double PointValue { get; }

        /// <summary>Host: the expiry dates of the product's contracts (futures).</summary>
        public SyncList<DateTime> Expiries { get; } = new SyncList<DateTime>();

        /// <summary>The earliest of <see cref="Expiries"/> on or after the day of <paramref name="time"/>; DateTime.MinValue when there is none.</summary>
        public DateTime GetNextExpiry(DateTime time)
        {
            DateTime next = DateTime.MinValue;
            foreach (DateTime expiry in Expiries)
                if (expiry.Date >= time.Date && (next == DateTime.MinValue || expiry < next))
                    next = expiry;
            return next;
        }

        public override string ToString() => Name;

        internal Instrument Find(string fullName, bool create)
        {
            lock (_instruments)
            {
                if (_instruments.TryGetValue(fullName, out Instrument instrument) || !create) return instrument;
                instrument = new Instrument(fullName, this);
                _instruments.Add(fullName, instrument);
                return instrument;
            }
        }
    }

    /// <summary>
    /// One tradable contract ("MES 06-26"). There is one object per name, got through
    /// <see cref="GetInstrument"/>.
    /// </summary>
    public sealed class Instrument
    {
        internal Instrument(string fullName, MasterInstrument masterInstrument)
        {
            FullName = fullName;
            MasterInstrument = masterInstrument;
        }

        public string FullName { get; }

        public MasterInstrument MasterInstrument { get; }

        /// <summary>The thread that owns the instrument's data; always null here, so callers run inline.</summary>
        public Dispatcher Dispatcher { get; }

        /// <summary>
        /// The last traded price; 0 while none is known. Set by a Last tick pushed with
        /// <see cref="Data.MarketData.Push"/>, or directly by a host (which works no resting orders).
        /// </summary>
        public double LastPrice { get; set; }

        /// <summary>
        /// The contract called <paramref name="name"/> ("MES 06-26": master instrument name, a
        /// space, then the expiry; or just the master instrument's name). Unknown contracts are
        /// made when <paramref name="create"/> is true and their master instrument is known;
        /// otherwise null.
        /// </summary>
        public static Instrument GetInstrument(string name, bool create)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string fullName = name.Trim();
            int space = fullName.IndexOf(' ');
            string root = space > 0 ? fullName.Substring(0, space) : fullName;
            MasterInstrument master = MasterInstrument.All.FirstOrDefault(m => m.Name == root);
            return master == null ? null : master.Find(fullName, create);
        }

        public override string ToString() => FullName;
    }
}
