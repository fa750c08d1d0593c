/*
 * Adds a required language setting to cashiers, limited to 'english' or 'urdu'; Down undoes both
 * steps in reverse order.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Pos.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class CashierLanguage : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The 'english' default fills every existing cashier row, so the non-null column can
            // be added to a table that already has rows.
            migrationBuilder.AddColumn<string>(
                name: "language",
                table: "cashiers",
                type: "character varying(8)",
                maxLength: 8,
                nullable: false,
                defaultValue: "english");

            // Runs after the column is added because its SQL refers to language; any other value
            // is rejected on insert or update.
            migrationBuilder.AddCheckConstraint(
                name: "ck_cashiers_language",
                table: "cashiers",
                sql: "language in ('english', 'urdu')");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropCheckConstraint(
                name: "ck_cashiers_language",
                table: "cashiers");

            migrationBuilder.DropColumn(
                name: "language",
                table: "cashiers");
        }
    }
}
