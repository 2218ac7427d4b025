using PriveLio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace PriveLio.Infrastructure.Persistence.Migrations
{
    internal partial class StoreDbContextModelSnapshot : ModelSnapshot
    {
    }
}
