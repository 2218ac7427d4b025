/*
 * Moves the schema forward by adding two BusinessSettings columns, creating an OrderSettlements
 * table with three indexes, and renaming indexes on order, invoice, credit note, recipe and
 * prepared-dish tables: each old name is dropped and the same column is indexed again under a new
 * name. It also adds new indexes on settings, customers, items, credit notes, payments and
 * prepared dishes. Up adds columns before building indexes on them. Down drops the new table and
 * indexes, removes the two columns, then rebuilds every old-named index on its original column.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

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
            // The column is non-null, so every existing BusinessSettings row is filled with 2.2.
            // The declared decimal(5,2) holds five digits with two after the point, so the largest
            // value it describes is 999.99.
            migrationBuilder.AddColumn<decimal>(
                name: "MinCashPayment",
                table: "BusinessSettings",
                type: "decimal(5,2)",
                nullable: false,
                defaultValue: 2.2m);

            // The flag is stored in an INTEGER column, and existing rows get false. It has to be
            // added here, before the index built on it further down in Up.
            migrationBuilder.AddColumn<bool>(
                name: "OrderEditingAllowedAnytimeDefault",
                table: "BusinessSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // OrderId is a plain indexed column with no foreign key, so the database does not tie
            // settlements to orders or remove them with an order. AmountPaid and AmountDue may be
            // null. AmountReceived, AmountRefunded and ChangeDue are required with no default, so
            // every insert must supply them.
            migrationBuilder.CreateTable(
                name: "OrderSettlements",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", nullable: false),
                    OrderId = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    SettlementMethod = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    AmountPaid = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    AmountDue = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    AmountReceived = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    AmountRefunded = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    ChangeDue = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    PosSessionId = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The only key is Id. Nothing makes OrderId unique, so one order can have
                    // several settlement rows.
                    table.PrimaryKey("PK_OrderSettlements", x => x.Id);
                });

            // This non-unique index serves lookups of all settlements for one order.
            migrationBuilder.CreateIndex(
                name: "IX_OrderSettlements_OrderId",
                table: "OrderSettlements",
                column: "OrderId");

            // The index supports filtering or grouping settlements by method. The method is capped
            // at 20 characters in the table above.
            migrationBuilder.CreateIndex(
                name: "IX_OrderSettlements_SettlementMethod",
                table: "OrderSettlements",
                column: "SettlementMethod");

            // The index on CreatedAt supports date-range scans over settlements.
            migrationBuilder.CreateIndex(
                name: "IX_OrderSettlements_CreatedAt",
                table: "OrderSettlements",
                column: "CreatedAt");

            // From here on, Up drops indexes by their old names. Each one is recreated further
            // down on the same column under a new name: this one becomes
            // IX_SalesInvoice_ReservationId on SalesInvoices.
            migrationBuilder.DropIndex(
                name: "IX_SalesInvoices_ReservationId",
                table: "SalesInvoices");

            // The old OrderItems index on SalesInvoiceId becomes IX_OrderItem_Invoice.
            migrationBuilder.DropIndex(
                name: "IX_OrderItems_SalesInvoiceId",
                table: "OrderItems");

            // The old OrderItems index on ItemId becomes IX_OrderItem_Item.
            migrationBuilder.DropIndex(
                name: "IX_OrderItems_ItemId",
                table: "OrderItems");

            // The old OrderItems index on BundleId becomes IX_OrderItem_Bundle.
            migrationBuilder.DropIndex(
                name: "IX_OrderItems_BundleId",
                table: "OrderItems");

            // The old SalesInvoices index on FixedAmountDiscountId becomes
            // IX_Invoice_FixedAmountDiscountId.
            migrationBuilder.DropIndex(
                name: "IX_SalesInvoices_FixedAmountDiscountId",
                table: "SalesInvoices");

            // The old CreditNoteItems index on SalesInvoiceItemId becomes
            // IX_CreditNoteItem_InvoiceItem.
            migrationBuilder.DropIndex(
                name: "IX_CreditNoteItems_SalesInvoiceItemId",
                table: "CreditNoteItems");

            // The old CreditNoteItems index on CreditNoteId becomes IX_CreditNoteItem_CreditNote.
            migrationBuilder.DropIndex(
                name: "IX_CreditNoteItems_CreditNoteId",
                table: "CreditNoteItems");

            // The old RecipeItems index on RecipeId becomes IX_RecipeItem_Recipe.
            migrationBuilder.DropIndex(
                name: "IX_RecipeItems_RecipeId",
                table: "RecipeItems");

            // The drop names IX_SalesInvoices_ReservationId again, this time with the Orders
            // table. Down rebuilds it on Orders.ReservationId. Its replacement here is
            // IX_Order_ReservationId.
            migrationBuilder.DropIndex(
                name: "IX_SalesInvoices_ReservationId",
                table: "Orders");

            // The old PreparedDishItems index on ItemId becomes IX_PreparedDishItem_Item.
            migrationBuilder.DropIndex(
                name: "IX_PreparedDishItem_ItemId",
                table: "PreparedDishItems");

            // The Orders indexes with SalesInvoices_ names are renamed to IX_Order_ names. This
            // one, on InvoiceStatus, becomes IX_Order_Status.
            migrationBuilder.DropIndex(
                name: "IX_SalesInvoices_InvoiceStatus",
                table: "Orders");

            // The Orders index on InvoiceDate becomes IX_Order_Date.
            migrationBuilder.DropIndex(
                name: "IX_SalesInvoices_InvoiceDate",
                table: "Orders");

            // The old PreparedDishItems index on PreparedDishId becomes IX_PreparedDishItem_Dish.
            migrationBuilder.DropIndex(
                name: "IX_PreparedDishItem_PreparedDishId",
                table: "PreparedDishItems");

            // The Orders index on ExchangeRateId becomes IX_Order_ExchangeRate.
            migrationBuilder.DropIndex(
                name: "IX_SalesInvoices_ExchangeRateId",
                table: "Orders");

            // The Orders index on DueDate becomes IX_Order_DueDate.
            migrationBuilder.DropIndex(
                name: "IX_SalesInvoices_DueDate",
                table: "Orders");

            // The Orders index on AmendedFromInvoiceId becomes IX_Order_AmendedFrom.
            migrationBuilder.DropIndex(
                name: "IX_SalesInvoices_AmendedFromInvoiceId",
                table: "Orders");

            // DefaultNotifyChannel, EnforcedPaymentMethod, OrderAmendmentModeDefault and
            // PaymentMethodEnforcementModeDefault are not added by this migration, so these
            // indexes need the columns to exist already on BusinessSettings.
            migrationBuilder.CreateIndex(
                name: "IX_BusinessSettings_DefaultNotifyChannel",
                table: "BusinessSettings",
                column: "DefaultNotifyChannel");

            migrationBuilder.CreateIndex(
                name: "IX_BusinessSettings_EnforcedPaymentMethod",
                table: "BusinessSettings",
                column: "EnforcedPaymentMethod");

            migrationBuilder.CreateIndex(
                name: "IX_BusinessSettings_OrderAmendmentModeDefault",
                table: "BusinessSettings",
                column: "OrderAmendmentModeDefault");

            // This index depends on the column added at the top of Up, so it must stay after that
            // AddColumn.
            migrationBuilder.CreateIndex(
                name: "IX_BusinessSettings_OrderEditingAllowedAnytimeDefault",
                table: "BusinessSettings",
                column: "OrderEditingAllowedAnytimeDefault");

            migrationBuilder.CreateIndex(
                name: "IX_BusinessSettings_PaymentMethodEnforcementModeDefault",
                table: "BusinessSettings",
                column: "PaymentMethodEnforcementModeDefault");

            // The Customers indexes are all non-unique, so two customers can still share an email,
            // phone or loyalty card number. The indexes only speed up lookups and filters on those
            // columns.
            migrationBuilder.CreateIndex(
                name: "IX_Customer_Email",
                table: "Customers",
                column: "Email");

            migrationBuilder.CreateIndex(
                name: "IX_Customer_HasLoyaltyCard",
                table: "Customers",
                column: "HasLoyaltyCard");

            migrationBuilder.CreateIndex(
                name: "IX_Customer_IsActive",
                table: "Customers",
                column: "IsActive");

            migrationBuilder.CreateIndex(
                name: "IX_Customer_LoyaltyCardNumber",
                table: "Customers",
                column: "LoyaltyCardNumber");

            migrationBuilder.CreateIndex(
                name: "IX_Customer_Phone",
                table: "Customers",
                column: "Phone");

            // From here the renamed indexes are recreated, mixed in with new ones. Each renamed
            // index keeps the column of the index dropped above.
            migrationBuilder.CreateIndex(
                name: "IX_OrderItem_Invoice",
                table: "OrderItems",
                column: "SalesInvoiceId");

            migrationBuilder.CreateIndex(
                name: "IX_OrderItem_Item",
                table: "OrderItems",
                column: "ItemId");

            // This index replaces the dropped IX_SalesInvoices_ReservationId on
            // SalesInvoices.ReservationId.
            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoice_ReservationId",
                table: "SalesInvoices",
                column: "ReservationId");
            // CreditNotes.CreatedAt had no index dropped above, so this one is new rather than
            // renamed.
            migrationBuilder.CreateIndex(
                name: "IX_CreditNote_CreatedAt",
                table: "CreditNotes",
                column: "CreatedAt");

            // The Items indexes on IsActive and ItemType are new, with no old-named counterpart.
            migrationBuilder.CreateIndex(
                name: "IX_Item_IsActive",
                table: "Items",
                column: "IsActive");

            migrationBuilder.CreateIndex(
                name: "IX_Item_ItemType",
                table: "Items",
                column: "ItemType");

            migrationBuilder.CreateIndex(
                name: "IX_OrderItem_Bundle",
                table: "OrderItems",
                column: "BundleId");

            migrationBuilder.CreateIndex(
                name: "IX_Invoice_FixedAmountDiscountId",
                table: "SalesInvoices",
                column: "FixedAmountDiscountId");
            migrationBuilder.CreateIndex(
                name: "IX_CreditNoteItem_InvoiceItem",
                table: "CreditNoteItems",
                column: "SalesInvoiceItemId");

            migrationBuilder.CreateIndex(
                name: "IX_CreditNoteItem_CreditNote",
                table: "CreditNoteItems",
                column: "CreditNoteId");
            migrationBuilder.CreateIndex(
                name: "IX_RecipeItem_Recipe",
                table: "RecipeItems",
                column: "RecipeId");
            // This Payments index is new. Down drops it and recreates nothing in its place.
            migrationBuilder.CreateIndex(
                name: "IX_Payment_InvoiceId",
                table: "Payments",
                column: "SalesInvoiceId");

            // This index replaces the Orders ReservationId index that was dropped under its
            // SalesInvoices-prefixed name.
            migrationBuilder.CreateIndex(
                name: "IX_Order_ReservationId",
                table: "Orders",
                column: "ReservationId");
            // The PreparedDishes indexes on CreatedAt and IsActive are new.
            migrationBuilder.CreateIndex(
                name: "IX_PreparedDish_CreatedAt",
                table: "PreparedDishes",
                column: "CreatedAt");

            migrationBuilder.CreateIndex(
                name: "IX_PreparedDish_IsActive",
                table: "PreparedDishes",
                column: "IsActive");

            migrationBuilder.CreateIndex(
                name: "IX_PreparedDishItem_Item",
                table: "PreparedDishItems",
                column: "ItemId");

            migrationBuilder.CreateIndex(
                name: "IX_PreparedDishItem_Dish",
                table: "PreparedDishItems",
                column: "PreparedDishId");

            // The index name says Status, but the column it covers is InvoiceStatus.
            migrationBuilder.CreateIndex(
                name: "IX_Order_Status",
                table: "Orders",
                column: "InvoiceStatus");

            migrationBuilder.CreateIndex(
                name: "IX_Order_Date",
                table: "Orders",
                column: "InvoiceDate");

            migrationBuilder.CreateIndex(
                name: "IX_Order_ExchangeRate",
                table: "Orders",
                column: "ExchangeRateId");

            migrationBuilder.CreateIndex(
                name: "IX_Order_DueDate",
                table: "Orders",
                column: "DueDate");

            // Only the index name changes; the column is still AmendedFromInvoiceId.
            migrationBuilder.CreateIndex(
                name: "IX_Order_AmendedFrom",
                table: "Orders",
                column: "AmendedFromInvoiceId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table removes its three indexes with it, so Down has no separate
            // DropIndex calls for them.
            migrationBuilder.DropTable(
                name: "OrderSettlements");

            // Down removes every index Up created, by its new name, before rebuilding the old
            // names further down.
            migrationBuilder.DropIndex(
                name: "IX_BusinessSettings_DefaultNotifyChannel",
                table: "BusinessSettings");

            migrationBuilder.DropIndex(
                name: "IX_BusinessSettings_EnforcedPaymentMethod",
                table: "BusinessSettings");

            migrationBuilder.DropIndex(
                name: "IX_BusinessSettings_OrderAmendmentModeDefault",
                table: "BusinessSettings");

            // This index must be dropped before the OrderEditingAllowedAnytimeDefault column is
            // removed below.
            migrationBuilder.DropIndex(
                name: "IX_BusinessSettings_OrderEditingAllowedAnytimeDefault",
                table: "BusinessSettings");

            migrationBuilder.DropIndex(
                name: "IX_BusinessSettings_PaymentMethodEnforcementModeDefault",
                table: "BusinessSettings");

            // Customer indexes were new in Up, so Down only drops them and recreates nothing for
            // Customers.
            migrationBuilder.DropIndex(
                name: "IX_Customer_Email",
                table: "Customers");

            migrationBuilder.DropIndex(
                name: "IX_Customer_HasLoyaltyCard",
                table: "Customers");

            migrationBuilder.DropIndex(
                name: "IX_Customer_IsActive",
                table: "Customers");

            migrationBuilder.DropIndex(
                name: "IX_Customer_LoyaltyCardNumber",
                table: "Customers");

            migrationBuilder.DropIndex(
                name: "IX_Customer_Phone",
                table: "Customers");

            migrationBuilder.DropIndex(
                name: "IX_OrderItem_Invoice",
                table: "OrderItems");

            migrationBuilder.DropIndex(
                name: "IX_OrderItem_Item",
                table: "OrderItems");

            // Dropping the new name here lets the old IX_SalesInvoices_ReservationId be created on
            // the same column later in Down.
            migrationBuilder.DropIndex(
                name: "IX_SalesInvoice_ReservationId",
                table: "SalesInvoices");
            migrationBuilder.DropIndex(
                name: "IX_CreditNote_CreatedAt",
                table: "CreditNotes");

            migrationBuilder.DropIndex(
                name: "IX_Item_IsActive",
                table: "Items");

            migrationBuilder.DropIndex(
                name: "IX_Item_ItemType",
                table: "Items");

            migrationBuilder.DropIndex(
                name: "IX_OrderItem_Bundle",
                table: "OrderItems");

            migrationBuilder.DropIndex(
                name: "IX_Invoice_FixedAmountDiscountId",
                table: "SalesInvoices");
            migrationBuilder.DropIndex(
                name: "IX_CreditNoteItem_InvoiceItem",
                table: "CreditNoteItems");

            migrationBuilder.DropIndex(
                name: "IX_CreditNoteItem_CreditNote",
                table: "CreditNoteItems");
            migrationBuilder.DropIndex(
                name: "IX_RecipeItem_Recipe",
                table: "RecipeItems");
            // IX_Payment_InvoiceId had no earlier index, so Payments is left with none on
            // SalesInvoiceId after Down.
            migrationBuilder.DropIndex(
                name: "IX_Payment_InvoiceId",
                table: "Payments");

            migrationBuilder.DropIndex(
                name: "IX_Order_ReservationId",
                table: "Orders");
            migrationBuilder.DropIndex(
                name: "IX_PreparedDish_CreatedAt",
                table: "PreparedDishes");

            migrationBuilder.DropIndex(
                name: "IX_PreparedDish_IsActive",
                table: "PreparedDishes");

            migrationBuilder.DropIndex(
                name: "IX_PreparedDishItem_Item",
                table: "PreparedDishItems");

            migrationBuilder.DropIndex(
                name: "IX_PreparedDishItem_Dish",
                table: "PreparedDishItems");

            migrationBuilder.DropIndex(
                name: "IX_Order_Status",
                table: "Orders");

            migrationBuilder.DropIndex(
                name: "IX_Order_Date",
                table: "Orders");

            migrationBuilder.DropIndex(
                name: "IX_Order_ExchangeRate",
                table: "Orders");

            migrationBuilder.DropIndex(
                name: "IX_Order_DueDate",
                table: "Orders");

            migrationBuilder.DropIndex(
                name: "IX_Order_AmendedFrom",
                table: "Orders");

            // Dropping the column discards its stored values. Running Up again fills every row
            // with the 2.2 default, not the values that were there before.
            migrationBuilder.DropColumn(
                name: "MinCashPayment",
                table: "BusinessSettings");

            migrationBuilder.DropColumn(
                name: "OrderEditingAllowedAnytimeDefault",
                table: "BusinessSettings");

            // Recreating the old-named indexes after the new ones are gone returns each column to
            // the index name it had before Up.
            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoices_ReservationId",
                table: "SalesInvoices",
                column: "ReservationId");

            migrationBuilder.CreateIndex(
                name: "IX_OrderItems_SalesInvoiceId",
                table: "OrderItems",
                column: "SalesInvoiceId");

            migrationBuilder.CreateIndex(
                name: "IX_OrderItems_ItemId",
                table: "OrderItems",
                column: "ItemId");

            migrationBuilder.CreateIndex(
                name: "IX_OrderItems_BundleId",
                table: "OrderItems",
                column: "BundleId");

            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoices_FixedAmountDiscountId",
                table: "SalesInvoices",
                column: "FixedAmountDiscountId");

            migrationBuilder.CreateIndex(
                name: "IX_CreditNoteItems_SalesInvoiceItemId",
                table: "CreditNoteItems",
                column: "SalesInvoiceItemId");

            migrationBuilder.CreateIndex(
                name: "IX_CreditNoteItems_CreditNoteId",
                table: "CreditNoteItems",
                column: "CreditNoteId");

            migrationBuilder.CreateIndex(
                name: "IX_RecipeItems_RecipeId",
                table: "RecipeItems",
                column: "RecipeId");

            // The SalesInvoices-prefixed name is put back on Orders.ReservationId, mirroring the
            // drop with the Orders table in Up.
            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoices_ReservationId",
                table: "Orders",
                column: "ReservationId");

            migrationBuilder.CreateIndex(
                name: "IX_PreparedDishItem_ItemId",
                table: "PreparedDishItems",
                column: "ItemId");

            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoices_InvoiceStatus",
                table: "Orders",
                column: "InvoiceStatus");

            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoices_InvoiceDate",
                table: "Orders",
                column: "InvoiceDate");

            migrationBuilder.CreateIndex(
                name: "IX_PreparedDishItem_PreparedDishId",
                table: "PreparedDishItems",
                column: "PreparedDishId");

            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoices_ExchangeRateId",
                table: "Orders",
                column: "ExchangeRateId");

            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoices_DueDate",
                table: "Orders",
                column: "DueDate");

            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoices_AmendedFromInvoiceId",
                table: "Orders",
                column: "AmendedFromInvoiceId");
        }
    }
}
