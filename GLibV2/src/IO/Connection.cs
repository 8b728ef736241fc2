/*
 * Runs request/response exchanges described by Protocal objects over serial ports and TCP client
 * sockets. The public entry points dispatch on the ConnParam subtype to a transport routine. That
 * routine builds the outgoing bytes with TryGenerateOrder, writes them, and feeds everything
 * received to the protocol's analysis callback through TryRead until analysis succeeds or the
 * protocol's Interval runs out. Serial routines first take a per-port SemaphoreSlim from a
 * registry guarded by reader-writer locks, so SerialConnParamInLock must register a port before
 * any serial call. Each call opens and closes its own port or socket, and analysis errors are
 * written to Trace.
 */
using GLibV2.Protocals;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipelines;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace GLibV2.IO
{
    /// <summary>
    /// Holds only static state, so the semaphore registries and locks below are shared by every
    /// caller in the process.
    /// </summary>
    public static class Connection
    {
        #region Dynamic

        /// <summary>
        /// 動的型でない場合はnullを返却する
        /// </summary>
        /// <param name="connParam"></param>
        /// <param name="p"></param>
        /// <param name="vp"></param>
        /// <param name="token"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static async Task<object?> RunProtocalAsync(ConnParam connParam, Protocal p, VerifyParams? vp = null, CancellationToken token = default, params object[] args)
        {
            // Serial parameters go to RunSeriaDynamicAsync and client-side TCP parameters go to
            // RunTcpClientDynamicAsync. TCP server parameters and any other ConnParam subtype
            // yield null without touching I/O.
            var re = connParam switch
            {
                SerialConnParam u => await RunSeriaDynamicAsync(u, p, vp, token, args)!,
                TcpConnParam u when !u.IsServer => await RunTcpClientDynamicAsync(u, p, vp, token, args)!,
                _ => null
            };
            // When the value produced by the protocol is itself a Task that has faulted, null is
            // returned in its place rather than the faulted task.
            if (re is Task t && t.IsFaulted)
            {
                return null;
            }
            return re;
        }

        /// <summary>
        /// Opens a fresh TcpClient per call. In Ask mode it writes the order once, then accumulates
        /// reads until TryAnalysis accepts the buffer or the Interval timer cancels the loop. Other
        /// modes connect and return null.
        /// </summary>
        private static async Task<object?> RunTcpClientDynamicAsync(TcpConnParam tcpConnParam, Protocal p, VerifyParams? vp, CancellationToken token, params object[] args)
        {
            object? result = null;
            var (ip, port, isServer) = tcpConnParam;
            // Server parameters are rejected here as well as being filtered out by the switch in
            // RunProtocalAsync.
            if (isServer) { throw new ArgumentOutOfRangeException(nameof(tcpConnParam)); }
            // IPAddress.Parse accepts only a literal address and throws FormatException otherwise;
            // host names are not resolved.
            var _endPoint = new IPEndPoint(IPAddress.Parse(ip), port);
            using var _tc = new TcpClient();
            try
            {
                await _tc.ConnectAsync(_endPoint, token);
                using NetworkStream _stream = _tc.GetStream();
                switch (p.Mode)
                {
                    case ProtocalMode.Ask:
                        {
                            // TryGenerateOrder reports failure through its out exception, which is
                            // rethrown so the caller sees the generation error itself.
                            if (!p.TryGenerateOrder(out byte[]? order, out var e, vp, args)) { throw e; }
                            // intervalSource is cancelled only by the timer, and compositCancel
                            // links it with the caller's token, so either the Interval elapsing or
                            // caller cancellation stops the read loop.
                            using var intervalSource = new CancellationTokenSource();
                            using var compositCancel = CancellationTokenSource.CreateLinkedTokenSource(token, intervalSource.Token);
                            await _stream.WriteAsync(order.AsMemory(0, order.Length), token);
                            // Interval must be set, since Value on a null TimeSpan? throws
                            // InvalidOperationException. AutoReset false makes the timer fire
                            // once, and it starts after the write, so Interval measures only the
                            // wait for the reply.
                            using var interval = new System.Timers.Timer(p.Interval!.Value.TotalMilliseconds) { AutoReset = false };
                            interval.Elapsed += (_, _) => { intervalSource.Cancel(); };
                            interval.Start();
                            // Keeps every byte received so far, and analysis always sees the reply
                            // from its first byte. For example, 10 bytes followed by 6 bytes are
                            // analysed as 10 bytes and then as all 16.
                            List<byte> fullArray = new();
                            // A timeout ends the loop in one of two ways. The check at the loop
                            // top returns quietly and leaves result null, while a cancellation
                            // arriving during ReadAsync surfaces here as an
                            // OperationCanceledException.
                            await Task.Run(async () =>
                            {
                                while (true)
                                {
                                    if (compositCancel.IsCancellationRequested) { return; }
                                    var buff = new byte[1024];
                                    // l is the count actually read, and the range copies only
                                    // those bytes out of the 1024-byte scratch buffer.
                                    var l = await _stream.ReadAsync(buff, compositCancel.Token);
                                    fullArray.AddRange(buff[..l]);
                                    // The out parameter writes the captured local result, which
                                    // becomes the method's return value; the loop ends on the
                                    // first successful analysis.
                                    if (p.TryAnalysis(fullArray.ToArray(), out result, out _)) { return; }
                                    // Pauses 50 ms between reads so more of the reply can arrive
                                    // before the next analysis.
                                    Task.Delay(50).Wait();
                                }
                            }, compositCancel.Token);
                            break;
                        }
                    default: break;
                }
                // Null for non-Ask modes or when the loop stopped before any analysis succeeded.
                return result;
            }
            catch { throw; }
            finally { _tc.Close(); }
        }

        /// <summary>
        /// Serialises access to one serial port through its registered semaphore, opens the port,
        /// and in Ask mode writes the order and reads through a PipeReader until TryAnalysis
        /// succeeds or Interval elapses.
        /// </summary>
        private static async Task<object?> RunSeriaDynamicAsync(SerialConnParam serialConnParam, Protocal p, VerifyParams? vp, CancellationToken token, params object[] args)
        {
            var (portName, baudRate) = serialConnParam;
            AnalysisException? _anaex = null;
            try
            {
                // The dictionary lookup throws KeyNotFoundException if SerialConnParamInLock was
                // not called for this parameter.
                var _semaphoreSlim = GetSemaphoreSlim(serialConnParam);
                // Interval is used twice: once as the longest wait for the port's semaphore and
                // again as the reply timeout. With an Interval of 2 s, a call can therefore take
                // about 4 s before giving up.
                if (!await _semaphoreSlim.WaitAsync(p.Interval!.Value))
                {
                    // Contention is reported as TimeoutException. The semaphore was not acquired,
                    // so this throw happens before the try whose finally releases it.
                    throw new TimeoutException($"{portName}被其他任务占用，暂时无法使用");
                }
                using SerialPort _sp = new(portName, baudRate);
                try
                {
                    _sp.Open();
                    using Stream _stream = _sp.BaseStream;
                    // The PipeReader buffers incoming bytes, and bytes not consumed stay in the
                    // pipe for the next ReadAsync.
                    PipeReader _reader = PipeReader.Create(_stream);
                    switch (p.Mode)
                    {
                        case ProtocalMode.Ask:
                            {
                                if (!p.TryGenerateOrder(out byte[]? order, out var n, vp, args)) { throw n; }
                                using CancellationTokenSource cts_ana = new();
                                using CancellationTokenSource cts_ana2 = CancellationTokenSource.CreateLinkedTokenSource(token, cts_ana.Token);
                                var ct_ana2 = cts_ana2.Token;
                                // ReadAsync below is called without a token, so disposing the
                                // stream on cancellation is what breaks off a pending read.
                                ct_ana2.Register(() => { _stream.Dispose(); });
                                object? _result = null;
                                Task _anaTask = Task.Run(async () =>
                                {
                                    // The write runs inside the task, so sending and the read loop
                                    // share the same background thread.
                                    _sp.Write(order, 0, order.Length);
                                    while (!ct_ana2.IsCancellationRequested)
                                    {
                                        ReadResult reader;
                                        // Polls BytesToRead every 10 ms and calls ReadAsync only
                                        // once data is waiting, so the loop re-checks cancellation
                                        // between polls instead of parking inside ReadAsync.
                                        if (_sp.BytesToRead > 0) { reader = await _reader.ReadAsync(); }
                                        else { await Task.Delay(10); continue; }
                                        ReadOnlySequence<byte> buffer = reader.Buffer;
                                        // TryRead hands the whole unconsumed buffer to
                                        // TryAnalysis. On success it slices the buffer to its end,
                                        // so the AdvanceTo below marks everything consumed.
                                        if (TryRead(ref buffer, p.TryAnalysis, out _result, out _anaex))
                                        {
                                            // Clears any analysis error so that a successful
                                            // exchange is not thrown as a failure at the end.
                                            _anaex = null;
                                            _reader.AdvanceTo(buffer.Start, buffer.End);
                                            _reader.Complete();
                                            break;
                                        }
                                        else { _reader.AdvanceTo(buffer.Start, buffer.End); }
                                    }
                                }, ct_ana2);
                                // The countdown starts after the task is launched, so Interval
                                // covers the write as well as the reply.
                                cts_ana.CancelAfter(p.Interval!.Value);
                                await _anaTask;
                                // When the loop ended without success, the last analysis failure
                                // is thrown to the caller.
                                if (_anaex != null) { throw _anaex; }
                                // Null when cancellation ended the loop before any analysis
                                // succeeded.
                                return _result;
                            }
                        default: break;
                    }
                    return null;
                }
                catch { throw; }
                finally
                {
                    // Logs the last analysis error before the port's semaphore is released.
                    if (_anaex != null)
                    {
                        Trace.WriteLine($"AnalysisEx: {portName} Msg: {_anaex.Message}");
                    }
                    // Released in finally, so the port is freed even when opening, writing or
                    // analysis throws.
                    _semaphoreSlim.Release();
                }
            }
            catch (TaskCanceledException)
            {
                // Cancellation from either the caller's token or the Interval is rethrown with a
                // fixed message; the original exception is not kept as inner exception.
                throw new TaskCanceledException(@"任务被取消或超时");
            }
            catch
            {
                throw;
            }
        }

        #endregion

        #region General

        /// <summary>
        /// Generic counterpart of RunProtocalAsync: TCP server parameters and unknown subtypes give
        /// default(T).
        /// </summary>
        public static async Task<T?> RunProtocalGenAsync<T>(ConnParam connParam, Protocal<T> p, VerifyParams? vp, CancellationToken token, params object[] args)
        {
            var re = connParam switch
            {
                SerialConnParam u => await RunSeriaGenAsync(u, p, vp, token, args)!,
                TcpConnParam u when !u.IsServer => await RunTcpClientGenAsync(u, p, vp, token, args)!,
                _ => default
            };
            return re;
        }
        /// <summary>
        /// In Ask mode the reader task starts before the write and is given 50 ms on either side of
        /// it before the Interval countdown begins. Send mode writes once and returns default.
        /// </summary>
        private static async Task<T?> RunTcpClientGenAsync<T>(TcpConnParam tcpConnParam, Protocal<T> pGen, VerifyParams? vp, CancellationToken token, params object[] args)
        {
            var (ip, port, isServer) = tcpConnParam;
            if (isServer) { throw new ArgumentOutOfRangeException(nameof(tcpConnParam)); }
            var _endPoint = new IPEndPoint(IPAddress.Parse(ip), port);
            T? _result;
            AnalysisException? _anaex = null;
            try
            {
                using var _tc = new TcpClient();
                await _tc.ConnectAsync(_endPoint, token);
                using NetworkStream _stream = _tc.GetStream();
                try
                {
                    PipeReader _reader = PipeReader.Create(_stream);
                    switch (pGen.Mode)
                    {
                        case ProtocalMode.Ask:
                            {
                                if (!pGen.TryGenerateOrder(out byte[]? order, out var e, vp, args)) { throw e; }
                                using CancellationTokenSource cts_ana = new();
                                using CancellationTokenSource cts_ana2 = CancellationTokenSource.CreateLinkedTokenSource(token, cts_ana.Token);
                                var ct_ana2 = cts_ana2.Token;
                                // The reader's ReadAsync has no token, so disposing the stream is
                                // what ends a read blocked on the socket when the Interval or the
                                // caller cancels.
                                ct_ana2.Register(() => { _stream.Dispose(); });
                                _result = default;
                                Task _anaTask = Task.Run(async () =>
                                {
                                    while (!ct_ana2.IsCancellationRequested)
                                    {
                                        // Unlike the serial routines there is no BytesToRead poll
                                        // here; the loop waits inside ReadAsync until data arrives
                                        // or the stream is disposed.
                                        ReadResult reader = await _reader.ReadAsync();
                                        ReadOnlySequence<byte> buffer = reader.Buffer;
                                        if (TryRead(ref buffer, pGen.TryAnalysisGen, out _result, out _anaex))
                                        {
                                            _anaex = null;
                                            _reader.AdvanceTo(buffer.Start, buffer.End);
                                            _reader.Complete();
                                            break;
                                        }
                                        else { _reader.AdvanceTo(buffer.Start, buffer.End); }
                                    }
                                }, ct_ana2);
                                // Starts the reader first and gives it 50 ms so that it is already
                                // waiting when the order goes out.
                                await Task.Delay(50);
                                _stream.Write(order, 0, order.Length);
                                await Task.Delay(50);
                                // The countdown starts only after both delays and the write. With
                                // an Interval of 1 s, the exchange can run for about 1.1 s.
                                cts_ana.CancelAfter(pGen.Interval!.Value);
                                // Unlike the serial routines, a remaining analysis error is not
                                // thrown here. It is only traced in the finally, and _result,
                                // which is default on failure, is returned.
                                await _anaTask;
                                break;
                            }
                        case ProtocalMode.Send:
                            if (!pGen.TryGenerateOrder(out byte[]? order_samp, out var e_samp, vp, args)) { throw e_samp; }
                            // Disposes the stream if the caller cancels during the write; the
                            // registration is removed when the block exits.
                            using (token.Register(() => { _stream.Dispose(); }))
                            {
                                _result = default;
                                await _stream.WriteAsync(order_samp, 0, order_samp.Length);
                            }
                            break;
                        default:
                            _result = default;
                            break;
                    }
                }
                catch { throw; }
                finally
                {
                    if (_anaex != null)
                    {
                        Trace.WriteLine($"AnalysisEx: {_endPoint} Msg: {_anaex.Message}");
                    }
                }
            }
            catch { throw; }
            // default(T) for Send mode and for modes without a case.
            return _result;
        }

        #endregion

        #region TcpServer

        /// <summary>
        /// 全体监听请求的线程队列
        /// </summary>
        public static Queue<Task> ConnectedClientTasks = new();

        private async static Task<object?> RunTcpSeverProtocalAsync(TcpConnParam tcpConnParam, Protocal p, VerifyParams? vp, CancellationToken token, params object[] args)
        {
            var (ip, port, isServer) = tcpConnParam;
            // Requires server parameters, the reverse of the client routines above.
            if (!isServer) { throw new ArgumentOutOfRangeException(nameof(tcpConnParam)); }
            var _endPoint = new IPEndPoint(IPAddress.Parse(ip), port);
            TcpListener _litener = new(_endPoint);
            object? result = null;
            try
            {
                _litener.Start();
                // The accept loop has no normal exit. An exception ends it and is swallowed by the
                // catch, after which the listener is stopped and null is returned.
                while (true)
                {
                    using TcpClient _tc = await _litener.AcceptTcpClientAsync();
                    using var stream = _tc.GetStream();
                    var task = Task.Run(() =>
                    {
                    });
                    ConnectedClientTasks.Enqueue(task);
                }
            }
            catch
            {

            }
            finally
            {
                _litener.Stop();
            }
            return result;
        }


        #endregion

        /// <summary>
        /// Every log call below uses the null-conditional operator, so logging runs only when this
        /// field holds a logger.
        /// </summary>
        private static readonly Logger logger = null;

        #region SeriaLibrary

        /// <summary>
        /// _serialLock guards _serialSemaphores and _clientLock guards _clientSemaphores. Each
        /// semaphore is created with count 1, so only one operation at a time holds a given port,
        /// and keys match by the ConnParam type's equality.
        /// </summary>
        private readonly static ReaderWriterLockSlim _serialLock = new();
        private readonly static ReaderWriterLockSlim _clientLock = new();
        private readonly static Dictionary<SerialConnParam, SemaphoreSlim> _serialSemaphores = new();
        private readonly static Dictionary<TcpConnParam, SemaphoreSlim> _clientSemaphores = new();

        /// <summary>
        /// 锁定串连接
        /// </summary>
        /// <param name="serialConnParam"></param>
        /// <returns></returns>
        public static bool SerialConnParamInLock(SerialConnParam serialConnParam)
        {
            // Takes the write lock because the dictionary is mutated. A duplicate registration
            // returns false and keeps the semaphore already stored.
            _serialLock.EnterWriteLock();
            try { return _serialSemaphores.TryAdd(serialConnParam, new SemaphoreSlim(1, 1)); }
            finally { _serialLock.ExitWriteLock(); }
        }
        /// <summary>
        /// 手动Dispose
        /// </summary>
        /// <param name="serialConnParam"></param>
        /// <returns></returns>
        public static bool SerialConnParamOutLock(SerialConnParam serialConnParam)
        {
            _serialLock.EnterWriteLock();
            try
            {
                // Returns false when the parameter was never registered; slim is then null and
                // disposal is skipped.
                var re = _serialSemaphores.Remove(serialConnParam, out var slim);
                slim?.Dispose();
                return re;
            }
            finally { _serialLock.ExitWriteLock(); }
        }

        /// <summary>
        /// TCP counterparts of the serial registration methods, working on _clientSemaphores under
        /// _clientLock.
        /// </summary>
        public static bool TcpConnParamInLock(TcpConnParam tcpConnParam)
        {
            _clientLock.EnterWriteLock();
            try { return _clientSemaphores.TryAdd(tcpConnParam, new SemaphoreSlim(1, 1)); }
            finally { _clientLock.ExitWriteLock(); }
        }
        public static bool TcpConnParamOutLock(TcpConnParam tcpConnParam)
        {
            _clientLock.EnterWriteLock();
            try
            {
                var re = _clientSemaphores.Remove(tcpConnParam, out var slim);
                slim?.Dispose();
                return re;
            }
            finally { _clientLock.ExitWriteLock(); }
        }

        private static SemaphoreSlim GetSemaphoreSlim(SerialConnParam serialConnParam)
        {
            // A read lock lets lookups run concurrently while blocking registration changes. An
            // unregistered key makes the indexer throw KeyNotFoundException, which propagates to
            // the caller.
            _serialLock.EnterReadLock();
            try
            {
                return _serialSemaphores[serialConnParam];
            }
            catch { throw; }
            finally { _serialLock.ExitReadLock(); }
        }

        private static SemaphoreSlim GetSemaphoreSlim(TcpConnParam tcpConnParam)
        {
            _clientLock.EnterReadLock();
            try
            {
                return _clientSemaphores[tcpConnParam];
            }
            catch { throw; }
            finally { _clientLock.ExitReadLock(); }
        }

        /// <summary>
        /// Synchronous Try-style variant: exceptions from locking, opening, generation or the read
        /// task are caught into ex instead of being thrown. It returns true only when analysis
        /// succeeded and the result is not null.
        /// </summary>
        public static bool TryRunProtocalSerialGen<T>(SerialConnParam serialConnParam, Protocal<T> pGen, VerifyParams? vp, out T? result, out Exception? ex, params object[] args)
        {
            var (portName, baudRate) = serialConnParam;
            AnalysisException? _anaex = null;
            T? _result = default;
            var _analysed = false;
            try
            {
                var _semaphoreSlim = GetSemaphoreSlim(serialConnParam);
                // Blocks the calling thread for up to Interval waiting for the port.
                if (!_semaphoreSlim.Wait(pGen.Interval!.Value))
                {
                    result = _result;
                    ex = new TimeoutException($"{portName}被其他任务占用，暂时无法使用");
                    return false;
                }
                try
                {
                    using SerialPort _sp = new(portName, baudRate);
                    _sp.Open();
                    using Stream _stream = _sp.BaseStream;
                    PipeReader _reader = PipeReader.Create(_stream);
                    switch (pGen.Mode)
                    {
                        case ProtocalMode.Ask:
                            {
                                if (!pGen.TryGenerateOrder(out byte[]? order, out var e, vp, args)) { throw e; }
                                using CancellationTokenSource cts_ana = new();
                                var ct = cts_ana.Token;
                                // Only the Interval cancels this exchange; there is no caller
                                // token in this overload.
                                ct.Register(() => { _stream.Dispose(); });
                                Task _anaTask = Task.Run(async () =>
                                {
                                    _sp.Write(order, 0, order.Length);
                                    while (!ct.IsCancellationRequested)
                                    {
                                        ReadResult reader;
                                        if (_sp.BytesToRead > 0) { reader = await _reader.ReadAsync(); }
                                        else { await Task.Delay(10); continue; }
                                        ReadOnlySequence<byte> buffer = reader.Buffer;
                                        if (TryRead(ref buffer, pGen.TryAnalysisGen, out _result, out _anaex))
                                        {
                                            // _analysed separates a successful analysis from a
                                            // timeout, since _result alone can stay default either
                                            // way.
                                            _analysed = true;
                                            _reader.AdvanceTo(buffer.Start, buffer.End);
                                            _reader.Complete();
                                            break;
                                        }
                                        else { _reader.AdvanceTo(buffer.Start, buffer.End); }
                                    }
                                }, ct);
                                cts_ana.CancelAfter(pGen.Interval!.Value);
                                // Blocks until the task ends. A task cancelled before it started,
                                // or a read failing on the disposed stream, makes Wait throw an
                                // AggregateException that the catch below stores in ex.
                                _anaTask.Wait();
                                ex = null;
                                break;
                            }
                        default: break;
                    }
                    result = _result;
                    // ex reports whatever error the last analysis attempt returned, or null.
                    ex = _anaex;
                }
                catch (Exception e) { ex = e; }
                finally
                {
                    _semaphoreSlim.Release();
                }
            }
            catch (Exception e)
            {
                ex = e;
            }
            finally
            {
                // Assigned again in finally so the out result is set on every path, including the
                // exception paths.
                result = _result;
                if (_anaex != null)
                {
                    Trace.WriteLine($"AnalysisEx: {portName} Msg: {_anaex.Message}");
                }
            }
            // For a value type T such as int, a successful analysis yielding 0 still counts as not
            // null and returns true.
            return _analysed && result is not null;
        }

        /// <summary>
        /// 动态类型串连接协议——同步
        /// </summary>
        /// <param name="serialConnParam"></param>
        /// <param name="p"></param>
        /// <param name="vp"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static bool TryRunProtocalSerialDynamic(SerialConnParam serialConnParam, Protocal p, VerifyParams? vp, out object? result, out Exception? ex, params object[] args)
        {
            // Dynamic counterpart of TryRunProtocalSerialGen. Success is decided by the captured
            // result alone, because no flag is set when analysis succeeds.
            var (portName, baudRate) = serialConnParam;
            AnalysisException? _anaex = null;
            object? _result = null;
            try
            {
                var _semaphoreSlim = GetSemaphoreSlim(serialConnParam);

                if (!_semaphoreSlim.Wait(p.Interval!.Value))
                {
                    result = _result;
                    ex = new TimeoutException($"{portName}被其他任务占用，暂时无法使用");
                    return false;
                }

                try
                {
                    using SerialPort _sp = new(portName, baudRate);
                    _sp.Open();
                    using Stream _stream = _sp.BaseStream;
                    PipeReader _reader = PipeReader.Create(_stream);
                    switch (p.Mode)
                    {
                        case ProtocalMode.Ask:
                            {
                                if (!p.TryGenerateOrder(out byte[]? order, out var e, vp, args)) { throw e; }
                                using CancellationTokenSource cts_ana = new();
                                var ct = cts_ana.Token;
                                ct.Register(() => { _stream.Dispose(); });
                                Task _anaTask = Task.Run(async () =>
                                {
                                    _sp.Write(order, 0, order.Length);
                                    while (!ct.IsCancellationRequested)
                                    {
                                        ReadResult reader;
                                        if (_sp.BytesToRead > 0) { reader = await _reader.ReadAsync(); }
                                        else { await Task.Delay(10); continue; }
                                        ReadOnlySequence<byte> buffer = reader.Buffer;
                                        // Unlike the other serial routines, a successful analysis
                                        // here does not clear _anaex, so ex carries whatever the
                                        // successful call reported.
                                        if (TryRead(ref buffer, p.TryAnalysis, out _result, out _anaex))
                                        {
                                            _reader.AdvanceTo(buffer.Start, buffer.End);
                                            _reader.Complete();
                                            break;
                                        }
                                        else { _reader.AdvanceTo(buffer.Start, buffer.End); }
                                    }
                                }, ct);
                                cts_ana.CancelAfter(p.Interval!.Value);
                                _anaTask.Wait();
                                ex = null;
                                break;
                            }
                        default: break;
                    }
                    // The finally below overwrites this with _result, so the out value is whatever
                    // the read loop captured.
                    result = null;
                    ex = _anaex;
                }
                catch (Exception e) { ex = e; }
                finally
                {
                    _semaphoreSlim.Release();
                }
            }
            catch (Exception e)
            {
                ex = e;
            }
            finally
            {
                result = _result;
                if (_anaex != null)
                {
                    Trace.WriteLine($"AnalysisEx: {portName} Msg: {_anaex.Message}");
                }
            }

            // A successful analysis that yields null is reported as false.
            return result is not null;
        }

        /// <summary>
        /// 动态类型串连接协议——同步, 不验证参数
        /// </summary>
        public static bool TryRunProtocalSerialDynamic(SerialConnParam serialConnParam, Protocal p, out object? result, out Exception? ex, params object[] args)
        {
            // Passes null VerifyParams to the full overload.
            return TryRunProtocalSerialDynamic(serialConnParam, p, null, out result, out ex, args);
        }

        /// <summary>
        /// 類: 作業タスクのみに特化し完了するとデータを返却する。
        /// 串传输； async/await
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serialConnParam"></param>
        /// <param name="pGen"></param>
        /// <param name="vp"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        private static async Task<T?> RunSeriaGenAsync<T>(SerialConnParam serialConnParam, Protocal<T> pGen, VerifyParams? vp, CancellationToken token, params object[] args)
        {
            // Generic async serial routine. The order is generated before the mode switch, so
            // Answer and Send modes write it too, and modes without a case throw.
            var (portName, baudRate) = serialConnParam;
            T? _result;
            AnalysisException? _anaex = null;
            try
            {
                var _semaphoreSlim = GetSemaphoreSlim(serialConnParam);
                if (!await _semaphoreSlim.WaitAsync(pGen.Interval!.Value))
                {
                    throw new TimeoutException($"{portName}被其他任务占用，暂时无法使用");
                }
                try
                {
                    using SerialPort _sp = new(portName, baudRate);
                    _sp.Open();
                    using Stream _stream = _sp.BaseStream;
                    PipeReader _reader = PipeReader.Create(_stream);
                    // Because generation happens before the switch, a generation failure throws in
                    // every mode.
                    if (!pGen.TryGenerateOrder(out byte[]? order, out var e, vp, args)) { throw e; }
                    switch (pGen.Mode)
                    {
                        case ProtocalMode.Ask:
                            {
                                using CancellationTokenSource cts_ana = new();
                                using CancellationTokenSource cts_ana2 = CancellationTokenSource.CreateLinkedTokenSource(token, cts_ana.Token);
                                var ct_ana2 = cts_ana2.Token;
                                ct_ana2.Register(() => { _stream.Dispose(); });
                                _result = default;
                                Task _anaTask = Task.Run(async () =>
                                {
                                    _sp.Write(order, 0, order.Length);
                                    while (!ct_ana2.IsCancellationRequested)
                                    {
                                        ReadResult reader;
                                        if (_sp.BytesToRead > 0) { reader = await _reader.ReadAsync(); }
                                        else { await Task.Delay(10); continue; }
                                        ReadOnlySequence<byte> buffer = reader.Buffer;
                                        if (TryRead(ref buffer, pGen.TryAnalysisGen, out _result, out _anaex))
                                        {
                                            _anaex = null;
                                            _reader.AdvanceTo(buffer.Start, buffer.End);
                                            _reader.Complete();
                                            break;
                                        }
                                        else { _reader.AdvanceTo(buffer.Start, buffer.End); }
                                    }
                                }, ct_ana2);
                                // The order is decoded with Encoding.Default and logged with CR
                                // and LF stripped. The decoding runs even when no logger is set.
                                var str=Encoding.Default.GetString(order);
                                logger?.Debug("发："+str.Replace("\r", "").Replace("\n", ""));
                                cts_ana.CancelAfter(pGen.Interval!.Value);
                                await _anaTask;
                                break;
                            }
                        // Answer and Send write the order synchronously and return default without
                        // reading any reply.
                        case ProtocalMode.Answer:
                        case ProtocalMode.Send:
                            _sp.Write(order, 0, order.Length);
                            var str1=Encoding.Default.GetString(order);
                            logger?.Debug("发："+str1.Replace("\r", "").Replace("\n", ""));
                            _result = default;
                            break;
                        default:
                            // The finally still releases the semaphore when this throws.
                            throw new Exception("没有实现该协议模式："+pGen.Mode);
                    }
                }
                catch { throw; }
                finally
                {
                    if (_anaex != null)
                    {
                        Trace.WriteLine("AnalysisEx: " + portName + " Msg: " + _anaex.Message);
                    }
                    _semaphoreSlim.Release();
                }
            }
            catch (TaskCanceledException)
            {
                throw new TaskCanceledException(@"任务被取消或超时");
            }
            catch { throw; }
            // Reached only when the loop ended without success; the analysis error is thrown after
            // the semaphore has already been released.
            if (_anaex != null) { throw _anaex; }
            return _result;
        }

        #endregion

        #region Common

        /// <summary>
        /// Copies every segment of the possibly multi-segment sequence into one array; segments of
        /// 3 and 5 bytes, for example, reach analysis as a single 8-byte array. On success the
        /// buffer is sliced to its end, so the caller's AdvanceTo consumes everything and any bytes
        /// after a complete frame are dropped.
        /// </summary>
        private static bool TryRead<T>(ref ReadOnlySequence<byte> buffer, TryAnalysisGen<T> analysis, out T? result, out AnalysisException? anaex)
        {
            List<byte> l = new();
            foreach (var memory in buffer)
            {
                l.AddRange(memory.Span.ToArray());
            }
                        // The received log strips only CR, while the send logs also strip LF.
                        var str=Encoding.Default.GetString(l.ToArray());
            logger?.Debug("收："+str.Replace("\r", ""));
            if (analysis(l.ToArray(), out result, out anaex))
            {
                buffer = buffer.Slice(buffer.End);
                return true;
            }
            // On failure result is reset to default, but anaex keeps what analysis set, so callers
            // hold the latest analysis error.
            result = default;
            return false;
        }
        /// <summary>
        /// Non-generic twin of TryRead&lt;T&gt;, used with the dynamic TryAnalysis callbacks.
        /// </summary>
        private static bool TryRead(ref ReadOnlySequence<byte> buffer, TryAnalysisDynamic analysis, out object? result, out AnalysisException? anaex)
        {
            List<byte> l = new();
            foreach (var memory in buffer)
            {
                l.AddRange(memory.Span.ToArray());
            }
            
                        var str=Encoding.Default.GetString(l.ToArray());
            logger?.Debug("收："+str.Replace("\r", ""));
            if (analysis(l.ToArray(), out result, out anaex))
            {
                buffer = buffer.Slice(buffer.End);
                return true;
            }
            // Resets result to null on failure, mirroring the default(T) reset in the generic
            // version.
            result = null;
            return false;
        }

        #endregion
    }
}
