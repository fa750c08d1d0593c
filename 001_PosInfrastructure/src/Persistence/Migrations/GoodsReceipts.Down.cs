using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Pos.Infrastructure.Persistence;

#nullable disable

namespace Pos.Infrastructure.Persistence.Migrations
{
    public partial class GoodsReceipts : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removes the sync triggers BEFORE the tables are dropped.
            foreach (var t in SyncedTables)
                migrationBuilder.Sql($"drop trigger if exists trg_{t}_sync on {t};");

            migrationBuilder.DropForeignKey(
                name: "fk_stock_movements_goods_receipt",
                table: "stock_movements");

            migrationBuilder.DropTable(name: "goods_receipt_lines");

            migrationBuilder.DropTable(name: "supplier_products");

            migrationBuilder.DropTable(name: "goods_receipts");

            migrationBuilder.DropIndex(
                name: "ix_stock_movements_goods_receipt_id",
                table: "stock_movements");

            migrationBuilder.DropCheckConstraint(
                name: "ck_stock_movements_kind_values",
                table: "stock_movements");

            migrationBuilder.DropCheckConstraint(
                name: "ck_stock_movements_receipt_link",
                table: "stock_movements");

            migrationBuilder.DropCheckConstraint(
                name: "ck_counters_next_receipt_seq",
                table: "counters");

            migrationBuilder.DropColumn(
                name: "goods_receipt_id",
                table: "stock_movements");

            migrationBuilder.DropColumn(
                name: "next_receipt_seq",
                table: "counters");

            migrationBuilder.AddCheckConstraint(
                name: "ck_stock_movements_kind_values",
                table: "stock_movements",
                sql: "kind in ('in', 'out', 'sale', 'return')");
        }
    }
}
