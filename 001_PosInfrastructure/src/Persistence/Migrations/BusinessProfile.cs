/*
 * Up adds five business-profile columns to the single-row store table, and Down drops them so the
 * migration can be reversed.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Pos.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class BusinessProfile : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so the existing store row needs no value and keeps null.
            migrationBuilder.AddColumn<string>(
                name: "business_features",
                table: "store",
                type: "character varying(2000)",
                maxLength: 2000,
                nullable: true);

            // The column is not null, so the default fills the existing row; without it, adding
            // the column to a populated table would fail.
            migrationBuilder.AddColumn<string>(
                name: "business_type",
                table: "store",
                type: "character varying(30)",
                maxLength: 30,
                nullable: false,
                defaultValue: "general");

            // Nullable: a store without a footer line or a logo keeps null.
            migrationBuilder.AddColumn<string>(
                name: "receipt_footer",
                table: "store",
                type: "character varying(200)",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<byte[]>(
                name: "receipt_logo",
                table: "store",
                type: "bytea",
                nullable: true);

            // The default fills the existing row with false; it is dropped right after, because
            // the model declares no default and the app always sends the value.
            migrationBuilder.AddColumn<bool>(
                name: "scan_sound",
                table: "store",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.Sql("alter table store alter column scan_sound drop default;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any saved profile values, so a rollback loses them.
            migrationBuilder.DropColumn(
                name: "business_features",
                table: "store");

            migrationBuilder.DropColumn(
                name: "business_type",
                table: "store");

            migrationBuilder.DropColumn(
                name: "receipt_footer",
                table: "store");

            migrationBuilder.DropColumn(
                name: "receipt_logo",
                table: "store");

            migrationBuilder.DropColumn(
                name: "scan_sound",
                table: "store");
        }
    }
}
