/*
 * Serves the connector's configuration page through ASP.NET Core MVC. Index renders the current
 * SSHStatusInfo. Each POST action binds its form fields by parameter name, passes them unchanged
 * to the matching IConnector method, and renders the SSHStatusInfo that comes back. A form
 * therefore always gets back the whole refreshed page.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using ag.jalvevo.sshtunnel.client.win.connectorservice;

namespace ag.jalvevo.sshtunnel.client.win.configapp
{
    /// <summary>
    /// Shows the connector's status; each form posts one change and sees the status it returns.
    /// </summary>
    public class ConfigController : Controller
    {
        private readonly IConnector _connector;

        /// <summary>
        /// The connector comes from dependency injection, so every request works on the one
        /// IConnector the host registered.
        /// </summary>
        public ConfigController(IConnector connector)
        {
            _connector = connector;
        }

        public IActionResult Index()
        {
            return View(_connector.getStatus());
        }

        [HttpPost]
        public IActionResult addRelay(string host, int port, string fingerprint, string displayName)
        {
            // The view name is given explicitly because otherwise MVC would look for a view named
            // after the action, such as addRelay.
            return View("Index", _connector.addRelay(host, port, fingerprint, displayName));
        }

        [HttpPost]
        public IActionResult removeRelay(Guid relayId)
        {
            return View("Index", _connector.removeRelay(relayId));
        }

        [HttpPost]
        public IActionResult addUser(string name, int customerNumber)
        {
            return View("Index", _connector.addUser(name, customerNumber));
        }

        [HttpPost]
        public IActionResult removeUser(Guid userId)
        {
            return View("Index", _connector.removeUser(userId));
        }

        [HttpPost]
        public IActionResult addConnection(Guid userId, string privateKey, Guid relayId)
        {
            return View("Index", _connector.addConnection(userId, privateKey, relayId));
        }

        [HttpPost]
        public IActionResult removeConnection(Guid connectionId)
        {
            return View("Index", _connector.removeConnection(connectionId));
        }

        [HttpPost]
        public IActionResult addPortForward(string host, int portIndex, int port, string displayName, Guid connectionId)
        {
            return View("Index", _connector.addPortForward(host, portIndex, port, displayName, connectionId));
        }

        [HttpPost]
        public IActionResult removePortForward(Guid forwardId)
        {
            return View("Index", _connector.removePortForward(forwardId));
        }
    }
}
