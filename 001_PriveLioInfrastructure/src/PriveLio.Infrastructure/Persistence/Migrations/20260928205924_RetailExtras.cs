/*
 * Extends the retail schema by adding per-kilogram pricing and a weighed flag to Products, then
 * creating Promotions and Customers tables with customers unique by phone. The index step must
 * come after the Customers table it targets.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PriveLio.Infrastructure.Persistence.Migrations;

[DbContext(typeof(StoreDbContext))]
[Migration("20260928205924_RetailExtras")]
public partial class RetailExtras : Migration
{
    protected override void Up(MigrationBuilder mb)
    {
        // Nullable, so existing product rows need no price per kilogram when the column is added.
        mb.AddColumn<decimal>("PricePerKg", "Products", nullable: true);
        // Not nullable, so the default of false fills this column on every existing product row.
        mb.AddColumn<bool>("IsWeighed", "Products", nullable: false, defaultValue: false);
        // Threshold and Value are nullable, so a promotion row may leave either empty.
        mb.CreateTable("Promotions", c => new {
            Id = c.Column<int>(nullable: false).Annotation("Sqlite:Autoincrement", true),
            Name = c.Column<string>(maxLength: 100, nullable: false),
            ProductId = c.Column<int>(nullable: false),
            Type = c.Column<string>(maxLength: 20, nullable: false),
            Threshold = c.Column<int>(nullable: true),
            Value = c.Column<decimal>(nullable: true),
            StartsAtUtc = c.Column<DateTime>(nullable: false),
            EndsAtUtc = c.Column<DateTime>(nullable: false),
            IsActive = c.Column<bool>(nullable: false),
            CreatedAtUtc = c.Column<DateTime>(nullable: false)
        }, constraints: t => t.PrimaryKey("PK_Promotions", x => x.Id));
        mb.CreateTable("Customers", c => new {
            Id = c.Column<int>(nullable: false).Annotation("Sqlite:Autoincrement", true),
            Phone = c.Column<string>(maxLength: 32, nullable: false),
            Name = c.Column<string>(maxLength: 200, nullable: true),
            Points = c.Column<int>(nullable: false),
            CreatedAtUtc = c.Column<DateTime>(nullable: false),
            UpdatedAtUtc = c.Column<DateTime>(nullable: false)
        }, constraints: t => t.PrimaryKey("PK_Customers", x => x.Id));
        // Because the index is unique, inserting a second customer with an existing Phone is
        // rejected by the database.
        mb.CreateIndex("IX_Customers_Phone", "Customers", "Phone", unique: true);
    }
    protected override void Down(MigrationBuilder mb) { }
}
