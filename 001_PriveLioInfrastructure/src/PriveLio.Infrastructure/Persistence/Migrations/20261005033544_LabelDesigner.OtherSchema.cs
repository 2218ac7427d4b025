/*
 * Adds label design storage to the SQLite database through an EF Core migration: one table holds
 * each design's sheet geometry and metadata, and a second holds the elements placed on a design.
 * Up creates the designs table first, then the elements table whose required foreign key points
 * back at it, then an index on that key. Down removes both tables in the reverse order, child
 * before parent, so no foreign key is left pointing at a table that no longer exists. Decimal and
 * DateTime columns are declared as TEXT and booleans as INTEGER, because SQLite has no native
 * types for them.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(StoreDbContext))]
    [Migration("20261005033544_LabelDesigner")]
    public partial class LabelDesigner : Migration
    {
        /// <summary>
        /// The order of steps matters: the elements table's foreign key names
        /// label_designer_designs as its principal, so that table has to exist before the elements
        /// table is created.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Columns with defaults let an insert omit them. For example, a row given only Name,
            // CreatedAt and UpdatedAt stores BuiltInType 0, LabelsPerRow 1 and RowsPerSheet 1, and
            // the four millimetre measurements are stored as 0. The decimal defaults use
            // defaultValueSql "0" because those values are kept as TEXT. SQLite does not enforce
            // the 120-character maxLength on a TEXT column. Only LastCalibratedAt, Notes and
            // Command may be null.
            migrationBuilder.CreateTable(
                name: "label_designer_designs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    BuiltInType = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    LabelWidthMm = table.Column<decimal>(
                        type: "TEXT", nullable: false, defaultValueSql: "0"),
                    LabelHeightMm = table.Column<decimal>(
                        type: "TEXT", nullable: false, defaultValueSql: "0"),
                    HorizontalGapMm = table.Column<decimal>(
                        type: "TEXT", nullable: false, defaultValueSql: "0"),
                    VerticalGapMm = table.Column<decimal>(
                        type: "TEXT", nullable: false, defaultValueSql: "0"),
                    LabelsPerRow = table.Column<int>(
                        type: "INTEGER", nullable: false, defaultValue: 1),
                    RowsPerSheet = table.Column<int>(
                        type: "INTEGER", nullable: false, defaultValue: 1),
                    LastCalibratedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    Command = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                },
                constraints: table =>
                {
                    // With the Sqlite:Autoincrement annotation on Id, this key becomes an
                    // AUTOINCREMENT rowid, so a deleted design's id is never handed out again.
                    table.PrimaryKey("PK_label_designer_designs", x => x.Id);
                });

            // Each element row needs a design id, and the only key it gets is its own Id, so one
            // design can own any number of elements. The type-specific columns are nullable,
            // including Text, BarcodeKind, BarcodeValue, the image data and every *Prop BLOB, so
            // an element stores only what applies to it. BarcodeShowHumanReadable is kept as
            // INTEGER 0 or 1. The numeric layout and alignment fields default to 0.
            migrationBuilder.CreateTable(
                name: "label_designer_design_elements",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LabelDesignerDesignId = table.Column<int>(
                        type: "INTEGER", nullable: false),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    X = table.Column<decimal>(
                        type: "TEXT", nullable: false, defaultValueSql: "0"),
                    Y = table.Column<decimal>(
                        type: "TEXT", nullable: false, defaultValueSql: "0"),
                    Width = table.Column<decimal>(
                        type: "TEXT", nullable: false, defaultValueSql: "0"),
                    Height = table.Column<decimal>(
                        type: "TEXT", nullable: false, defaultValueSql: "0"),
                    HorizontalAlignment = table.Column<int>(
                        type: "INTEGER", nullable: false, defaultValue: 0),
                    VerticalAlignment = table.Column<int>(
                        type: "INTEGER", nullable: false, defaultValue: 0),
                    RotationDegrees = table.Column<int>(
                        type: "INTEGER", nullable: false, defaultValue: 0),
                    Text = table.Column<string>(type: "TEXT", nullable: true),
                    BarcodeKind = table.Column<int>(
                        type: "INTEGER", nullable: true),
                    BarcodeValue = table.Column<string>(type: "TEXT", nullable: true),
                    BarcodeShowHumanReadable = table.Column<bool>(
                        type: "INTEGER", nullable: false, defaultValue: false),
                    BarcodeNarrowBarDots = table.Column<int>(
                        type: "INTEGER", nullable: false, defaultValue: 0),
                    BarcodeHeightDots = table.Column<int>(
                        type: "INTEGER", nullable: false, defaultValue: 0),
                    ImagePngData = table.Column<byte[]>(type: "BLOB", nullable: true),
                    ImageMediaType = table.Column<string>(
                        type: "TEXT", maxLength: 60, nullable: true),
                    FontSizeProp = table.Column<byte[]>(type: "BLOB", nullable: true),
                    IsBoldProp = table.Column<byte[]>(type: "BLOB", nullable: true),
                    IsItalicProp = table.Column<byte[]>(type: "BLOB", nullable: true),
                    FontNameProp = table.Column<byte[]>(type: "BLOB", nullable: true),
                    ZIndexProp = table.Column<byte[]>(type: "BLOB", nullable: true),
                    IsHiddenProp = table.Column<byte[]>(type: "BLOB", nullable: true),
                    BarcodeDataSourceProp = table.Column<byte[]>(type: "BLOB", nullable: true),
                    InvertColorsProp = table.Column<byte[]>(type: "BLOB", nullable: true),
                    TextWrapModeProp = table.Column<byte[]>(type: "BLOB", nullable: true),
                    TextLineSpacingProp = table.Column<byte[]>(type: "BLOB", nullable: true),
                    TextUnderlineProp = table.Column<byte[]>(type: "BLOB", nullable: true),
                    BarcodeEcLevelProp = table.Column<byte[]>(type: "BLOB", nullable: true),
                    BarcodeErrorCorrectionLevelProp =
                        table.Column<byte[]>(type: "BLOB", nullable: true),
                    FontWeightProp = table.Column<byte[]>(type: "BLOB", nullable: true),
                    FontMonospaceProp = table.Column<byte[]>(type: "BLOB", nullable: true),
                    RotationDegreesProp = table.Column<byte[]>(type: "BLOB", nullable: true),
                    SampleValue = table.Column<string>(type: "TEXT", nullable: true),
                },
                constraints: table =>
                {
                    // The primary key on Id works the same way as the designs table's key, so
                    // element ids are not reused either.
                    table.PrimaryKey("PK_label_designer_design_elements", x => x.Id);
                    // With Cascade, deleting a design row makes the database delete all of its
                    // element rows as well, so elements never outlive their design.
                    table.ForeignKey(
                        name: "FK_label_designer_design_elements_label_designer_designs_LabelDesignerDesignId",
                        column: x => x.LabelDesignerDesignId,
                        principalTable: "label_designer_designs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // SQLite does not index foreign key columns by itself. This index lets the database
            // find a design's elements without scanning the whole table, both when loading a
            // design and when a cascade delete looks for child rows.
            migrationBuilder.CreateIndex(
                name: "IX_label_designer_design_elements_LabelDesignerDesignId",
                table: "label_designer_design_elements",
                column: "LabelDesignerDesignId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The elements table is dropped first because it holds the foreign key into the
            // designs table. Running Down deletes every stored element.
            migrationBuilder.DropTable(name: "label_designer_design_elements");
            // Dropping the designs table last completes the undo of Up and deletes every stored
            // design.
            migrationBuilder.DropTable(name: "label_designer_designs");
        }
    }
}
