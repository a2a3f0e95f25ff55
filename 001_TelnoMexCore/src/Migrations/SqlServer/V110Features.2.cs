using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace TelnoMex.Core.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class V110Features : Migration
    {
    }
}
