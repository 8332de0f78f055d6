// Stands in for NinjaTrader 8's platform API: NinjaTrader.Core, only what the add-on calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NinjaTrader.Core
{
    /// <summary>Platform-wide values.</summary>
    public static class Globals
    {
        /// <summary>The far-future date NinjaTrader uses as "no expiry" (e.g. an order's GTD).</summary>
        public static DateTime MaxDate => new DateTime(2099, 12, 1);

        /// <summary>The platform clock; here it follows the machine clock.</summary>
        public static DateTime Now => DateTime.Now;

        /// <summary>The user's NinjaTrader data folder; a host may point it anywhere.</summary>
        public static string UserDataDir { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NinjaTrader 8");

        /// <summary>The platform's general options (time zone).</summary>
        public static GeneralOptions GeneralOptions { get; } = new GeneralOptions();

        /// <summary>This machine's id: 32 upper-case hex digits derived from machine and user name.</summary>
        public static string GenerateLicenseCode()
        {
            using (var md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) sb.Append(b.ToString("X2"));
                return sb.ToString();
            }
        }
    }

    /// <summary>General platform options.</summary>
    public sealed class GeneralOptions
    {
        /// <summary>The time zone platform times are shown in; the machine's own by default.</summary>
        public TimeZoneInfo TimeZoneInfo { get; set; } = TimeZoneInfo.Local;
    }

    /// <summary>
    /// A list safe to share between threads: every change is locked and enumeration walks a
    /// snapshot, so a handler may change the list while someone else enumerates it. Backs the
    /// platform's registries (Account.All, Connection.Connections, MasterInstrument.All) and
    /// NinjaScript.LogEntries.
    /// </summary>
    public sealed class SyncList<T> : IEnumerable<T>
    {
        private readonly List<T> _items = new List<T>();

        public void Add(T item) { lock (_items) _items.Add(item); }

        public bool Remove(T item) { lock (_items) return _items.Remove(item); }

        public int RemoveAll(Predicate<T> match) { lock (_items) return _items.RemoveAll(match); }

        public T[] ToArray() { lock (_items) return _items.ToArray(); }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)ToArray()).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace NinjaTrader.Core.FloatingPoint
{
    /// <summary>Nothing of this namespace is called; the type only keeps the namespace in existence.</summary>
    public static class NamespacePlaceholder { }
}
