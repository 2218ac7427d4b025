using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Sync;

/// <summary>
/// O que já foi mandado para o <b>servidor</b>, por tipo de evento de espelho, para não repetir o
/// mesmo instantâneo a cada ciclo.
///
/// <para>Nasce <b>fria</b> a cada subida: o primeiro envio depois de um reinício sempre confere
/// contra o último evento gravado — a memória é só para NÃO repetir no mesmo processo.</para>
/// </summary>
public sealed class CloudSnapshotMemory
{
    private readonly ConcurrentDictionary<string, Sent?> _sent = new();
    private readonly ConcurrentDictionary<string, DateTime> _checked = new();

    /// <summary>
    /// O <c>{identityHash, contentHash}</c> mais recente para o tipo de evento: primeiro a memória
    /// em processo; sem ela, o último evento de saída da filial com esse tipo. Uma consulta que
    /// <b>falha</b> volta a ser apenas a memória em processo.
    /// </summary>
    internal async Task<Sent?> LastAsync(IStoreDb db, Guid branchId, string eventType, CancellationToken ct)
    {
        if (_sent.TryGetValue(eventType, out var remembered)) return remembered;

        try
        {
            var row = await db.OutboxEvents.AsNoTracking()
                .Where(e => e.BranchId == branchId && e.EventType == eventType)
                .OrderByDescending(e => e.Sequence)
                .Select(e => new { e.PayloadJson, e.OccurredAtUtc })
                .FirstOrDefaultAsync(ct);

            Sent? sent = null;
            if (row is not null)
            {
                // Payload inválido / ausente → Sent == null = sem memória, reenvia/confere (nunca
                // quebra).
                try
                {
                    var root = JsonDocument.Parse(row.PayloadJson).RootElement;
                    if (root.TryGetProperty("identityHash", out var i)
                        && root.TryGetProperty("contentHash", out var c))
                        sent = new Sent(i.GetString() ?? string.Empty, c.GetString() ?? string.Empty, row.OccurredAtUtc);
                }
                catch (JsonException) { /* sem memória — igual ao fluxo de ausência */ }
            }

            // GetOrAdd, nunca Set: um Remember()/ForceNext() concorrente que tenha gravado enquanto
            // a consulta rodava vence. GetOrAdd é atômico: só grava se a chave ainda não existir.
            return _sent.GetOrAdd(eventType, sent);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || ct.IsCancellationRequested)
        {
            // Uma falha de LEITURA nunca derruba o envio: sem memória, reenvia/confere.
            return _sent.TryGetValue(eventType, out var remembered2) ? remembered2 : null;
        }
    }

    internal void Remember(string eventType, Sent? sent) => _sent[eventType] = sent;

    internal void ForceNext(string eventType)
    {
        _sent[eventType] = null;
        _checked.TryRemove(eventType, out _);
    }

    /// <summary>
    /// Verdadeiro no máximo uma vez a cada <paramref name="every"/> por tipo de evento; um relógio
    /// que volta para trás libera a verificação. Memória em processo, nasce fria.
    /// </summary>
    internal bool Due(string eventType, DateTime now, TimeSpan every)
    {
        if (_checked.TryGetValue(eventType, out var last) && now - last < every && now >= last) return false;
        _checked[eventType] = now;
        return true;
    }

    public sealed record Sent(string Identity, string Content, DateTime AtUtc);
}
