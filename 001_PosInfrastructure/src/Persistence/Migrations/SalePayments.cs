/*
 * Adds split payments to sales. Up first drops the two sales checks, adds store options and the
 * sales other_paid column, creates the sale_payments table, then re-adds both checks under the
 * same names so they can include other_paid. Down reverses this: it drops the payments table and
 * both checks, removes the new columns, and restores the checks without other_paid.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Pos.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class SalePayments : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropCheckConstraint(
                name: "ck_sales_amounts_non_negative",
                table: "sales");

            migrationBuilder.DropCheckConstraint(
                name: "ck_sales_change",
                table: "sales");

            // The empty-string default fills this column for existing store rows, so the not-null
            // rule holds without a separate update.
            migrationBuilder.AddColumn<string>(
                name: "payment_modes",
                table: "store",
                type: "character varying(60)",
                maxLength: 60,
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<bool>(
                name: "receipt_borders",
                table: "store",
                type: "boolean",
                nullable: false,
                defaultValue: true);

            // Existing sales get 0 here, so the new change formula gives the same result as the
            // old one and old rows still pass the re-added check.
            migrationBuilder.AddColumn<decimal>(
                name: "other_paid",
                table: "sales",
                type: "numeric(12,2)",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.CreateTable(
                name: "sale_payments",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    sale_id = table.Column<long>(type: "bigint", nullable: false),
                    line_no = table.Column<int>(type: "integer", nullable: false),
                    method = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    amount = table.Column<decimal>(type: "numeric(12,2)", nullable: false),
                    reference = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true)
                },
                constraints: table =>
                {
                    // Identity ids come from the database, so inserts leave id unset.
                    table.PrimaryKey("pk_sale_payments", x => x.id);
                    // A payment line of zero or a negative amount is rejected, so a refund cannot
                    // be stored as a negative payment line.
                    table.CheckConstraint("ck_sale_payments_amount_positive", "amount > 0");
                    // The method must be one of these four lower-case values; any other spelling
                    // or case is rejected.
                    table.CheckConstraint("ck_sale_payments_method_values", "method in ('cash', 'bank', 'jazzcash', 'easypaisa')");
                    // Cascade delete means removing a sale also removes its payment lines.
                    table.ForeignKey(
                        name: "fk_sale_payments_sale",
                        column: x => x.sale_id,
                        principalTable: "sales",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.AddCheckConstraint(
                name: "ck_sales_amounts_non_negative",
                table: "sales",
                sql: "subtotal >= 0 and discount >= 0 and total >= 0 and cash_received >= 0 and change >= 0 and return_credit >= 0 and other_paid >= 0");

            // For example, with total 1000, cash_received 500, other_paid 600 and return_credit 0,
            // change must equal 100.
            migrationBuilder.AddCheckConstraint(
                name: "ck_sales_change",
                table: "sales",
                sql: "change = cash_received + other_paid + return_credit - total");

            // Two payment lines in the same sale cannot share a line number, but different sales
            // can each use 1, 2 and so on.
            migrationBuilder.CreateIndex(
                name: "ux_sale_payments_line",
                table: "sale_payments",
                columns: new[] { "sale_id", "line_no" },
                unique: true);
                
// The trigger runs after every row insert, update or delete on sale_payments and calls
// pos_sync_capture.
migrationBuilder.Sql(@"create trigger trg_sale_payments_sync after insert or update or delete on sale_payments for each row execute function pos_sync_capture();", suppressTransaction: false);
migrationBuilder.Sql(SyncQueueAll.FunctionSql());

        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its trigger, index and foreign key.
            migrationBuilder.DropTable(
                name: "sale_payments");

            migrationBuilder.DropCheckConstraint(
                name: "ck_sales_amounts_non_negative",
                table: "sales");

            migrationBuilder.DropCheckConstraint(
                name: "ck_sales_change",
                table: "sales");

            migrationBuilder.DropColumn(
                name: "payment_modes",
                table: "store");

            migrationBuilder.DropColumn(
                name: "receipt_borders",
                table: "store");

            migrationBuilder.DropColumn(
                name: "other_paid",
                table: "sales");

            // These checks are the same as before this migration, without other_paid.
            migrationBuilder.AddCheckConstraint(
                name: "ck_sales_amounts_non_negative",
                table: "sales",
                sql: "subtotal >= 0 and discount >= 0 and total >= 0 and cash_received >= 0 and change >= 0 and return_credit >= 0");

            migrationBuilder.AddCheckConstraint(
                name: "ck_sales_change",
                table: "sales",
                sql: "change = cash_received + return_credit - total");
        }
    }
}
