/*
 * An Entity Framework Core migration that adds a settings_links table holding tenant and section
 * pairs, removes it again on rollback, and records the target model it builds toward. Up creates
 * two non-null TEXT columns under a composite primary key, Down drops the table, and
 * BuildTargetModel describes the same shape from the entity side so the two stay in agreement.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using PriveLio.Infrastructure.Persistence;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(StoreDbContext))]
    [Migration("20261003203215_BusinessSettingsInheritance")]
    public partial class BusinessSettingsInheritance : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "settings_links",
                columns: table => new
                {
                    tenant_id = table.Column<string>(type: "TEXT", nullable: false),
                    section = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key lets each tenant hold a given section at most once, so
                    // inserting a duplicate pair fails.
                    table.PrimaryKey("PK_settings_links", x => new { x.tenant_id, x.section });
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table on rollback discards every stored link along with it.
            migrationBuilder.DropTable(
                name: "settings_links");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            
            // The entity is named by string, so this snapshot does not depend on the CLR type
            // still existing.
            modelBuilder.Entity("PriveLio.Infrastructure.Persistence.Entities.SettingsLinkEntity", b =>
                {
                    b.Property<string>("TenantId")
                        .HasColumnType("TEXT")
                        .HasColumnName("tenant_id");

                    b.Property<string>("Section")
                        .HasColumnType("TEXT")
                        .HasColumnName("section");

                    // This key must match the primary key created in Up, or later migrations would
                    // be generated against a mismatched model.
                    b.HasKey("TenantId", "Section");

                    // Passing a null schema maps the table to the database's default schema.
                    b.ToTable("settings_links", (string)null);
                });
#pragma warning restore 612, 618
        }
    }
}
