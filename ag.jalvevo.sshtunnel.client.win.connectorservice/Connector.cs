/*
 * Keeps the tunnel configuration stored through ConnectorConfigContext and a list of live
 * Connection objects in step with each other. The constructor brings the database schema up to
 * date and builds one Connection per stored row, logging and skipping rows that fail to build.
 * Each add and remove method writes to the database first with SaveChanges, then adjusts the live
 * list. When rows are deleted, their live connections are stopped and dropped first. When a
 * connection's forwards change, a freshly loaded untracked copy is passed to its Update. The add
 * and remove methods catch any exception and return it as a failed SSHStatusInfo, and all of them
 * share the one Config context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace ag.jalvevo.sshtunnel.client.win.connectorservice
{
    public partial class Connector : IConnector
    {
        private readonly ILogger<Connector> _logger;
        /// <summary>
        /// One context for the Connector's whole lifetime, so entities it tracks from earlier calls
        /// are still attached when a later call saves.
        /// </summary>
        private ConnectorConfigContext Config;
        /// <summary>
        /// Live connections, matched to stored rows through ConfigId; a row that failed to build in
        /// the constructor has no entry here.
        /// </summary>
        private List<Connection> ActiveConnections = new List<Connection>();
        private ILoggerFactory _loggerFactory;

        /// <summary>
        /// Builds the connections but does not start them; startConnections does that.
        /// </summary>
        public Connector(ILoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger<Connector>();
            Config = new ConnectorConfigContext();
            // Creates or upgrades the database schema before the queries below touch the tables.
            Config.Database.Migrate();
            // populate active connections
            foreach (var c in Config.Connections.Include(c => c.User).Include(c => c.Relay).Include(c => c.Forwards).AsNoTracking())
            {
                // A row that throws while its Connection is built is only logged, so one bad
                // stored connection does not keep the others from loading.
                try
                {
                    // The entity comes from an AsNoTracking query, so later changes made through
                    // Config do not reach this copy; Update is how changes are passed on.
                    var connection = new Connection(c, _loggerFactory);
                    ActiveConnections.Add(connection);
                }
                catch (Exception ex)
                {
                    _logger.LogError(0, ex, "unable to instantiate connection '{connectionId}'", c.Id);
                }
            }
        }

        /// <summary>
        /// Saves a new connection row for an existing user and relay, reloads it with its
        /// navigations, adds it to the live list and starts it at once.
        /// </summary>
        public SSHStatusInfo addConnection(Guid UserID, string PrivateKey, Guid RelayID)
        {
            try
            {
                var connID = Guid.NewGuid();
                // The result is discarded: if the key cannot be handled this throws, and the catch
                // reports failure before anything is saved.
                Connection.GetPrivateKeyFile(PrivateKey);
                // Single throws when the relay or user id matches no row, so an unknown id also
                // fails the call before SaveChanges.
                var coE = new ConnectionEntity
                {
                    Id = connID,
                    PrivateKey = PrivateKey,
                    Relay = Config.Relays.Single(R => R.Id == RelayID),
                    User = Config.Users.Single(U => U.Id == UserID)
                };
                Config.Connections.Add(coE);
                Config.SaveChanges();
                // Reloaded by id with User, Relay and Forwards included; for a new connection
                // Forwards is empty.
                var co = new Connection(Config.Connections
                                          .Include(c => c.User)
                                          .Include(c => c.Relay)
                                          .Include(c => c.Forwards)
                                          .Single(c => c.Id == connID),
                                          _loggerFactory);
                ActiveConnections.Add(co);
                co.Start();
                return getStatus(true, "Connection Added");
            }
            catch (Exception E)
            {
                return getStatus(false, E.Message);
            }
        }

        /// <summary>
        /// ConnectionById throws for an unknown connection id, so no forward row is saved in that
        /// case. PortIndex later sets the remote bind port in Forward.
        /// </summary>
        public SSHStatusInfo addPortForward(string Host, int forwardIndex, int Port, string Displayname, Guid ConnectionID)
        {
            try
            {
                Config.Forwards.Add(new ForwardEntity
                {
                    Id = Guid.NewGuid(),
                    Connection = ConnectionById(ConnectionID),
                    PortIndex = forwardIndex,
                    ForwardedPort = Port,
                    Host = Host,
                    Name = Displayname
                });
                Config.SaveChanges();
                // Fresh untracked copy with the new forward is handed to the running connection,
                // if one has this id; a stored one that isn't running takes it when it is loaded.
                var co = ActiveConnectionById(ConnectionID);
                var e = Config.Connections
                            .Include(c => c.User)
                            .Include(c => c.Relay)
                            .Include(c => c.Forwards)
                            .AsNoTracking()
                            .Single(c => c.Id == ConnectionID);
                // No live connection with this id means there is nothing to refresh.
                co?.Update(e);
                return getStatus(true, "Portforward added");
            }
            catch (Exception E)
            {
                return getStatus(false, E.Message);
            }
        }

        /// <summary>
        /// Stores the values as given; no lookup or connection test is made against the relay.
        /// </summary>
        public SSHStatusInfo addRelay(string HostURL, int Port, string Fingerprint, string DisplayName)
        {
            try
            {
                Config.Relays.Add(new RelayEntity
                {
                    Id = Guid.NewGuid(),
                    Displayname = DisplayName,
                    Fingerprint = Fingerprint,
                    Host = HostURL,
                    Port = Port
                });
                Config.SaveChanges();
                return getStatus(true, "Relay added");
            }
            catch (Exception E)
            {
                return getStatus(false, E.Message);
            }
        }

        /// <summary>
        /// Takes the full status snapshot and stamps lastChange with the outcome and message of the
        /// current call.
        /// </summary>
        private SSHStatusInfo getStatus(bool success, string message)
        {
            var status = getStatus();
            status.lastChange.Message = message;
            status.lastChange.Success = success;
            return status;
        }

        /// <summary>
        /// The live connection is stopped before the row lookup, so an id that is only live is
        /// still stopped even though the removal then fails on the missing row.
        /// </summary>
        public SSHStatusInfo removeConnection(Guid ConnectionID)
        {
            try
            {
                removeActiveConnection(ConnectionID);
                Config.Connections.Remove(ConnectionById(ConnectionID));
                Config.SaveChanges();
                return getStatus(true, "Connection removed");
            }
            catch (Exception E)
            {
                return getStatus(false, E.Message);
            }
        }

        /// <summary>
        /// Returns a tracked entity, so Remove or navigation assignments on it take effect on the
        /// next SaveChanges; throws when no row has this id.
        /// </summary>
        private ConnectionEntity ConnectionById(Guid ConnectionID)
        {
            return Config.Connections.Single(c => c.Id == ConnectionID);
        }
        /// <summary>
        /// Returns null when no live connection has this id.
        /// </summary>
        private Connection ActiveConnectionById(Guid connectionId)
        {
            return ActiveConnections.SingleOrDefault(c => c.ConfigId == connectionId);
        }

        /// <summary>
        /// Does nothing when the connection is not live; otherwise stops it before taking it out of
        /// the list.
        /// </summary>
        private void removeActiveConnection(Guid ConnectionID)
        {
            var c = ActiveConnectionById(ConnectionID);
            if (c != null)
            {
                c.Stop();
                ActiveConnections.Remove(c);
            }
        }

        /// <summary>
        /// Connection is included only to learn the owning connection id before the forward row is
        /// gone.
        /// </summary>
        public SSHStatusInfo removePortForward(Guid forwardId)
        {
            try
            {
                // write to config
                var forward = Config.Forwards.Include(f => f.Connection).Single(f => f.Id == forwardId);
                var connectionId = forward.Connection.Id;
                Config.Forwards.Remove(forward);
                Config.SaveChanges();
                // now refresh active connection
                var connection = ActiveConnectionById(connectionId);
                // Reloaded after SaveChanges, so the Forwards list passed to Update no longer
                // holds the removed forward.
                var e = Config.Connections
                            .Include(c => c.User)
                            .Include(c => c.Relay)
                            .Include(c => c.Forwards)
                            .AsNoTracking()
                            .Single(c => c.Id == connectionId);
                connection?.Update(e);
                return getStatus(true, "Portforward removed");
            }
            catch (Exception E)
            {
                return getStatus(false, E.Message);
            }
        }

        /// <summary>
        /// Every live connection on this relay is stopped and dropped before the relay row is
        /// deleted.
        /// </summary>
        public SSHStatusInfo removeRelay(Guid RelayID)
        {
            try
            {
                var relay = Config.Relays.Include(R => R.Connections).Single(R => R.Id == RelayID);
                foreach (var co in relay.Connections)
                {
                    removeActiveConnection(co.Id);
                }
                Config.Relays.Remove(relay);
                Config.SaveChanges();
                return getStatus(true, "Relay removed");
            }
            catch (Exception E)
            {
                return getStatus(false, E.Message);
            }
        }

        /// <summary>
        /// Starts each live connection in list order; there is no catch here, so an exception from
        /// Start reaches the caller and later connections are not started.
        /// </summary>
        public SSHStatusInfo startConnections()
        {
            ActiveConnections.ForEach(ac=>ac.Start());
            return getStatus();
        }

        /// <summary>
        /// Refuses a user when either the name or the customer number is already taken. For
        /// example, if customer number 7 exists, a new user with number 7 is refused under any
        /// name.
        /// </summary>
        public SSHStatusInfo addUser(string Name, int CustNumber)
        {
            try
            {
                if (Config.Users.Any(u=>u.Name == Name ||
                                        u.CustomerNumber == CustNumber))
                {
                    return getStatus(false, "User with this Name or CustomerNr allready exists");
                }
                Config.Users.Add(new UserEntity
                {
                    Id = Guid.NewGuid(),
                    CustomerNumber = CustNumber,
                    Name = Name
                });
                Config.SaveChanges();
                return getStatus(true,"User created");
            }
            catch (Exception E)
            {
                return getStatus(false, E.Message);
            }
        }
        /// <summary>
        /// Stops and drops the user's live connections before deleting the user row.
        /// </summary>
        public SSHStatusInfo removeUser(Guid UserId)
        {
            try
            {
                var user = Config.Users.Include(u=>u.Connections)
                            .Single(u => u.Id == UserId);
                foreach (var ce in user.Connections)
                {
                    removeActiveConnection(ce.Id);
                }
                Config.Users.Remove(user);
                Config.SaveChanges();
                return getStatus(true, "User removed");
            }
            catch (Exception E)
            {
                return getStatus(false, E.Message);
            }
        }

        /// <summary>
        /// The connections stay in the list, so startConnections can start them again.
        /// </summary>
        public void stopConnections()
        {
            ActiveConnections.ForEach(c => c.Stop());
        }
    }
}
