using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Renci.SshNet;
using Microsoft.Extensions.Logging;

namespace ag.jalvevo.sshtunnel.client.win.connectorservice
{
    /// <summary>
    /// One stored connection at run time: the SSH session to the relay, logged in as the user with
    /// the connection's key, and the forwards it opens there.
    /// </summary>
    public class Connection
    {
        private ConnectionEntity _config;
        private ILoggerFactory _loggerFactory;
        private ILogger<Connection> _logger;
        private SshClient _client;
        private string _hostKeyError;

        public Connection(ConnectionEntity config, ILoggerFactory loggerFactory)
        {
            _config = config;
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger<Connection>();
            Forwards = config.Forwards.Select(NewForward).ToList();
            _client = new SshClient(config.Relay.Host, config.Relay.Port, config.User.Name, GetPrivateKeyFile(config.PrivateKey));
            // Only a relay whose host key has the stored fingerprint is trusted.
            _client.HostKeyReceived += (sender, e) =>
            {
                e.CanTrust = "SHA256:" + e.FingerPrintSHA256 == config.Relay.Fingerprint;
                _hostKeyError = e.CanTrust ? null : $"Host key SHA256:{e.FingerPrintSHA256} does not match the relay's fingerprint {config.Relay.Fingerprint}";
            };
        }

        /// <summary>
        /// The stored PrivateKey is the key's text; an empty or unusable key throws.
        /// </summary>
        public static PrivateKeyFile GetPrivateKeyFile(string privateKey)
        {
            return new PrivateKeyFile(new MemoryStream(Encoding.UTF8.GetBytes(privateKey ?? "")));
        }

        public Guid ConfigId
        {
            get
            {
                return _config.Id;
            }
        }

        public bool IsConnected
        {
            get
            {
                return _client.IsConnected;
            }
        }

        public string Message
        {
            get;
            private set;
        }

        public List<Forward> Forwards
        {
            get;
            private set;
        }

        public void Start()
        {
            try
            {
                _client.Connect();
                Message = "Connected";
                _logger.LogInformation("Connection {connectionId} connected", ConfigId);
                Forwards.ForEach(f => f.Activate(_client));
            }
            catch (Exception ex)
            {
                _logger.LogError(0, ex, "unable to start connection '{connectionId}'", ConfigId);
                Message = _hostKeyError ?? ex.Message;
            }
        }

        public void Stop()
        {
            Forwards.ForEach(Deactivate);
            _client.Disconnect();
            Message = "Stopped";
        }

        /// <summary>
        /// Takes the stored forwards anew: the removed ones stop, the new ones start while connected.
        /// </summary>
        public void Update(ConnectionEntity config)
        {
            foreach (var removed in Forwards.Where(f => !config.Forwards.Any(fe => fe.Id == f.Id)).ToList())
            {
                Deactivate(removed);
                Forwards.Remove(removed);
            }
            foreach (var added in config.Forwards.Where(fe => !Forwards.Any(f => f.Id == fe.Id)).Select(NewForward).ToList())
            {
                Forwards.Add(added);
                if (_client.IsConnected)
                {
                    added.Activate(_client);
                }
            }
        }

        private Forward NewForward(ForwardEntity forward)
        {
            return new Forward(forward, _config.User.CustomerNumber, _loggerFactory.CreateLogger<Forward>());
        }

        /// <summary>
        /// Forward.Deactivate throws on a forward never activated, so those are passed over.
        /// </summary>
        private void Deactivate(Forward forward)
        {
            if (forward.ActiveForwarding == null)
            {
                return;
            }
            _client.RemoveForwardedPort(forward.ActiveForwarding);
            forward.Deactivate();
        }
    }
}
