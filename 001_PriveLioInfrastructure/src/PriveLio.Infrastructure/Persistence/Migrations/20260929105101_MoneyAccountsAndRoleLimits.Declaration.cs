#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
using Microsoft.EntityFrameworkCore.Migrations;

namespace PriveLio.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
public partial class MoneyAccountsAndRoleLimits : Migration
{
}
