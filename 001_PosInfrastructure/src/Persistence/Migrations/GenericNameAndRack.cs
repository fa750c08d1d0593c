/*
 * Adds two optional text columns to products, a generic name of up to 80 characters and a rack
 * location of up to 20, plus a non-unique index on the generic name, and Down removes all three.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // prefer jagged arrays over multidimensional

namespace Pos.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class GenericNameAndRack : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing product rows need no value and read as null after the upgrade.
            migrationBuilder.AddColumn<string>(
                name: "generic_name",
                table: "products",
                type: "character varying(80)",
                maxLength: 80,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "rack_location",
                table: "products",
                type: "character varying(20)",
                maxLength: 20,
                nullable: true);

            // Non-unique, so many products may share one generic name.
            migrationBuilder.CreateIndex(
                name: "ix_products_generic_name",
                table: "products",
                column: "generic_name");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped first, while its column still exists.
            migrationBuilder.DropIndex(
                name: "ix_products_generic_name",
                table: "products");

            // Dropping the column discards any generic names already stored, so a rollback loses
            // that data.
            migrationBuilder.DropColumn(
                name: "generic_name",
                table: "products");

            migrationBuilder.DropColumn(
                name: "rack_location",
                table: "products");
        }
    }
}
