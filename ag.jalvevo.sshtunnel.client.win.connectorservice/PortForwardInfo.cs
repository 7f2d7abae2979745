/*
 * Holds one port forward's bound and forwarded ports, name, message and running flag;
 * ConnectionInfo holds no data.
 */
using System;

namespace ag.jalvevo.sshtunnel.client.win.connectorservice
{   
    public class PortForwardInfo
    {
        public string Message;
        public int BoundPort;
        public int ForwardedPort;
        public string Name;
        public Boolean IsRunning;
    }

    public class ConnectionInfo
    {
        public ConnectionInfo()
        {
        }
    }
}
