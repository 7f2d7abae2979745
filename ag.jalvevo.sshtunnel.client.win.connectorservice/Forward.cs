/*
 * Wraps one stored forward as an SSH.NET remote port forward. The relay side listens on a port
 * derived from the customer number and PortIndex, and traffic arriving there is carried to
 * Host:ForwardedPort from this machine. Activate builds and starts the forward on a given
 * SshClient, and Deactivate stops and disposes it. Message holds the latest state text or error.
 */
using System;
using Renci.SshNet;
using Renci.SshNet.Common;
using Microsoft.Extensions.Logging;

namespace ag.jalvevo.sshtunnel.client.win.connectorservice
{
    public class Forward
    {
        private ForwardEntity _config;
        private int _custNr;
        private ForwardedPortRemote _activeForward;
        private int _boundPort;
        private ILogger<Forward> _logger;
        private object _logScope;

        public Forward(ForwardEntity config, int _CustNr, ILogger<Forward> logger)
        {
            _config = config;
            _custNr = _CustNr;
            // Example: customer 42 with PortIndex 3 binds 10000 + 420 + 3 = 10423. Customers' port
            // ranges stay apart while PortIndex stays within 0 to 9.
            _boundPort = 10000 + _custNr * 10 + _config.PortIndex;
            _logger = logger;
            // Scope values that every log line from this forward carries: its customer, relay and
            // ports. It needs Connection, User and Relay loaded on the entity.
            _logScope = new
            {
                custnr = config.Connection.User.CustomerNumber,
                relay = config.Connection.Relay.Displayname,
                forward = config.Name,
                bind_port_index = config.PortIndex,
                target_port = config.ForwardedPort
            };
        }

        public void Activate(SshClient targetClient)
        {
            // The scope adds the customer, relay and port values to every log line written during
            // this call.
            using var scope = _logger.BeginScope(_logScope);
            try
            {
                // A previous forward is disposed first, so activating again replaces it instead of
                // leaving it running.
                if (_activeForward != null)
                {
                    _activeForward.Dispose();
                    _activeForward = null;
                }
                _activeForward = new ForwardedPortRemote((uint)_boundPort, _config.Host,
                                                         (uint)_config.ForwardedPort);
                // The handler is attached before Start, so errors raised while the forward runs
                // are logged and end up in Message.
                _activeForward.Exception += Forward_Exception;
                // SSH.NET needs the port added to a client before Start is called on it.
                targetClient.AddForwardedPort(_activeForward);
                _activeForward.Start();
                Message = "Running";
                _logger.LogInformation($"Forward running");
            }
            catch (Exception ex)
            {
                _logger.LogError(0, ex, $"Error on activate Forward");
                Message = ex.Message;
            }
        }

        /// <summary>
        /// Expects a forward built by Activate. Afterwards IsStarted is false and Activate can
        /// build a new one.
        /// </summary>
        public void Deactivate()
        {
            using var scope = _logger.BeginScope(_logScope);
            if (_activeForward.IsStarted)
            {
                _activeForward.Stop();
            }
            _activeForward.Dispose();
            _activeForward = null;
            Message = "Stopped";
            _logger.LogInformation($"Forward stopped");
        }

        public ForwardedPortRemote ActiveForwarding
        {
            get
            {
                return _activeForward;
            }
        }

        /// <summary>
        /// Logs the error and puts its text in Message; the forward itself is left as it is.
        /// </summary>
        private void Forward_Exception(object sender, ExceptionEventArgs e)
        {
            using var scope = _logger.BeginScope(_logScope);
            _logger.LogError(0, e.Exception, $"Forward error occurred");
            Message = e.Exception.Message;
        }
        public Guid Id
        {
            get
            {
                return _config.Id;
            }
        }
        public int BoundPort
        {
            get
            {
                return _boundPort;
            }
        }
        public string Host
        {
            get
            {
                return _config.Host;
            }
        }
        public int ForwardedPort
        {
            get
            {
                return _config.ForwardedPort;
            }
        }

        /// <summary>
        /// False both before the first Activate and after Deactivate, when no forward exists.
        /// </summary>
        public bool IsStarted
        {
            get
            {
                return _activeForward != null && _activeForward.IsStarted;
            }
        }

        /// <summary>
        /// Null until Activate, Deactivate or an error has set it.
        /// </summary>
        public string Message
        {
            get;
            private set;
        }
        public string Name
        {
            get
            {
                return _config.Name;
            }
        }

    }
}
