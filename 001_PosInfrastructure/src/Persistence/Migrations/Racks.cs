/*
 * Up turns typed shelf names into a racks table. It fills the table from products, adds the sync
 * trigger, queues the rows, and only then adds the foreign key, because the key holds only once
 * every non-null rack_location matches a rack name.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Pos.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class Racks : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "racks",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    name = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_racks", x => x.id);
                });

            migrationBuilder.CreateIndex(
                name: "ux_racks_name",
                table: "racks",
                column: "name",
                unique: true);

            // First, blank or padded values are trimmed, and blank ones become null. Spellings
            // that differ only in case are grouped, and the most used spelling wins, with ties
            // going to the lower "C" (byte) order. For example, "A1"×3 and "a1"×1 give one rack
            // named "A1", and the "a1" products are rewritten to "A1".
            migrationBuilder.Sql(@"
update products set rack_location = nullif(trim(rack_location), '');
insert into racks (name)
    select name from (
        select rack_location as name,
               row_number() over (partition by lower(rack_location) order by count(*) desc, rack_location collate ""C"") as pick
        from products where rack_location is not null group by rack_location) spellings
    where pick = 1 order by name;
update products p set rack_location = r.name from racks r
    where p.rack_location is not null and lower(p.rack_location) = lower(r.name) and p.rack_location <> r.name;", suppressTransaction: false);

            // The trigger is created after the bulk insert, so seeded rows never pass through it.
            migrationBuilder.Sql(
                "create trigger trg_racks_sync after insert or update or delete on racks for each row execute function pos_sync_capture();");

            // This queues those seeded rows directly instead.
            migrationBuilder.Sql(
                "insert into sync_outbox (entity, key, deleted, data) select 'racks', t.id::text, false, to_jsonb(t) from racks t order by t.id;");

            // Renaming a rack cascades to products, and deleting a rack still in use is refused.
            migrationBuilder.Sql(@"alter table products add constraint fk_products_rack foreign key (rack_location) references racks (name)
    on update cascade on delete restrict deferrable initially immediate;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The key must go first, or dropping racks fails.
            migrationBuilder.Sql("alter table products drop constraint if exists fk_products_rack;");

            migrationBuilder.Sql("drop trigger if exists trg_racks_sync on racks;");

            migrationBuilder.DropTable(
                name: "racks");
        }
    }
}
