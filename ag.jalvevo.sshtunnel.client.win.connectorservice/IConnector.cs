/*
 * Every call that changes the configuration or starts connections returns an SSHStatusInfo, so a
 * caller gets the outcome and the resulting status from one call.
 */
using System;

namespace ag.jalvevo.sshtunnel.client.win.connectorservice
{
    public interface IConnector
    {
        SSHStatusInfo getStatus();
        SSHStatusInfo addRelay(string HostURL, int Port, string Fingerprint, string DisplayName);
        SSHStatusInfo removeRelay(Guid RelayID);
        SSHStatusInfo addUser(string Name, int CustNumber);
        SSHStatusInfo removeUser(Guid UserId);
        SSHStatusInfo addConnection(Guid UserID, string PrivateKey, Guid RelayID);
        SSHStatusInfo removeConnection(Guid ConnectionID);
        SSHStatusInfo addPortForward(string Host, int forwardIndex, int Port, string Displayname, Guid ConnectionID);
        SSHStatusInfo removePortForward(Guid forwardId);
        SSHStatusInfo startConnections();
        /// <summary>
        /// Only stopConnections returns nothing; the tests call it to close the forwarded ports
        /// before reopening the same directory.
        /// </summary>
        void stopConnections();
    }
}
