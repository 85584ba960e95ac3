using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Lorsalin.Diagnostics.LogHandler;

/// <summary>
/// Canali bounded con drop policy e flush asincrono.
///
/// Architettura a DUE canali separati:
///   - <c>primaryChannel</c>  : record IMPORTANTI (level &gt;= <see cref="LogHandlerOptions.GuaranteedLevel"/>)
///   - <c>secondaryChannel</c>: record INFORMATIVI (level &lt; GuaranteedLevel)
///
/// Il drain consuma <b>sempre</b> prima il canale primario: un burst di
/// record informativi non sottrae capacita' ai record importanti.
///
/// Flush riunificato: i record di entrambi i canali vengono drenati e
/// passati ai sink in un unico batch.
/// </summary>
public sealed class LogPipeline : ILogHandler, IAsyncDisposable
{
    private readonly LogHandlerOptions _options;
    private readonly IReadOnlyList<ILogSink> _sinks;
    private readonly ILogger<LogPipeline>? _selfLogger;
    private readonly Channel<LogRecord> _primaryChannel;
    private readonly Channel<LogRecord> _secondaryChannel;
    private readonly SemaphoreSlim _drainSignal = new(0, 1);
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// One counter per LogLevel value from Trace (0) to None (6); records are only counted here
    /// after a level cast, so any level outside 0..6 would throw inside EnqueueOrDrop and be caught
    /// there.
    /// </summary>
    private readonly long[] _dropByLevel = new long[7]; // indice = (int)LogLevel
    private readonly int _capacity;
    private readonly LogLevel _guaranteed;
    private readonly LogLevel _flushOn;
    private readonly Task _drainLoop;
    private int _disposed;

    public LogPipeline(IOptions<LogHandlerOptions> options, IEnumerable<ILogSink> sinks, ILogger<LogPipeline>? selfLogger = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        // A null Value falls back to default options, so every later read of _options needs no
        // null check.
        _options = options.Value ?? new LogHandlerOptions();
        // Sinks are filtered once at construction; toggling a sink's Enabled flag later has no
        // effect on this pipeline.
        _sinks = sinks.Where(s => s.IsEnabled).ToArray();
        _selfLogger = selfLogger;
        // Capacity is at least 1, so the batch-full test in the drain loop can always be reached.
        _capacity = Math.Max(1, _options.BufferCapacity);
        _guaranteed = _options.GuaranteedLevel;
        _flushOn = _options.FlushOnLevel;

        var mode = _options.DropPolicy.Equals("DropOldest", StringComparison.OrdinalIgnoreCase)
            ? BoundedChannelFullMode.DropOldest
            : BoundedChannelFullMode.DropNewest;

        // Canale informativo: capacita' pari a _capacity con la drop policy
        // configurata; il drain lo consuma dopo il canale primario.
        _secondaryChannel = Channel.CreateBounded<LogRecord>(new BoundedChannelOptions(_capacity)
        {
            FullMode = mode,
            SingleWriter = false,
            SingleReader = true,
            AllowSynchronousContinuations = false
        });

        // Canale importante: FullMode.Wait e capacita' di almeno 256.
        // TryWrite non attende: se il canale e' pieno il record viene
        // riprovato (vedi TryWriteWithRetry) e poi contato come perso.
        _primaryChannel = Channel.CreateBounded<LogRecord>(new BoundedChannelOptions(Math.Max(256, _capacity))
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleWriter = false,
            SingleReader = true,
            AllowSynchronousContinuations = false
        });

