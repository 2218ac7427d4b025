/*
 * The result for one row of an import batch, with an optional message and the entity it produced.
 */
namespace PriveLio.Domain.Operations;

public sealed class ImportRowResult
{
    public Guid Id { get; set; }
    public Guid BatchId { get; set; }
    public Guid? EntityId { get; set; }
    public string? EntityType { get; set; }
    public string? Message { get; set; }
    public int Row { get; set; }
    public ImportRowStatus Status { get; set; }
}
