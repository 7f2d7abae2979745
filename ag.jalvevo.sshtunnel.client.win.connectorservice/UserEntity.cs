/*
 * Describes a user by Guid, name and customer number, with a connection list that stays null until
 * assigned.
 */
using System;
using System.Collections.Generic;

namespace ag.jalvevo.sshtunnel.client.win.connectorservice
{
    public class UserEntity
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
        public int CustomerNumber { get; set; }
        public List<ConnectionEntity> Connections { get; set; }
    }
}
