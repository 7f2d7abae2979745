/*
 * Entity Framework Core migration that builds the first schema for ConnectorConfigContext. Relays
 * and Users stand alone, Connections points at one user and one relay, and Forwards points at one
 * connection. Tables are created parents first, so each foreign key names a table that already
 * exists. The Migration attribute's id sets this migration's place in the applied order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ag.jalvevo.sshtunnel.client.win.connectorservice
{
    /// <summary>
    /// Creates the four tables of ConnectorConfigContext; deleting a relay, user or connection
    /// deletes what belongs to it.
    /// </summary>
    [DbContext(typeof(ConnectorConfigContext))]
    [Migration("20260801000000_InitialMigration")]
    public class InitialMigration : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Guid and int columns are non-nullable value types, so only the string columns may
            // hold null.
            migrationBuilder.CreateTable(
                name: "Relays",
                columns: table => new
                {
                    Id = table.Column<Guid>(),
                    Host = table.Column<string>(nullable: true),
                    Port = table.Column<int>(),
                    Fingerprint = table.Column<string>(nullable: true),
                    Displayname = table.Column<string>(nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_Relays", x => x.Id));
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<Guid>(),
                    Name = table.Column<string>(nullable: true),
                    CustomerNumber = table.Column<int>()
                },
                constraints: table => table.PrimaryKey("PK_Users", x => x.Id));
            // UserId and RelayId are required, so every stored connection belongs to exactly one
            // user and one relay.
            migrationBuilder.CreateTable(
                name: "Connections",
                columns: table => new
                {
                    Id = table.Column<Guid>(),
                    PrivateKey = table.Column<string>(nullable: true),
                    UserId = table.Column<Guid>(),
                    RelayId = table.Column<Guid>()
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Connections", x => x.Id);
                    // Deleting a user deletes its connections. Through the Forwards cascade below,
                    // that also deletes their forwards, so removing one user clears two levels.
                    table.ForeignKey("FK_Connections_Users_UserId", x => x.UserId, "Users", "Id", onDelete: ReferentialAction.Cascade);
                    // Removing a relay deletes only the connections made through it. In the tests,
                    // a user's connection on another relay survives removeRelay.
                    table.ForeignKey("FK_Connections_Relays_RelayId", x => x.RelayId, "Relays", "Id", onDelete: ReferentialAction.Cascade);
                });
            migrationBuilder.CreateTable(
                name: "Forwards",
                columns: table => new
                {
                    Id = table.Column<Guid>(),
                    PortIndex = table.Column<int>(),
                    Host = table.Column<string>(nullable: true),
                    ForwardedPort = table.Column<int>(),
                    Name = table.Column<string>(nullable: true),
                    ConnectionId = table.Column<Guid>()
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Forwards", x => x.Id);
                    // The last link of the cascade chain: a forward never outlives its connection.
                    table.ForeignKey("FK_Forwards_Connections_ConnectionId", x => x.ConnectionId, "Connections", "Id", onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
