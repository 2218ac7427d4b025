using PriveLio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace PriveLio.Infrastructure;

/// <summary>
/// Lets `dotnet ef migrations add` create the context without booting the app.
/// The target is a throwaway file; it is never executed against. Uses the same
/// single-store provider configuration the application runs with.
/// </summary>
public sealed class DesignTimeFactory : IDesignTimeDbContextFactory<StoreDbContext>
{
    public StoreDbContext CreateDbContext(string[] args)
    {
        var options = new DbContextOptionsBuilder<StoreDbContext>();
        options.Configure(Path.Combine(Path.GetTempPath(), "privelio-design.db"));
        return new StoreDbContext(options.Options);
    }
}
