using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Sqlite.Metadata;
using TelnoMex.Core.Data;

#nullable disable

namespace TelnoMex.Core.Migrations.Sqlite
{
    [DbContext(typeof(SqliteAppDbContext))]
    [Migration("20261102181405_Initial")]
    public partial class Initial : Migration
    {
    }
}
