using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using TelnoMex.Core.Data;

#nullable disable

namespace TelnoMex.Core.Migrations.SqlServer
{
    /// <inheritdoc />
    [DbContext(typeof(SqlServerAppDbContext))]
    [Migration("20261102234849_V110Features")]
    public partial class V110Features : Migration
    {
    }
}
