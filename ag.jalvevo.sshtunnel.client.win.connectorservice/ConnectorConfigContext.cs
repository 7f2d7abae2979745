/*
 * Entity Framework Core context for relays, connections, forwards and users, kept in a SQLite file
 * named config.db.
 */
using Microsoft.EntityFrameworkCore;

namespace ag.jalvevo.sshtunnel.client.win.connectorservice
{
    public class ConnectorConfigContext : DbContext
    {
        public DbSet<RelayEntity> Relays { get; set; }
        public DbSet<ConnectionEntity> Connections { get; set; }
        public DbSet<ForwardEntity> Forwards { get; set; }
        public DbSet<UserEntity> Users { get; set; }

        /// <summary>
        /// The relative path resolves against the process's current working directory.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // store in the current dir
            optionsBuilder.UseSqlite("Filename=./config.db");
        }
    }
}
