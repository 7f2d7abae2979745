using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace ag.jalvevo.sshtunnel.client.win.connectorservice
{
    public partial class Connector
    {
        /// <summary>
        /// Every stored relay with every stored user, each with the running connections that join
        /// that user to that relay.
        /// </summary>
        public SSHStatusInfo getStatus()
        {
            var status = new SSHStatusInfo();
            var users = Config.Users.AsNoTracking().ToList();
            foreach (var relay in Config.Relays.Include(r => r.Connections).AsNoTracking())
            {
                status.Relays.Add(new RelayInfo
                {
                    Relay = relay,
                    Users = users.Select(u => new UserInfo
                    {
                        User = u,
                        Connections = ActiveConnections.Where(ac => relay.Connections.Any(c => c.Id == ac.ConfigId && c.UserId == u.Id)).ToList()
                    }).ToList()
                });
            }
            return status;
        }
    }
}
