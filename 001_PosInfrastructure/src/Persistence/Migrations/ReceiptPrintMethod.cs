/*
 * Adds a required receipt_print_method column to counters with a check limiting its values; Down
 * undoes both steps in reverse order.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Pos.Infrastructure.Persistence.Migrations;

/// <summary>
/// Adds the counter's receipt print method (escpos / windowsdriver).
/// </summary>
public partial class ReceiptPrintMethod : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is non-null with a default, so existing counter rows receive escpos and
        // already satisfy the check added next.
        migrationBuilder.AddColumn<string>(
            name: "receipt_print_method",
            table: "counters",
            type: "character varying(16)",
            maxLength: 16,
            nullable: false,
            defaultValue: "escpos");

        migrationBuilder.AddCheckConstraint(
            name: "ck_counters_receipt_print_method",
            table: "counters",
            sql: "receipt_print_method in ('escpos', 'windowsdriver')");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Mirrors Up in reverse: the constraint, which names the column, is dropped before the
        // column.
        migrationBuilder.DropCheckConstraint(
            name: "ck_counters_receipt_print_method",
            table: "counters");

        migrationBuilder.DropColumn(
            name: "receipt_print_method",
            table: "counters");
    }
}
