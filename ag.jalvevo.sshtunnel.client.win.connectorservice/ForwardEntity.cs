using System;
using System.ComponentModel.DataAnnotations;

namespace ag.jalvevo.sshtunnel.client.win.connectorservice
{
    /// <summary>
    /// One stored port forward that belongs to a single connection.
    /// </summary>
    public class ForwardEntity
    {
        /// <summary>
        /// the DB primary key
        /// </summary>
        public Guid Id { get; set; }
        /// <summary>
        /// user index for calculation of the port the portforwarder 
        /// on the remote system wil bind to
        /// calc is: 10000 + (CustNR * 10) + PortIndex 
        /// </summary>
        public int PortIndex { get; set; }
        /// <summary>
        /// the external facing Host we which to forward a port to
        /// could be a hostname or IP address
        /// </summary>
        public string Host { get; set; }
        /// <summary>
        /// the target port on the external facing host
        /// </summary>
        public int ForwardedPort { get; set; }
        /// <summary>
        /// Name of the target system as displayed in the UI
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Required, so every forward has to belong to a connection.
        /// </summary>
        [Required]
        public Guid ConnectionId { get; set; }
        public virtual ConnectionEntity Connection { get; set; }
    }
}
