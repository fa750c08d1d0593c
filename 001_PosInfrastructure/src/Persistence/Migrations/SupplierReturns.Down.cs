/*
 * Undoes the supplier-return schema in dependency order: sync triggers first, then foreign keys,
 * then the tables, then indexes, checks and columns, and finally the original stock-movement kind
 * check.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Pos.Infrastructure.Persistence.Migrations;

public partial class SupplierReturns : Migration
{
    /// <summary>
    /// Each listed table has a trigger named trg_&lt;table&gt;_sync, so the loop drops
    /// trg_supplier_returns_sync and trg_supplier_return_lines_sync.
    /// </summary>
    private static readonly string[] SyncedTables =
        { "supplier_returns", "supplier_return_lines" };

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The "if exists" clause lets the rollback go on when a trigger is already gone.
        foreach (var table in SyncedTables)
            migrationBuilder.Sql($"drop trigger if exists trg_{table}_sync on {table};");

        // PostgreSQL refuses to drop a table that a foreign key still references, so both links go
        // first.
        migrationBuilder.DropForeignKey(
            name: "fk_goods_receipts_replaces_return",
            table: "goods_receipts");

        migrationBuilder.DropForeignKey(
            name: "fk_stock_movements_supplier_return",
            table: "stock_movements");

        migrationBuilder.DropTable(
            name: "supplier_return_lines");

        migrationBuilder.DropTable(
            name: "supplier_returns");

        migrationBuilder.DropIndex(
            name: "ix_stock_movements_supplier_return_id",
            table: "stock_movements");

        migrationBuilder.DropCheckConstraint(
            name: "ck_stock_movements_kind_values",
            table: "stock_movements");

        migrationBuilder.DropCheckConstraint(
            name: "ck_stock_movements_supplier_return_link",
            table: "stock_movements");

        migrationBuilder.DropIndex(
            name: "ix_goods_receipts_replaces_return_id",
            table: "goods_receipts");

        migrationBuilder.DropCheckConstraint(
            name: "ck_counters_next_supplier_return_seq",
            table: "counters");

        migrationBuilder.DropColumn(
            name: "supplier_return_id",
            table: "stock_movements");

        migrationBuilder.DropColumn(
            name: "replaces_return_id",
            table: "goods_receipts");

        migrationBuilder.DropColumn(
            name: "next_supplier_return_seq",
            table: "counters");

        // PostgreSQL checks existing rows here, so any kind outside this list makes the step fail.
        migrationBuilder.AddCheckConstraint(
            name: "ck_stock_movements_kind_values",
            table: "stock_movements",
            sql: "kind in ('in', 'out', 'sale', 'return', 'purchase')");
    }
}
