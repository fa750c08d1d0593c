/*
 * Extends the till database so goods can be sent back to suppliers: it adds a supplier return
 * header table and its item line table, links stock movements and goods receipts to a return, and
 * gives each counter a supplier return number sequence. Up works in a fixed order. It drops the
 * stock movement kind check, adds the new nullable or defaulted columns, and creates both tables
 * with their checks and keys. It then re-adds the kind check alongside a link check, indexes the
 * new columns, and only then adds foreign keys from the older tables, because supplier_returns
 * must exist first. It ends by creating a row-level change-capture trigger on every table in
 * SyncedTables.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Pos.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Supplier returns: the return header and its lines, the ToSupplier stock
    /// movement link, the replacement link on a delivery and the counter's
    /// supplier return number sequence.
    /// </summary>
    [DbContext(typeof(PosDbContext))]
    [Migration("20261114132505_SupplierReturns")]
    public partial class SupplierReturns : Migration
    {
        /// <summary>
        /// PostgreSQL checks existing rows when a check constraint is added to a table, so every
        /// constraint added here to an older table must already hold for its rows; the new columns
        /// are null or defaulted on those rows, which is what lets them pass.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Widens the movement kind list and adds the supplier return link.
            // The list below is the full value set.
            migrationBuilder.DropCheckConstraint(
                name: "ck_stock_movements_kind_values",
                table: "stock_movements");

            // Nullable so existing movements need no value; the link check added further down then
            // requires it exactly for tosupplier movements.
            migrationBuilder.AddColumn<long>(
                name: "supplier_return_id",
                table: "stock_movements",
                type: "bigint",
                nullable: true);

            // The supplier delivery that replaces this return's goods.
            migrationBuilder.AddColumn<long>(
                name: "replaces_return_id",
                table: "goods_receipts",
                type: "bigint",
                nullable: true);

            // Not null with a default of 1, so every existing counter row starts its supplier
            // return sequence at 1, which lies inside the 1 to 1000000 range checked below.
            migrationBuilder.AddColumn<long>(
                name: "next_supplier_return_seq",
                table: "counters",
                type: "bigint",
                nullable: false,
                defaultValue: 1L);

            // One row per return. Status, decision, outcome, return_no and the cancel columns are
            // tied together by the checks below. Amounts are numeric(12,2), which allows up to ten
            // digits before the point and two after. created_at defaults to clock_timestamp(), the
            // time the row is written rather than the start of its transaction.
            migrationBuilder.CreateTable(
                name: "supplier_returns",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    client_key = table.Column<Guid>(type: "uuid", nullable: false),
                    return_no = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    supplier_id = table.Column<int>(type: "integer", nullable: false),
                    status = table.Column<string>(type: "character varying(12)", maxLength: 12, nullable: false),
                    decision = table.Column<string>(type: "character varying(12)", maxLength: 12, nullable: false),
                    outcome = table.Column<string>(type: "character varying(12)", maxLength: 12, nullable: true),
                    claim_total = table.Column<decimal>(type: "numeric(12,2)", nullable: false),
                    // Null unless the supplier decides on a credit or a refund.
                    agreed_amount = table.Column<decimal>(type: "numeric(12,2)", nullable: true),
                    decision_note = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    notes = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    counter_id = table.Column<int>(type: "integer", nullable: false),
                    created_by = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false),
                    created_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "clock_timestamp()"),
                    set_aside_by = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                    set_aside_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    handed_over_by = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                    handed_over_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    collected_by = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                    supplier_ref = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                    decided_by = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                    decided_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    cancelled_by = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                    cancelled_at = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    cancel_reason = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_supplier_returns", x => x.id);
                    // Boolean equality makes this two-way: a decision of 'credit' or 'refund'
                    // needs an agreed_amount, and 'pending', 'replacement' or 'rejected' must
                    // leave it null.
                    table.CheckConstraint("ck_supplier_returns_agreed", "(agreed_amount is not null) = (decision in ('credit', 'refund'))");
                    // claim_total may be 0, but a set agreed_amount must be above 0, so a credit
                    // of 0.00 is refused.
                    table.CheckConstraint("ck_supplier_returns_amounts", "claim_total >= 0 and (agreed_amount is null or agreed_amount > 0)");
                    // Also two-way: status 'cancelled' needs cancelled_at, and every other status
                    // must have it null. cancelled_by and cancel_reason are not checked.
                    table.CheckConstraint("ck_supplier_returns_cancelled", "(status = 'cancelled') = (cancelled_at is not null)");
                    table.CheckConstraint("ck_supplier_returns_decision_values", "decision in ('pending', 'credit', 'refund', 'replacement', 'rejected')");
                    // A draft has no number and every other status has one, so return_no must be
                    // set when a return leaves draft. The unique index on return_no still allows
                    // many drafts, because PostgreSQL unique indexes treat nulls as distinct by
                    // default.
                    table.CheckConstraint("ck_supplier_returns_number", "(status = 'draft') = (return_no is null)");
                    // Comparison binds tighter than and, so this is two tests: outcome is set
                    // exactly when decision is 'rejected', and a set outcome is 'backonsale' or
                    // 'writtenoff'. For example, decision 'rejected' with a null outcome fails the
                    // first test.
                    table.CheckConstraint("ck_supplier_returns_outcome", "(outcome is not null) = (decision = 'rejected') and (outcome is null or outcome in ('backonsale', 'writtenoff'))");
                    // Only draft and cancelled are linked to other columns, by the checks above;
                    // the set_aside, handed_over and decided columns are not tied to any status
                    // here.
                    table.CheckConstraint("ck_supplier_returns_status_values", "status in ('draft', 'held', 'handedover', 'closed', 'cancelled')");
                    // Restrict keeps a counter or a supplier from being deleted while any return
                    // still refers to it.
                    table.ForeignKey(
                        name: "fk_supplier_returns_counter",
                        column: x => x.counter_id,
                        principalTable: "counters",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_supplier_returns_supplier",
                        column: x => x.supplier_id,
                        principalTable: "suppliers",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "supplier_return_lines",
                columns: table => new
                {
                    id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    return_id = table.Column<long>(type: "bigint", nullable: false),
                    line_no = table.Column<int>(type: "integer", nullable: false),
                    product_id = table.Column<int>(type: "integer", nullable: false),
                    name_snapshot = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    qty = table.Column<int>(type: "integer", nullable: false),
                    reason = table.Column<string>(type: "character varying(12)", maxLength: 12, nullable: false),
                    unit_value = table.Column<decimal>(type: "numeric(12,2)", nullable: false),
                    amount = table.Column<decimal>(type: "numeric(12,2)", nullable: false),
                    // The delivery line the goods came in on, if known.
                    receipt_line_id = table.Column<long>(type: "bigint", nullable: true),
                    batch_no = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                    expiry_date = table.Column<DateOnly>(type: "date", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_supplier_return_lines", x => x.id);
                    table.CheckConstraint("ck_supplier_return_lines_reason_values", "reason in ('expired', 'nearexpiry', 'damaged', 'defective', 'wrongitem', 'recall', 'other')");
                    // Each value is checked on its own: qty must be at least 1, while unit_value
                    // and amount may be 0. For example, qty 3 with unit_value 0 passes, and qty 0
                    // fails.
                    table.CheckConstraint("ck_supplier_return_lines_values", "qty > 0 and unit_value >= 0 and amount >= 0");
                    // Products and delivery lines that a return line refers to cannot be deleted
                    // while that line exists.
                    table.ForeignKey(
                        name: "fk_supplier_return_lines_product",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "fk_supplier_return_lines_receipt_line",
                        column: x => x.receipt_line_id,
                        principalTable: "goods_receipt_lines",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Restrict);
                    // Deleting a return removes its lines with it. The Restrict links from
                    // stock_movements and goods_receipts added below still block deleting any
                    // return that one of their rows points at.
                    table.ForeignKey(
                        name: "fk_supplier_return_lines_return",
                        column: x => x.return_id,
                        principalTable: "supplier_returns",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Serves lookups of movements by return, including the check PostgreSQL makes for the
            // Restrict link when a return is deleted.
            migrationBuilder.CreateIndex(
                name: "ix_stock_movements_supplier_return_id",
                table: "stock_movements",
                column: "supplier_return_id");

            // Re-added after the drop at the top with 'tosupplier' in the list. PostgreSQL
            // validates existing movements against it, so any row whose kind is outside this list
            // makes the step fail.
            migrationBuilder.AddCheckConstraint(
                name: "ck_stock_movements_kind_values",
                table: "stock_movements",
                sql: "kind in ('in', 'out', 'sale', 'return', 'purchase', 'tosupplier')");

            // A two-way link: a tosupplier movement must name a return, and every other kind must
            // leave supplier_return_id null. All existing rows have a null link at this point, so
            // the step succeeds only if none of them has kind 'tosupplier'.
            migrationBuilder.AddCheckConstraint(
                name: "ck_stock_movements_supplier_return_link",
                table: "stock_movements",
                sql: "(kind = 'tosupplier') = (supplier_return_id is not null)");

            migrationBuilder.CreateIndex(
                name: "ix_goods_receipts_replaces_return_id",
                table: "goods_receipts",
                column: "replaces_return_id");

            // Keeps each counter's next supplier return sequence between 1 and 1000000 inclusive.
            migrationBuilder.AddCheckConstraint(
                name: "ck_counters_next_supplier_return_seq",
                table: "counters",
                sql: "next_supplier_return_seq between 1 and 1000000");

            migrationBuilder.CreateIndex(
                name: "ix_supplier_return_lines_product_id",
                table: "supplier_return_lines",
                column: "product_id");

            migrationBuilder.CreateIndex(
                name: "ix_supplier_return_lines_receipt_line",
                table: "supplier_return_lines",
                column: "receipt_line_id");

            migrationBuilder.CreateIndex(
                name: "ux_supplier_return_lines_line",
                table: "supplier_return_lines",
                columns: new[] { "return_id", "line_no" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ix_supplier_returns_counter_id",
                table: "supplier_returns",
                column: "counter_id");

            migrationBuilder.CreateIndex(
                name: "ix_supplier_returns_supplier",
                table: "supplier_returns",
                column: "supplier_id");

            // A second insert that reuses a client_key fails with a unique violation instead of
            // adding another return.
            migrationBuilder.CreateIndex(
                name: "ux_supplier_returns_client_key",
                table: "supplier_returns",
                column: "client_key",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "ux_supplier_returns_return_no",
                table: "supplier_returns",
                column: "return_no",
                unique: true);

            // Added only now because supplier_returns is created above. Restrict stops a return
            // from being deleted while a delivery names it as the return it replaces.
            migrationBuilder.AddForeignKey(
                name: "fk_goods_receipts_replaces_return",
                table: "goods_receipts",
                column: "replaces_return_id",
                principalTable: "supplier_returns",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "fk_stock_movements_supplier_return",
                table: "stock_movements",
                column: "supplier_return_id",
                principalTable: "supplier_returns",
                principalColumn: "id",
                onDelete: ReferentialAction.Restrict);

            // Each table name is placed into the SQL text as written, so it must name a table that
            // exists by now; this loop runs last, after both new tables are created. Each trigger
            // calls pos_sync_capture once per changed row, after every insert, update or delete.
            foreach (var table in SyncedTables)
            {
                migrationBuilder.Sql(
                    $"create trigger trg_{table}_sync after insert or update or delete on {table} for each row execute function pos_sync_capture();");
            }
        }
    }
}
