/*
 * Nests status as relays holding users holding connections, alongside the last change's success
 * flag and message.
 */
using System.Collections.Generic;

namespace ag.jalvevo.sshtunnel.client.win.connectorservice
{    
    public class SSHStatusInfo
    {
        /// <summary>
        /// Starts non-null, so a fresh status reads Success false with a null Message.
        /// </summary>
        public ChangeMessage lastChange = new ChangeMessage();
        public List<RelayInfo> Relays = new List<RelayInfo>();
    }    

    public class UserInfo
    {
        public UserEntity User;
        public List<Connection> Connections;
    }

    public class RelayInfo
    {
        public RelayEntity Relay;
        public List<UserInfo> Users;
    }

    public class ChangeMessage
    {
        public bool Success;
        public string Message;
    }
}
