using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using TelnoMex.Core.Data;

#nullable disable

namespace TelnoMex.Core.Migrations.Sqlite
{
    /// <inheritdoc />
    [DbContext(typeof(SqliteAppDbContext))]
    [Migration("20261102234849_V110Features")]
    public partial class V110Features : Migration
    {
    }
}
