using System;
using System.Collections.Generic;

namespace ag.jalvevo.sshtunnel.client.win.connectorservice
{
    /// <summary>
    /// A relay server that connections open reverse tunnels to.
    /// </summary>
    public class RelayEntity
    {
        /// <summary>
        /// Primary key for Entity Framework
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        ///  Hostname or IP address, whatever
        /// </summary>
        public string Host { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// Kept with the relay so the server key can be checked when connecting.
        /// </summary>
        public string Fingerprint { get; set; }

        /// <summary>
        /// name of the Host as displayed in Forward-Table
        /// </summary>
        public string Displayname { get; set; }

        /// <summary>
        /// List of Connections using this entity as a relay
        /// </summary>
        public List<ConnectionEntity> Connections { get; set; }
    }
}
