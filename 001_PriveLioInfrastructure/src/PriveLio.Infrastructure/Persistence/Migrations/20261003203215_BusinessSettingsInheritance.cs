/*
 * Schema migration for StoreDbContext: Up creates the settings_links table and Down drops it, so
 * applying and then reverting leaves the schema as it was, but any rows stored in the table are
 * lost on revert.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Creates the settings_links table.
    /// </summary>
    [DbContext(typeof(StoreDbContext))]
    [Migration("20261003203215_BusinessSettingsInheritance")]
    public partial class BusinessSettingsInheritance : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each column uses a TEXT or INTEGER store type, so Guid and DateTime values are kept
            // as text; only parent_chain and logo_bytes accept null, and maxLength caps the string
            // columns.
            migrationBuilder.CreateTable(
                name: "settings_links",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    role = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    currency_code = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    tax_rate_bp = table.Column<int>(type: "INTEGER", nullable: false),
                    parent_chain = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    locale = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    updated_at_utc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    logo_bytes = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true)
                },
                constraints: table =>
                {
                    // The id column is the only key and the table gets no other constraint or
                    // index, so only id must be unique across rows.
                    table.PrimaryKey("PK_settings_links", x => x.id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder) => migrationBuilder.DropTable("settings_links");
    }
}
