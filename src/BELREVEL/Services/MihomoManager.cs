using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BELREVEL.Services
{
    /// <summary>
    /// Owns at most one core process at a time, because StartAsync refuses to start while
    /// IsRunning. Any failure during start goes through Stop, so flags, registry settings and the
    /// session directory are reset before the exception propagates.
    /// </summary>
    public sealed class MihomoManager : IDisposable
    {
        private Process _process;
        private string _sessionDirectory;
        /// <summary>
        /// Parent of every session-* directory. The constructor deletes leftovers under it, so an
        /// earlier run's config copy does not outlive the next launch.
        /// </summary>
        private readonly string _stateRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BELREVEL");
        /// <summary>
        /// Guards both _lastProxyConnections and _proxyUsage, which the timer thread writes while
        /// ReadUsage and the start and stop paths read or replace them.
        /// </summary>
        private readonly object _usageSync = new object();
        /// <summary>
        /// Last seen counters for each connection id, used to turn the controller's cumulative
        /// per-connection counters into increments.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, ConnectionUsage> _lastProxyConnections =
            new System.Collections.Generic.Dictionary<string, ConnectionUsage>();
        private UsageTotals _proxyUsage = new UsageTotals();
        /// <summary>
        /// Sent as a Bearer token on every controller request. Stop sets it to null, which makes
        /// SampleProxyUsage return early.
        /// </summary>
        private string _controllerSecret;
        /// <summary>
        /// The output event handlers set these flags on other threads, and the startup polling loop
        /// reads them, hence volatile.
        /// </summary>
        private volatile bool _tunReady;
        private volatile bool _tunStartFailed;
        private System.Threading.Timer _usageTimer;
        /// <summary>
        /// A 0/1 flag claimed with Interlocked so that a timer tick, ReadUsage and Stop never run a
        /// sample concurrently; a call that finds it set simply returns.
        /// </summary>
        private int _usageSampleInProgress;

        public bool IsRunning => _process != null && !_process.HasExited;

        /// <summary>
        /// Matches the message against substrings of the four startup exceptions StartAsync throws:
        /// early exit, TUN creation failure, controller not ready and TUN not confirmed. Any other
        /// exception type or message, including config-check failures and timeouts, returns false.
        /// </summary>
        public static bool IsRetryableStartupFailure(Exception error)
        {
            // Only transient TUN startup failures are recoverable.
            InvalidOperationException typed = error as InvalidOperationException;
            if (typed == null)
            {
                return false;
            }

            var message = typed.Message ?? string.Empty;
            // Ordinal substring matching ties this list to the exact wording thrown in StartAsync;
            // rewording one of those messages makes that failure non-retryable.
            return message.IndexOf("Mihomo 启动后退出", StringComparison.Ordinal) >= 0 ||
                   message.IndexOf("未能创建 TUN 虚拟网卡", StringComparison.Ordinal) >= 0 ||
                   message.IndexOf("控制接口 127.0.0.1:9099 未就绪", StringComparison.Ordinal) >= 0 ||
                   message.IndexOf("TUN 虚拟网卡未能确认就绪", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Restores any proxy settings still marked as backed up and removes session directories
        /// left by a process that ended without Stop.
        /// </summary>
        public MihomoManager()
        {
            WindowsProxySettings.RecoverAfterCrash();
            CleanupStaleConfigs();
        }

        public async Task StartAsync(
            string config,
            string controllerSecret,
            Action<string> status)
        {
            if (IsRunning) throw new InvalidOperationException("Mihomo 已在运行。");
            // Both TUN flags are reset before the new process starts, so a result logged during a
            // previous run cannot satisfy or fail this run's readiness loop.
            _tunReady = false;
            _tunStartFailed = false;

            var core = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "core", "mihomo.exe");
            if (!File.Exists(core)) throw new InvalidOperationException("未找到 Mihomo 内核文件。请检查安装目录中的 core\\mihomo.exe。");
            // The policy rewrite happens before the session directory is created, so a rejected
            // config throws without writing anything to disk.
            config = MihomoConfigPolicy.ForVrChatOnly(config);

            // Each run gets a fresh GUID-named directory; the "session-" prefix is what
            // CleanupStaleConfigs searches for.
            _sessionDirectory = Path.Combine(_stateRoot, "session-" + Guid.NewGuid().ToString("N"));
            CreatePrivateSessionDirectory(_sessionDirectory);
            var path = Path.Combine(_sessionDirectory, "config.yaml");
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(path, config, new UTF8Encoding(false));
            _controllerSecret = controllerSecret;
            try
            {
                status("正在检查 VRChat 专用分流配置");
                // Check pass, run with -t on the same directory and file. A non-zero exit code is
                // reported as a failure. Both output streams are drained asynchronously, so a full
                // pipe cannot stall the child before the 12-second limit.
                var test = new ProcessStartInfo(
                    core,
                    "-t -d \"" + _sessionDirectory + "\" -f \"" + path + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };
                using (var checker = Process.Start(test))
                {
                    var stderr = new StringBuilder();
                    var stdout = new StringBuilder();
                    checker.ErrorDataReceived += (sender, args) =>
                    {
                        if (args.Data != null) stderr.AppendLine(args.Data);
                    };
                    checker.OutputDataReceived += (sender, args) =>
                    {
                        if (args.Data != null) stdout.AppendLine(args.Data);
                    };
                    checker.BeginErrorReadLine();
                    checker.BeginOutputReadLine();
                    if (!checker.WaitForExit(12000))
                    {
                        try { checker.Kill(); } catch (InvalidOperationException) { }
                        throw new InvalidOperationException("Mihomo 配置检查超时。");
                    }
                    // The timeout overload does not guarantee that Process has
                    // observed process termination. Wait for the complete,
                    // parameterless exit before reading ExitCode.
                    checker.WaitForExit();
                    if (checker.ExitCode != 0)
                    {
                        // The error text puts stderr before stdout and is clipped to 420
                        // characters for the message.
                        var detail = (stderr.ToString() + stdout.ToString()).Trim();
                        throw new InvalidOperationException("Mihomo 配置检查失败：" + Clip(detail, 420));
                    }
                }

                status("配置通过，正在启动专用网络通道");
                var info = new ProcessStartInfo(
                core,
                "-d \"" + _sessionDirectory + "\" -f \"" + path + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };
                // The long-running core. Its output is not collected; each line only feeds
                // ObserveMihomoOutput for TUN status.
                _process = Process.Start(info);
                _process.ErrorDataReceived += ObserveMihomoOutput;
                _process.OutputDataReceived += ObserveMihomoOutput;
                _process.BeginErrorReadLine();
                _process.BeginOutputReadLine();

                var ready = false;
                // Up to 48 polls 250 ms apart, about 12 seconds in total. Each poll checks early
                // exit, then a logged TUN failure, then the controller. Once the controller has
                // answered it is not queried again, and the loop ends early only when both the
                // controller and the TUN flag are ready.
                for (var i = 0; i < 48; i++)
                {
                    await Task.Delay(250);
                    if (_process.HasExited)
                    {
                        throw new InvalidOperationException(
                            "Mihomo 启动后退出，退出代码 " +
                            _process.ExitCode +
                            "。请检查本地控制端口 9099 是否被占用。");
                    }
                    // TUN readiness and failure are reported through the Mihomo log output.
                    // The controller also must answer.
                    if (_tunStartFailed)
                    {
                        throw new InvalidOperationException(
                            "Mihomo 未能创建 TUN 虚拟网卡。请确认已允许管理员权限，并检查安全软件是否拦截网络适配器或路由设置。");
                    }
                    if (!ready) ready = ControllerReady();
                    if (ready && _tunReady) break;
                }
                // The controller failure is checked first, so a run where neither the controller
                // nor TUN came up reports the controller message.
                if (!ready)
                {
                    throw new InvalidOperationException(
                        "Mihomo 控制接口 127.0.0.1:9099 未就绪，请检查内核启动错误。");
                }
                if (!_tunReady)
                {
                    throw new InvalidOperationException(
                        "TUN 虚拟网卡未能确认就绪。请允许管理员权限，并检查安全软件或网络驱动冲突。");
                }
                // Lowers the core's log level once startup is confirmed. A failure here is
                // swallowed and does not abort the start.
                try { ControllerPatch("{\"log-level\":\"warning\"}", 2500); }
                catch (Exception) { }
                // Sampling starts only after a successful startup, and this call resets the
                // totals; a failed start never creates the timer.
                StartUsageSampling();
                status("正在清理临时连接配置");
                // Mihomo has already read the configuration into memory.
                // Deleting it after controller readiness removes the secret from disk.
                if (File.Exists(path)) File.Delete(path);
                status("VRChat 专用 TUN 通道已就绪");
            }
            catch
            {
                // Any failure, including a failed check or a readiness timeout, goes through Stop.
                // Stop kills the process, restores proxy settings and deletes the session
                // directory. The bare throw keeps the original exception unless Stop itself
                // throws.
                Stop();
                throw;
            }
        }

        /// <summary>
        /// Runs on the Process event threads for both streams and only ever sets flags to true;
        /// StartAsync and Stop reset them. A single line can set both flags.
        /// </summary>
        private void ObserveMihomoOutput(object sender, DataReceivedEventArgs args)
        {
            // Mihomo reports TUN startup through its logger, which writes to the redirected
            // stdout/stderr pipes. Substring matching keeps the check tolerant of formatting.
            var line = args.Data;
            if (string.IsNullOrEmpty(line)) return;
            if (line.IndexOf("[TUN] Tun adapter listening at:", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _tunReady = true;
            }
            if (line.IndexOf("Start TUN listening error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                line.IndexOf("Failed to start TUN", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _tunStartFailed = true;
            }
        }

        /// <summary>
        /// Collapses line breaks to spaces and truncates with an ellipsis; for example, a
        /// 500-character detail clipped at 420 becomes its first 420 characters plus "…". Null or
        /// whitespace-only input yields a fixed placeholder message instead.
        /// </summary>
        private static string Clip(string value, int length)
        {
            if (string.IsNullOrWhiteSpace(value)) return "未提供详细错误信息";
            value = value.Replace("\r", " ").Replace("\n", " ");
            return value.Length <= length ? value : value.Substring(0, length) + "…";
        }

        /// <summary>
        /// SetAccessRuleProtection(true, false) stops inheritance from the parent and discards
        /// inherited rules. Full control is then granted only to the current user, LocalSystem and
        /// the built-in Administrators group, and the rules propagate to files in the directory
        /// such as config.yaml.
        /// </summary>
        private static void CreatePrivateSessionDirectory(string path)
        {
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            var inheritance = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            foreach (var sid in new[]
            {
                WindowsIdentity.GetCurrent().User,
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
            })
            {
                security.AddAccessRule(new FileSystemAccessRule(
                    sid,
                    FileSystemRights.FullControl,
                    inheritance,
                    PropagationFlags.None,
                    AccessControlType.Allow));
            }
            Directory.CreateDirectory(path, security);
        }

        /// <summary>
        /// Only a successful GetResponse counts as ready, and the body is ignored. Any WebException
        /// reads as not ready, including a connection refusal, a timeout or an error status such as
        /// a rejected secret.
        /// </summary>
        private bool ControllerReady()
        {
            try
            {
                using (ControllerRequest("/version", 900).GetResponse())
                {
                    return true;
                }
            }
            catch (WebException)
            {
                return false;
            }
        }

        /// <summary>
        /// Setting Proxy to null bypasses any system proxy, so requests go straight to the loopback
        /// controller. The same timeout in milliseconds applies to the connection and to reads and
        /// writes.
        /// </summary>
        private HttpWebRequest ControllerRequest(string path, int timeout = 900)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:9099" + path);
            request.Proxy = null;
            request.Timeout = timeout;
            request.ReadWriteTimeout = timeout;
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + _controllerSecret;
            return request;
        }

        /// <summary>
        /// Sends a partial config as JSON via PATCH /configs. Errors propagate as exceptions, which
        /// callers either swallow (the log level) or record (the TUN disable in Stop).
        /// </summary>
        private void ControllerPatch(string json, int timeout)
        {
            var request = ControllerRequest("/configs", timeout);
            request.Method = "PATCH";
            request.ContentType = "application/json";
            var body = Encoding.UTF8.GetBytes(json);
            request.ContentLength = body.Length;
            using (var stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            using (request.GetResponse()) { }
        }

        /// <summary>
        /// Takes a fresh sample when running, then returns a copy so callers never hold the shared
        /// totals object. If another sample is already in progress, the totals are returned as they
        /// stand.
        /// </summary>
        public UsageTotals ReadUsage()
        {
            if (IsRunning) SampleProxyUsage(null);
            lock (_usageSync)
            {
                return new UsageTotals
                {
                    Uploaded = _proxyUsage.Uploaded,
                    Downloaded = _proxyUsage.Downloaded
                };
            }
        }

        /// <summary>
        /// Resets the totals and per-connection history under the lock, then creates a timer that
        /// fires immediately (due time 0) and every 1000 ms after that.
        /// </summary>
        private void StartUsageSampling()
        {
            lock (_usageSync)
            {
                _lastProxyConnections.Clear();
                _proxyUsage = new UsageTotals();
            }
            // Timer callbacks run on ThreadPool threads, keeping the UI thread free.
            // It samples /connections only.
            if (_usageTimer != null) _usageTimer.Dispose();
            _usageTimer = new System.Threading.Timer(SampleProxyUsage, null, 0, 1000);
        }

        /// <summary>
        /// Detaches the field first. Timer.Dispose(WaitHandle) returns true when it will signal
        /// after pending callbacks finish. Waiting up to 2 s lets Stop take its final sample
        /// without a timer callback still running.
        /// </summary>
        private void StopUsageSampling()
        {
            var timer = _usageTimer;
            _usageTimer = null;
            if (timer != null)
            {
                // Mihomo stop/start cycles must not leave overlapping timers behind.
                // Wait for the callback currently in flight; the 500 ms request timeout keeps this short.
                using (var disposed = new ManualResetEvent(false))
                {
                    if (timer.Dispose(disposed))
                    {
                        disposed.WaitOne(2000);
                    }
                }
            }
            else
            {
                // A run that never sampled has no usage of its own; do not report the last run's.
                lock (_usageSync) _proxyUsage = new UsageTotals();
            }
        }

        /// <summary>
        /// Turns cumulative per-connection counters into running totals. A known id adds only its
        /// increase since the last sample, while a new id adds its whole counters. For example, id
        /// A seen at 100/200 bytes and then at 150/260 adds 50 up and 60 down; a new id B at 30/40
        /// adds 30/40.
        /// </summary>
        private void SampleProxyUsage(object state)
        {
            // Non-blocking guard: a concurrent caller skips this sample instead of waiting for the
            // running one.
            if (Interlocked.CompareExchange(ref _usageSampleInProgress, 1, 0) != 0) return;
            try
            {
                // No-op once the process has exited or Stop has cleared the secret.
                if (!IsRunning || string.IsNullOrEmpty(_controllerSecret)) return;
                MihomoConnectionsSnapshot snapshot;
                using (var response = ControllerRequest("/connections", 500).GetResponse())
                using (var stream = response.GetResponseStream())
                {
                    // Read with DataContractJsonSerializer into the contract types below. Fields
                    // missing from the JSON keep their defaults: null lists and zero counters.
                    snapshot = (MihomoConnectionsSnapshot)new DataContractJsonSerializer(
                        typeof(MihomoConnectionsSnapshot)).ReadObject(stream);
                }
                if (snapshot == null || snapshot.Connections == null) return;

                // Ids seen in this snapshot; afterwards, history is dropped for every id not
                // listed here.
                var active = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
                lock (_usageSync)
                {
                    foreach (var connection in snapshot.Connections)
                    {
                        // Entries without an id or a chains list are ignored, and so are
                        // connections whose chains do not name the exit.
                        if (connection == null || string.IsNullOrEmpty(connection.Id) ||
                            connection.Chains == null) continue;
                        // Only connections routed through the proxy exit are counted.
                        if (!connection.Chains.Any(chain =>
                                string.Equals(chain, "BELREVEL-EXIT-01", StringComparison.OrdinalIgnoreCase)))
                            continue;

                        active.Add(connection.Id);
                        ConnectionUsage previous;
                        if (_lastProxyConnections.TryGetValue(connection.Id, out previous))
                        {
                            _proxyUsage.Uploaded += PositiveDifference(
                                connection.Uploaded, previous.Uploaded);
                            _proxyUsage.Downloaded += PositiveDifference(
                                connection.Downloaded, previous.Downloaded);
                        }
                        else
                        {
                            // Include traffic that crossed the proxy before this id was observed,
                            // such as a short UDP exchange that completed between samples.
                            _proxyUsage.Uploaded += Math.Max(0, connection.Uploaded);
                            _proxyUsage.Downloaded += Math.Max(0, connection.Downloaded);
                        }
                        // The baseline is stored even when the increase was clamped, so a reused
                        // id's smaller counters become the new starting point.
                        _lastProxyConnections[connection.Id] = new ConnectionUsage(
                            connection.Uploaded,
                            connection.Downloaded);
                    }

                    // Remove closed connections before the next poll. This prevents their
                    // last counters from repeatedly contributing to totals and bounds memory.
                    foreach (var closed in _lastProxyConnections.Keys
                        .Where(id => !active.Contains(id)).ToArray())
                    {
                        _lastProxyConnections.Remove(closed);
                    }
                }
            }
            catch (Exception)
            {
                // The next timer tick remains authoritative.
            }
            finally
            {
                // Released in finally, so an exception or early return never leaves later samples
                // locked out.
                Interlocked.Exchange(ref _usageSampleInProgress, 0);
            }
        }

        /// <summary>
        /// Example: current 80 and previous 120 yield 0 rather than -40.
        /// </summary>
        private static long PositiveDifference(long current, long previous)
        {
            // A connection id can be reused by a different Mihomo connection after the
            // old one closes. Clamping this transition to zero avoids misreporting usage.
            return current > previous ? current - previous : 0;
        }

        /// <summary>
        /// Stops the timer, takes one last sample while the controller still answers, disables TUN,
        /// then kills the process and waits up to 5 s. Flags and the secret are always cleared,
        /// registry proxy values restored and the session directory deleted. A TUN disable error,
        /// or any other exception except InvalidOperationException during shutdown, is rethrown
        /// wrapped once cleanup has finished.
        /// </summary>
        public void Stop()
        {
            Exception tunRollbackError = null;
            StopUsageSampling();
            if (IsRunning) SampleProxyUsage(null);
            try
            {
                if (_process != null)
                {
                    try
                    {
                        if (!_process.HasExited)
                        {
                            // When the TUN log line was never seen, the controller is probed, so a
                            // core that answers without having logged readiness still gets TUN
                            // disabled.
                            if (_controllerSecret != null && (_tunReady || ControllerReady()))
                            {
                                // Disable TUN before terminating Mihomo so routes fall back to
                                // the real gateway instead of a dead TUN next hop.
                                try { ControllerPatch("{\"tun\":{\"enable\":false}}", 5000); }
                                catch (Exception ex) { tunRollbackError = ex; }
                            }
                            // Kill on a process that has exited in the meantime throws
                            // InvalidOperationException, which the handler below ignores.
                            _process.Kill();
                            _process.WaitForExit(5000);
                        }
                    }
                    catch (InvalidOperationException) { }
                    catch (Exception ex) { tunRollbackError = tunRollbackError ?? ex; }
                    finally
                    {
                        // Disposed and nulled even when Kill or the wait fails, so IsRunning
                        // becomes false.
                        _process.Dispose();
                        _process = null;
                    }
                }
            }
            finally
            {
                _tunReady = false;
                _tunStartFailed = false;
                _controllerSecret = null;
                // Restore sits in its own try, so the session directory is deleted even if Restore
                // throws.
                try { WindowsProxySettings.Restore(); }
                finally
                {
                    if (_sessionDirectory != null)
                    {
                        // Failures from locked or protected files are ignored; the next
                        // MihomoManager construction tries again through CleanupStaleConfigs.
                        try { Directory.Delete(_sessionDirectory, true); }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                        _sessionDirectory = null;
                    }
                }
            }
            if (tunRollbackError != null)
            {
                throw new InvalidOperationException(
                    "无法确认 TUN 路由已正常关闭。请重试停止连接；如果网络仍异常，请重启电脑恢复网络路由。",
                    tunRollbackError);
            }
        }

        /// <summary>
        /// Deletes only top-level session-* directories under the state root, skipping any that
        /// cannot be removed.
        /// </summary>
        private void CleanupStaleConfigs()
        {
            if (!Directory.Exists(_stateRoot)) return;
            foreach (var directory in Directory.GetDirectories(
                _stateRoot, "session-*", SearchOption.TopDirectoryOnly))
            {
                try { Directory.Delete(directory, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Dispose is Stop, so it can throw the wrapped TUN rollback exception.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }


    /// <summary>
    /// Shape of the controller's /connections response; only the fields read here are mapped.
    /// </summary>
    [DataContract]
    internal sealed class MihomoConnectionsSnapshot
    {
        [DataMember(Name = "connections")]
        public System.Collections.Generic.List<MihomoConnectionUsage> Connections { get; set; }
    }

    [DataContract]
    internal sealed class MihomoConnectionUsage
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "chains")]
        public System.Collections.Generic.List<string> Chains { get; set; }

        [DataMember(Name = "upload")]
        public long Uploaded { get; set; }

        [DataMember(Name = "download")]
        public long Downloaded { get; set; }
    }
    /// <summary>
    /// Immutable per-connection baseline kept between samples.
    /// </summary>
    internal sealed class ConnectionUsage
    {
        public ConnectionUsage(long uploaded, long downloaded)
        {
            Uploaded = uploaded;
            Downloaded = downloaded;
        }

        public long Uploaded { get; private set; }
        public long Downloaded { get; private set; }
    }
    /// <summary>
    /// Validates a server-supplied YAML config with line-anchored regex checks, then rewrites it so
    /// that only the named process goes through the exit and everything else goes direct. Any
    /// failed check throws InvalidOperationException, whether it comes before or after the rewrite.
    /// </summary>
    internal static class MihomoConfigPolicy
    {
        public static string ForVrChatOnly(string config)
        {
            if (string.IsNullOrWhiteSpace(config))
                throw new InvalidOperationException("服务器返回了空的 Mihomo 配置。");

            // Line endings are normalised to \n because every pattern below relies on \n together
            // with (?m) anchors.
            var normalized = config.Replace("\r\n", "\n").Replace('\r', '\n');
            // Listeners are redundant with TUN and would weaken the "VRChat only" boundary.
            if (Regex.IsMatch(normalized, "(?m)^\\s*listeners\\s*:"))
                throw new InvalidOperationException("服务器配置包含不受支持的网络入口，已拒绝启动。");

            // Validate the authenticated local-controller guarantees before accepting a
            // server-provided complete rule block.
            if (!Regex.IsMatch(normalized, "(?m)^external-controller:\\s*127\\.0\\.0\\.1:9099\\s*$") ||
                !Regex.IsMatch(normalized, "(?m)^secret:\\s*\\S+\\s*$") ||
                !Regex.IsMatch(normalized, "(?m)^allow-lan:\\s*false\\s*$"))
            {
                throw new InvalidOperationException("服务器配置未通过 BELREVEL 本地安全校验。");
            }

            // Require one contiguous, indented rules sequence. Allowing any later
            // unindented rules key could make validation depend on a duplicate key.
            var rulesBlock = new Regex("(?m)^rules:\\n(?:[ \\t]+-[^\\n]*\\n?)+");
            // Exactly one such block must exist, and it must send either everything or the named
            // process to the exit, otherwise the config is rejected.
            var rules = rulesBlock.Matches(normalized);
            if (rules.Count != 1 ||
                (!rules[0].Value.Contains("MATCH,BELREVEL-EXIT") &&
                 !rules[0].Value.Contains("PROCESS-NAME,VRChat.exe,BELREVEL-EXIT")))
            {
                throw new InvalidOperationException("服务器线路规则格式不兼容，已拒绝启动以避免流量误走节点。");
            }

            // At most one indented tun block is allowed. It is removed here and replaced later by
            // a fixed block inserted before proxies:.
            var tunBlock = new Regex("(?m)^tun:\\n(?:[ \\t]+[^\\n]*\\n?)+");
            if (tunBlock.Matches(normalized).Count > 1)
                throw new InvalidOperationException("服务器 TUN 配置格式不兼容，已拒绝启动。");
            normalized = tunBlock.Replace(normalized, "", 1);

            // BELREVEL owns these top-level fields so a remote subscription cannot reconfigure binding.
            normalized = Regex.Replace(
                normalized,
                "(?m)^(?:port|socks-port|redir-port|tproxy-port|mixed-port|bind-address):[^\\n]*\\n?",
                "");
            // mode, log-level and ipv6 are only overwritten where the key already exists; the
            // check below rejects a config that lacks any of them.
            normalized = Regex.Replace(normalized, "(?m)^mode:[^\\n]*$", "mode: rule");
            normalized = Regex.Replace(normalized, "(?m)^log-level:[^\\n]*$", "log-level: info");
            normalized = Regex.Replace(normalized, "(?m)^ipv6:[^\\n]*$", "ipv6: true");

            if (!Regex.IsMatch(normalized, "(?m)^mode:\\s*rule\\s*$") ||
                !Regex.IsMatch(normalized, "(?m)^log-level:\\s*info\\s*$") ||
                !Regex.IsMatch(normalized, "(?m)^ipv6:\\s*true\\s*$"))
            {
                throw new InvalidOperationException("服务器配置缺少必要的分流选项，已拒绝启动。");
            }
            // Forces find-process-mode to always, or inserts it right after the mode line when
            // absent; the check above ensures that line exists.
            if (Regex.IsMatch(normalized, "(?m)^find-process-mode:"))
            {
                normalized = Regex.Replace(
                    normalized, "(?m)^find-process-mode:[^\\n]*$", "find-process-mode: always");
            }
            else
            {
                normalized = new Regex(
                    "(?m)^mode: rule\\n").Replace(
                        normalized, "mode: rule\nfind-process-mode: always\n", 1);
            }

            // The validated rules block is replaced by exactly two rules: the named process to the
            // exit and everything else to DIRECT. All server-supplied rules are discarded.
            normalized = rulesBlock.Replace(
                normalized,
                "rules:\n" +
                "  - PROCESS-NAME,VRChat.exe,BELREVEL-EXIT\n" +
                "  - MATCH,DIRECT\n",
                1);

            // proxies: must be an unindented key on its own line. The fixed tun block goes
            // immediately before it, enabling the system stack, auto-route and interface
            // detection.
            var proxyBlock = Regex.Match(normalized, "(?m)^proxies:\\s*$");
            if (!proxyBlock.Success)
                throw new InvalidOperationException("服务器线路配置缺少代理节点，已拒绝启动。");
            normalized = normalized.Insert(proxyBlock.Index,
                "tun:\n" +
                "  enable: true\n" +
                "  stack: system\n" +
                "  auto-route: true\n" +
                "  auto-detect-interface: true\n");

            // Fail closed if any transform weakens the final guarantee.
            if (normalized.Contains("MATCH,BELREVEL-EXIT") ||
                !normalized.Contains("PROCESS-NAME,VRChat.exe,BELREVEL-EXIT") ||
                !normalized.Contains("MATCH,DIRECT") ||
                Regex.IsMatch(normalized, "(?m)^(?:port|socks-port|redir-port|tproxy-port|mixed-port):"))
            {
                throw new InvalidOperationException("无法建立 VRChat 专用白名单规则，已拒绝启动。");
            }
            return normalized;
        }
    }

    /// <summary>
    /// Restores the current user's Internet Settings proxy values from a backup key when that key
    /// is marked Active. It then deletes the backup and tells WinINet to reload.
    /// </summary>
    internal static class WindowsProxySettings
    {
        private const string InternetSettingsPath =
            @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        private const string BackupPath = @"Software\BELREVEL\ProxyBackup";
        /// <summary>
        /// Each name is restored from three backup entries: name.Exists, name.Kind and name.Value.
        /// </summary>
        private static readonly string[] Values =
        {
            "ProxyEnable",
            "ProxyServer",
            "ProxyOverride",
            "AutoConfigURL",
            "AutoDetect"
        };

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(
            IntPtr handle,
            int option,
            IntPtr buffer,
            int bufferLength);

        /// <summary>
        /// Same as Restore; MihomoManager's constructor calls it once.
        /// </summary>
        public static void RecoverAfterCrash()
        {
            Restore();
        }

        /// <summary>
        /// Returns without changing anything when the backup key or its Active value is missing. A
        /// value whose Exists flag is not 1 is deleted rather than set, and Kind defaults to String
        /// when absent.
        /// </summary>
        public static void Restore()
        {
            using (var backup = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(BackupPath))
            {
                if (backup == null || backup.GetValue("Active") == null) return;
                using (var settings = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    InternetSettingsPath, true))
                {
                    if (settings != null)
                    {
                        foreach (var value in Values)
                        {
                            var existed = Convert.ToInt32(backup.GetValue(value + ".Exists", 0)) == 1;
                            if (!existed)
                            {
                                settings.DeleteValue(value, false);
                                continue;
                            }
                            var kind = (Microsoft.Win32.RegistryValueKind)Convert.ToInt32(
                                backup.GetValue(value + ".Kind", (int)Microsoft.Win32.RegistryValueKind.String));
                            settings.SetValue(value, backup.GetValue(value + ".Value"), kind);
                        }
                        settings.Flush();
                    }
                }
            }
            // The backup is removed after restoring, so a second Restore call finds nothing to do.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(BackupPath, false);
            NotifyChanged();
        }

        /// <summary>
        /// Sends settings-changed and then refresh through InternetSetOption with a null handle, so
        /// WinINet clients reload the restored values.
        /// </summary>
        private static void NotifyChanged()
        {
            const int InternetOptionSettingsChanged = 39;
            const int InternetOptionRefresh = 37;
            InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
        }
    }

    /// <summary>
    /// Snapshot of accumulated proxy bytes; ReadUsage returns a new instance on every call.
    /// </summary>
    [DataContract]
    public sealed class UsageTotals
    {
        [DataMember(Name = "uploadTotal")]
        public long Uploaded { get; set; }

        [DataMember(Name = "downloadTotal")]
        public long Downloaded { get; set; }
    }
}
