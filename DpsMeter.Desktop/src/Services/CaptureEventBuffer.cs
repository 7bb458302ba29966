using System.Collections.Concurrent;
using System.Threading;
using DpsMeter.Core.Models;

namespace DpsMeter.Desktop.Services;

/// <summary>Tampon thread-safe entre capture réseau et analyse périodique.</summary>
public class CaptureEventBuffer<T>
{
    private readonly int capacity;
    private readonly ConcurrentQueue<T> queue = new();
    private int queued;
    /// <summary>
    /// This count is never reset, not even by Clear.
    /// </summary>
    private long dropped;

    /// <summary>Crée un tampon borné.</summary>
    /// <param name="capacity">Événements conservés avant de refuser les nouveaux.</param>
    public CaptureEventBuffer(int capacity = 100_000) => this.capacity = capacity;

    /// <summary>Nombre d'événements perdus depuis le démarrage de l'application.</summary>
    public long DroppedCount => Interlocked.Read(ref dropped);

    /// <summary>Ajoute un événement ou refuse la pression mémoire.</summary>
    public bool TryEnqueue(T observation)
    {
        // The slot is reserved before enqueueing so concurrent producers cannot overshoot
        // capacity. A rejected reservation is given back and counted as dropped.
        if (Interlocked.Increment(ref queued) > capacity)
        {
            Interlocked.Decrement(ref queued);
            Interlocked.Increment(ref dropped);
            return false;
        }
        queue.Enqueue(observation);
        return true;
    }

    /// <summary>Retire un lot borné pour éviter de bloquer un cycle.</summary>
    public IReadOnlyList<T> Drain(int maximum = 5_000)
    {
        List<T> result = [];
        // The limit is checked before dequeuing, so no event is taken and then lost. A maximum of
        // zero returns an empty list.
        while (result.Count < maximum && queue.TryDequeue(out T observation))
        {
            // Each removed event frees its reserved slot.
            Interlocked.Decrement(ref queued);
            result.Add(observation);
        }
        return result;
    }

    /// <summary>Vide les événements encore non consommés d'un combat terminé.</summary>
    public void Clear()
    {
        while (queue.TryDequeue(out _)) Interlocked.Decrement(ref queued);
    }
}

/// <summary>Tampon spécialisé pour les événements de combat sémantiques.</summary>
/// <remarks>Conserve l'ancien nom public au-dessus du tampon générique.</remarks>
public sealed class CombatEventBuffer(int capacity = 100_000)
    : CaptureEventBuffer<CombatEvent>(capacity);
