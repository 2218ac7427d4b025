using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations;

public partial class StaffBackupsSync : Migration
{
}
