using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PriveLio.Infrastructure.Persistence;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations;

[DbContext(typeof(StoreDbContext))]
[Migration("20260928185629_InitialStore")]
public partial class InitialStore : Migration
{
}
