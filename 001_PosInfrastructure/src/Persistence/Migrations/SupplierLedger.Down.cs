/*
 * Rolls back the supplier ledger migration with raw SQL and schema operations, applied in the
 * order written.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Pos.Infrastructure.Persistence;

#nullable disable

namespace Pos.Infrastructure.Persistence.Migrations
{
    public partial class SupplierLedger : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This runs before the table drop because the statement names supplier_ledger; "if
            // exists" lets rollback continue when the trigger is absent.
            migrationBuilder.Sql("drop trigger if exists trg_supplier_ledger_sync on supplier_ledger;");
            migrationBuilder.DropTable(
                name: "supplier_ledger");
            // Dropping the column discards every cashier's stored is_owner value.
            migrationBuilder.DropColumn(
                name: "is_owner",
                table: "cashiers");
        }
    }
}
