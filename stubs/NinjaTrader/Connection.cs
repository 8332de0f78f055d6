// Stands in for NinjaTrader 8's platform API: NinjaTrader.Cbi connections.
using System;
using System.Linq;
using NinjaTrader.Core;

namespace NinjaTrader.Cbi
{
    /// <summary>The settings a connection is opened with.</summary>
    public sealed class ConnectOptions
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// A connection to a broker/data provider. Made and opened by <see cref="Connect"/>; every
    /// status change raises <see cref="ConnectionStatusUpdate"/> and, when the order side moved,
    /// Account.AccountStatusUpdate for each account on the connection.
    /// </summary>
    public sealed class Connection
    {
        private static readonly object Registry = new object();
        private readonly object _sync = new object();

        private Connection(ConnectOptions options)
        {
            Options = options;
        }

        /// <summary>Every connection opened so far, connected or not. A host may remove entries or clear it.</summary>
        public static SyncList<Connection> Connections { get; } = new SyncList<Connection>();

        /// <summary>Any connection's status changed; the sender is the connection.</summary>
        public static event EventHandler<ConnectionStatusEventArgs> ConnectionStatusUpdate;

        public ConnectOptions Options { get; }

        /// <summary>The order/account side.</summary>
        public ConnectionStatus Status { get; private set; }

        /// <summary>The price feed side.</summary>
        public ConnectionStatus PriceStatus { get; private set; }

        /// <summary>
        /// Opens the connection with these options (the one already known by the options' name,
        /// else a new one in <see cref="Connections"/>): Connecting, then Connected unless a
        /// status handler took it down meanwhile.
        /// </summary>
        public static Connection Connect(ConnectOptions options)
        {
            Connection connection;
            lock (Registry)
            {
                connection = Connections.FirstOrDefault(c => ReferenceEquals(c.Options, options)
                    || (options.Name != null && c.Options.Name == options.Name));
                if (connection == null)
                {
                    connection = new Connection(options);
                    Connections.Add(connection);
                }
            }
            if (connection.Status == ConnectionStatus.Connected) return connection;
            connection.SetStatus(ConnectionStatus.Connecting, ConnectionStatus.Connecting);
            if (connection.Status == ConnectionStatus.Connecting)
                connection.SetStatus(ConnectionStatus.Connected, ConnectionStatus.Connected);
            return connection;
        }

        /// <summary>Takes both sides down.</summary>
        public void Disconnect() => SetStatus(ConnectionStatus.Disconnected, ConnectionStatus.Disconnected);

        /// <summary>
        /// Host: moves the order side to <paramref name="status"/> and the price feed to
        /// <paramref name="priceStatus"/> (e.g. ConnectionLost, or a price feed that dropped alone)
        /// and raises the events. Nothing is raised when neither changes.
        /// </summary>
        public void SetStatus(ConnectionStatus status, ConnectionStatus priceStatus)
        {
            bool statusChanged;
            lock (_sync)
            {
                statusChanged = Status != status;
                if (!statusChanged && PriceStatus == priceStatus) return;
                Status = status;
                PriceStatus = priceStatus;
            }
            ConnectionStatusUpdate?.Invoke(this, new ConnectionStatusEventArgs(this, status, priceStatus));
            if (!statusChanged) return;
            foreach (Account account in Account.All)
                if (ReferenceEquals(account.Connection, this))
                    Account.RaiseAccountStatusUpdate(account);
        }

        public override string ToString() => Options.Name + " (" + Status + ")";
    }
}
