/*
 * Registers an Entity Framework Core migration for StoreDbContext, identified by its timestamped
 * migration id through the DbContext and Migration attributes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PriveLio.Infrastructure.Persistence.Migrations;

[DbContext(typeof(StoreDbContext))]
[Migration("20261009092235_BillingScaleTakeOver")]
public partial class BillingScaleTakeOver : Migration
{
    /// <summary>
    /// Empty parameterless constructor, so Entity Framework Core can create this migration by
    /// reflection.
    /// </summary>
    public BillingScaleTakeOver()
    {
    }
}
