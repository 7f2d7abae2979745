using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;

namespace ag.jalvevo.sshtunnel.client.win.connectorservice
{
    /// <summary>
    /// Stored link between one user and one relay, with the key used to log in and the forwards it
    /// carries.
    /// </summary>
    public class ConnectionEntity
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Stored as entered; addConnection checks it with Connection.GetPrivateKeyFile before
        /// saving.
        /// </summary>
        public string PrivateKey { get; set; }
        /// <summary>
        /// Read as a navigation property by every Include in Connector, so renaming it means
        /// changing those too.
        /// </summary>
        public List<ForwardEntity> Forwards { get; set; }
        /// <summary>
        /// the User that will be available on the relay server
        /// </summary>
        [Required]
        public Guid UserId { get; set; }
        [Required]
        public virtual UserEntity User { get; set; }
        /// <summary>
        /// the relay server this connection connects to
        /// </summary>
        [Required]
        public Guid RelayId { get; set; }
        [Required]
        public virtual RelayEntity Relay { get; set; }
    }
}
