/*
 * Remembers a staff command by its id and request hash, together with the id and type of the
 * result it produced.
 */
namespace PriveLio.Domain.Operations;

public sealed class CommandRecord
{
    public Guid TenantId { get; set; }
    public Guid CommandId { get; set; }
    public string CommandType { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    public string RequestHash { get; set; } = string.Empty;
    public Guid ResultId { get; set; }
    public string ResultType { get; set; } = string.Empty;
    public Guid StaffId { get; set; }
}