        // The drain loop starts before any caller can log, so records written right after
        // construction already have a reader.
        _drainLoop = Task.Run(DrainAsync);
    }

    /// <summary>
    /// Pipeline abilitata a livello globale (master switch / Enabled = false).
    /// Con Enabled=false la <see cref="LogPipeline"/> non accetta record.
    /// </summary>
    public bool IsEnabled => _options.Enabled;

    /// <summary>
    /// Indica se un record del livello e della categoria indicati verrebbe accettato.
    /// </summary>
    public bool IsLevelEnabled(LogLevel level, string? category = null)
    {
        // Enabled is read on every call, so turning the master switch off stops new records
        // immediately without touching queued ones.
        if (!_options.Enabled) return false;
        if (level == LogLevel.None) return false;
        // The minimum level depends on the category, so two categories can filter the same level
        // differently.
        var min = _options.ResolveMin(category);
        return level >= min;
    }

    /// <summary>Somma dei record persi su entrambi i canali, dal costruttore.</summary>
    public long DroppedCount
    {
        get
        {
            long total = 0;
            // Each slot is read atomically, but the total is not a snapshot: drops counted during
            // the loop may or may not be included.
            for (var i = 0; i < _dropByLevel.Length; i++)
                total += Interlocked.Read(ref _dropByLevel[i]);
            return total;
        }
    }

    /// <summary>
    /// Numero di record persi per livello; 0 per livelli fuori intervallo.
    /// </summary>
    public long DroppedAt(LogLevel level)
    {
        // Casts of undefined LogLevel values land here and report 0 instead of throwing.
        if ((int)level < 0 || (int)level >= _dropByLevel.Length) return 0;
        return Interlocked.Read(ref _dropByLevel[(int)level]);
    }

    public void Log(string category, LogLevel level, string message,
        IReadOnlyDictionary<string, object?>? context = null)
    {
        if (!IsLevelEnabled(level, category)) return;

        var record = new LogRecord
        {
            TimestampUtc = DateTimeOffset.UtcNow,
            Category = category,
            Level = level,
            Message = message,
            Context = context
        };
        EnqueueOrDrop(record);
    }

    public void Log(string category, LogLevel level, Exception exception, string? message = null,
        IReadOnlyDictionary<string, object?>? context = null)
    {
        if (!IsLevelEnabled(level, category)) return;

        var record = new LogRecord
        {
            TimestampUtc = DateTimeOffset.UtcNow,
            Category = category,
            Level = level,
            Message = message,
            Exception = exception,
            Context = context
        };
        EnqueueOrDrop(record);
    }

    public void Flush()
    {
        // Sync-over-async wrapper: any failure in draining or dispatch is swallowed so callers of
        // Flush never see an exception.
        try { FlushAsync(CancellationToken.None).GetAwaiter().GetResult(); }
        catch { /* swallow */ }
    }

    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        // Initial capacity is capped at 256; the list grows beyond that when the channels hold
        // more.
        var batch = new List<LogRecord>(Math.Min(256, _capacity));
        // Draining the primary channel first keeps important records ahead of informational ones
        // in the same batch.
        DrainAll(_primaryChannel.Reader, batch, int.MaxValue);
        DrainAll(_secondaryChannel.Reader, batch, int.MaxValue);
        // An empty batch is not passed to the sinks.
        if (batch.Count == 0) return;
        await DispatchAsync(batch, cancellationToken).ConfigureAwait(false);
    }

    private bool EnqueueOrDrop(LogRecord record)
    {
        // Index into _dropByLevel; an out-of-range level makes the increments below throw, and the
        // catch counts it only when the index is valid.
        var level = (int)record.Level;
        try
        {
            if (record.Level >= _guaranteed)
            {
                // Record importante: breve retry prima di contarlo come perso.
                if (TryWriteWithRetry(record))
                {
                    Signal();
                    return true;
                }
                Interlocked.Increment(ref _dropByLevel[level]);
                return false;
            }
            else
            {
                // The count is checked before writing because the informational channel's full
                // mode discards a record instead of failing TryWrite, so a successful write into a
                // full channel still means one record was lost.
                var initiallyAtCapacity = _secondaryChannel.Reader.Count >= _capacity;
                if (_secondaryChannel.Writer.TryWrite(record))
                {
                    // Counted under the new record's level even though the discarded one may have
                    // had a different level.
                    if (initiallyAtCapacity) Interlocked.Increment(ref _dropByLevel[level]); // coda piena -> conta overflow come drop
                    Signal();
                    return true;
                }
                // TryWrite fails here once the writer is completed, e.g. after DisposeAsync.
                Interlocked.Increment(ref _dropByLevel[level]);
                return false;
            }
        }
        catch
        {
            if (level >= 0 && level < _dropByLevel.Length) Interlocked.Increment(ref _dropByLevel[level]);
            return false;
        }
    }

    /// <summary>
    /// Scrittura sul canale primario con retry: fino a 64 tentativi
    /// intervallati da SpinWait(64) prima di arrendersi.
    /// </summary>
    private bool TryWriteWithRetry(LogRecord record)
    {
        if (_primaryChannel.Writer.TryWrite(record)) return true;
        // With 64 retries of SpinWait(64) the caller spins briefly on the logging thread and never
        // blocks or awaits.
        for (var i = 0; i < 64; i++)
        {
            Thread.SpinWait(64);
            if (_primaryChannel.Writer.TryWrite(record)) return true;
        }
        return false;
    }

    private void Signal()
    {
        // Se il semaforo e' gia' rilasciato, non accumulare segnali.
        if (_drainSignal.CurrentCount == 0)
        {
            // CurrentCount can change between the check and Release, so a concurrent release
            // surfaces as SemaphoreFullException and is ignored.
            try { _drainSignal.Release(); }
            catch (SemaphoreFullException) { /* segnale gia' in attesa */ }
            catch (ObjectDisposedException) { /* shutdown */ }
        }
    }

    /// <summary>
    /// Drena fino a <paramref name="maxCount"/> record dal reader passato
    /// e indica se almeno uno ha livello &gt;= <paramref name="flushOn"/>.
    /// </summary>
    private static bool DrainAll(
        ChannelReader<LogRecord> reader,
        List<LogRecord> buffer,
        int maxCount,
        LogLevel flushOn = LogLevel.None)
    {
        var foundImportant = false;
        // maxCount bounds the total size of buffer, not the number read in this call, so records
        // already in the buffer count toward it.
        while (buffer.Count < maxCount && reader.TryRead(out var rec))
        {
            buffer.Add(rec);
            // LogLevel.None disables the urgent-flush detection for this drain.
            if (flushOn != LogLevel.None && rec.Level >= flushOn)
                foundImportant = true;
        }
        return foundImportant;
    }

    private async Task DrainAsync()
    {
        var batch = new List<LogRecord>(Math.Min(256, _capacity));
        // The flush interval is at least 50 ms; e.g. a FlushIntervalMs of 10 becomes 50.
        var interval = TimeSpan.FromMilliseconds(Math.Max(50, _options.FlushIntervalMs));
        var token = _shutdown.Token;

        try
        {
            while (!token.IsCancellationRequested)
            {
                // A fresh timeout per cycle, so each batch waits at most one interval after the
                // previous dispatch before being sent.
                using var timeoutCts = new CancellationTokenSource(interval);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, timeoutCts.Token);
                var foundImportant = false;

                try
                {
                    while (batch.Count < _capacity)
                    {
                        // 1) Primario: viene sempre consumato per primo.
                        foundImportant |= DrainAll(_primaryChannel.Reader, batch, _capacity, _flushOn);
                        // 2) Informativo fino al riempimento del batch.
                        DrainAll(_secondaryChannel.Reader, batch, _capacity);

                        // Fine batch se: qualche record importante oppure batch pieno.
                        if (foundImportant || batch.Count >= _capacity) break;

                        // Waits for new records, the timeout or shutdown; cancellation exits the
                        // inner loop and the partial batch is dispatched below.
                        await _drainSignal.WaitAsync(linked.Token).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) { /* finestra di timeout o shutdown */ }

                if (batch.Count > 0)
                {
                    // None is passed so a shutdown in progress does not cancel delivery of a batch
                    // already drained.
                    await DispatchAsync(batch, CancellationToken.None).ConfigureAwait(false);
                    batch.Clear();
                }
            }
        }
        catch (Exception ex)
        {
            // Any unexpected error ends the loop, and the final flush below still runs.
            _selfLogger?.LogError(ex, "LogPipeline drain error");
        }

        // Flush finale di entrambi i canali su shutdown.
        DrainAll(_primaryChannel.Reader, batch, int.MaxValue);
        // Both writers are already completed at this point during disposal, so no new record can
        // arrive after this drain.
        DrainAll(_secondaryChannel.Reader, batch, int.MaxValue);
        if (batch.Count > 0)
        {
            try { await DispatchAsync(batch, CancellationToken.None).ConfigureAwait(false); }
            catch { /* ultimo tentativo di drenaggio */ }
        }
    }

    private async Task DispatchAsync(IReadOnlyList<LogRecord> batch, CancellationToken cancellationToken)
    {
        foreach (var sink in _sinks)
        {
            try
            {
                await sink.WriteAsync(batch, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _selfLogger?.LogWarning(ex, "Log sink '{Sink}' failed with batch size {Size}", sink.Name, batch.Count);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call disposes; later or concurrent calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Writers are completed before cancelling, so records logged after this point are counted
        // as dropped rather than lost silently in the channel.
        try { _secondaryChannel.Writer.TryComplete(); } catch { }
        try { _primaryChannel.Writer.TryComplete(); } catch { }
        try { _shutdown.Cancel(); } catch { }
        // Wakes the drain loop in case it is waiting on the semaphore.
        try { Signal(); } catch { }
        // Sinks are disposed only after the drain loop has finished its final dispatch.
        try { await _drainLoop.ConfigureAwait(false); } catch { }
        foreach (var sink in _sinks)
        {
            try { await sink.DisposeAsync().ConfigureAwait(false); } catch { }
        }
        // Disposed last, because Signal from a late Log call may still touch it; Signal ignores
        // ObjectDisposedException.
        try { _drainSignal.Dispose(); } catch { }
        try { _shutdown.Dispose(); } catch { }
    }
}
