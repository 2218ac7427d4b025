using System.Threading.Channels;
using PriveLio.Domain.Common;

namespace PriveLio.Application.Imports;

/// <summary>The imports waiting for the worker. In memory: the batch row is the durable copy.</summary>
public sealed class ImportQueue
{
    private readonly Channel<Guid> _channel = Channel.CreateUnbounded<Guid>();

    public ChannelReader<Guid> Reader => _channel.Reader;

    public void Enqueue(Guid batchId) => _channel.Writer.TryWrite(batchId);
}

/// <summary>How much of a file one transaction takes: at most so many rows, and no longer than this.</summary>
public sealed class ImportRunOptions
{
    public int ChunkSize { get; init; } = 500;
    public TimeSpan MaxChunkTime { get; init; } = TimeSpan.FromSeconds(2);
}

/// <summary>A row that could not be written: the import stops, naming the row.</summary>
public sealed class ImportRowException : DomainException
{
    public ImportRowException(int row, string message, Exception inner)
        : base("import.row_failed", $"Row {row}: {message}") => Row = row;

    public int Row { get; }
}
