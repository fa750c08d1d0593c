/*
 * Adds pack sizes to the schema. Up gives sale lines a nullable pack text column, then creates
 * product_packs with its checks, two unique indexes and a cascading link to products, and finally
 * attaches a row trigger. Down undoes these steps in reverse order. Up needs the products table
 * and the pos_sync_capture function to exist already, because the foreign key and the trigger both
 * refer to them.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Pos.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class ProductPacks : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable and has no default, so every sale line already stored holds
            // null here after Up. PostgreSQL rejects text longer than 80 characters rather than
            // cutting it.
            migrationBuilder.AddColumn<string>(
                name: "pack_text",
                table: "sale_lines",
                type: "character varying(80)",
                maxLength: 80,
                nullable: true);

            migrationBuilder.CreateTable(
                name: "product_packs",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    product_id = table.Column<int>(type: "integer", nullable: false),
                    name = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    tablets = table.Column<int>(type: "integer", nullable: false),
                    price = table.Column<decimal>(type: "numeric(12,2)", nullable: false),
                    price_typed = table.Column<bool>(type: "boolean", nullable: false),
                    barcode = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_product_packs", x => x.id);
                    table.CheckConstraint("ck_product_packs_barcode_not_blank", "barcode is null or length(trim(barcode)) > 0");
                    table.CheckConstraint("ck_product_packs_name", "name in ('Box', 'Strip', 'Tablet')");
                    table.CheckConstraint("ck_product_packs_price", "price > 0");
                    table.CheckConstraint("ck_product_packs_tablets", "tablets between 1 and 10000");
                    table.ForeignKey(
                        name: "fk_product_packs_product_id",
                        column: x => x.product_id,
                        principalTable: "products",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Nulls count as distinct in this unique index. Any number of packs may have no
            // barcode, but two packs can never share the same barcode.
            migrationBuilder.CreateIndex(
                name: "ux_product_packs_barcode",
                table: "product_packs",
                column: "barcode",
                unique: true);

            // Each product may have only one pack of each name. With three allowed names, a
            // product has at most three packs.
            migrationBuilder.CreateIndex(
                name: "ux_product_packs_product_name",
                table: "product_packs",
                columns: new[] { "product_id", "name" },
                unique: true);

            // Creating the trigger fails, and Up stops, if pos_sync_capture is missing. Once
            // created, the trigger fires after every row that is inserted, updated or deleted.
            migrationBuilder.Sql(
                """create trigger trg_product_packs_sync after insert or update or delete on product_packs for each row execute function pos_sync_capture();""");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(
                "drop trigger if exists trg_product_packs_sync on product_packs;");

            migrationBuilder.DropTable(
                name: "product_packs");

            migrationBuilder.DropColumn(
                name: "pack_text",
                table: "sale_lines");
        }
    }
}
