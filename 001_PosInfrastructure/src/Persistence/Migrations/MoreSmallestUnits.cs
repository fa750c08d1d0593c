/*
 * Each direction swaps the product pack name check by dropping it and then re-adding it under the
 * same name, so the same constraint name always exists after Up or Down.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Pos.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class MoreSmallestUnits : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old check must go first, because the new one reuses its name and adding it while
            // the old one exists would clash.
            migrationBuilder.DropCheckConstraint(
                name: "ck_product_packs_name",
                table: "product_packs");

            migrationBuilder.AddCheckConstraint(
                name: "ck_product_packs_name",
                table: "product_packs",
                sql: "name in ('Box', 'Strip', 'Tablet', 'Capsule', 'Sachet', 'Ampoule', 'Vial', 'Piece')");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropCheckConstraint(
                name: "ck_product_packs_name",
                table: "product_packs");

            // PostgreSQL checks existing rows when a constraint is added, so Down fails while any
            // pack is still named Sachet, Ampoule, Vial or Piece.
            migrationBuilder.AddCheckConstraint(
                name: "ck_product_packs_name",
                table: "product_packs",
                sql: "name in ('Box', 'Strip', 'Tablet', 'Capsule')");
        }
    }
}
