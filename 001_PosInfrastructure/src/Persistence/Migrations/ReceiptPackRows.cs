/*
 * Adds an optional pack_rows text column of up to 200 characters to sale_lines on upgrade, and
 * drops it on rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Pos.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class ReceiptPackRows : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, existing sale lines need no backfill and read as null; the 200 limit
            // matches the model's PackRows setting.
            migrationBuilder.AddColumn<string>(
                name: "pack_rows",
                table: "sale_lines",
                type: "character varying(200)",
                maxLength: 200,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any pack_rows values already stored are lost here, and re-running Up brings the
            // column back empty.
            migrationBuilder.DropColumn(
                name: "pack_rows",
                table: "sale_lines");
        }
    }
}
