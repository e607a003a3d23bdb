/*
 * Calls the BELREVEL HTTP JSON API to redeem a card code, read the account, list routes, fetch a
 * config, and open, heartbeat and end sessions. Each public call runs a blocking HttpWebRequest on
 * a thread-pool task through Send, which serializes the request contract, adds a bearer token when
 * given and turns server errors into Chinese user messages. The access token is kept in the shared
 * AppSettings only as a DPAPI-encrypted Base64 string. RedeemAsync encrypts and saves the token,
 * and ReadToken decrypts it for each authorized call. The contract classes at the end set the JSON
 * field names.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BELREVEL.Models;

namespace BELREVEL.Services
{
    public sealed class BelrevelApiClient
    {
        private const string BaseUrl = "https://203.0.113.10:8443";
        private readonly AppSettings _settings;
        private readonly JsonSettingsStore _store;
        /// <summary>
        /// Generates a 32-hex-digit id (Guid format N) on first use and saves it at once, so later
        /// redeem requests reuse the same device id; constructing the client can therefore write
        /// the settings file.
        /// </summary>
        public BelrevelApiClient(AppSettings settings, JsonSettingsStore store)
        {
            _settings = settings;
            _store = store;
            if (string.IsNullOrEmpty(_settings.DeviceId))
            {
                _settings.DeviceId = Guid.NewGuid().ToString("N");
                _store.Save(_settings);
            }
        }
        public bool HasToken { get { return !string.IsNullOrEmpty(_settings.ProtectedAccessToken); } }
        /// <summary>
        /// Runs inside each task, so a missing or undecryptable token faults the returned task
        /// instead of throwing at call time; CurrentUser scope means only the same Windows user can
        /// decrypt the token.
        /// </summary>
        private string ReadToken()
        {
            if (!HasToken) throw new InvalidOperationException("请先在账户页面兑换卡密。");
            byte[] encrypted = null;
            byte[] raw = null;
            try
            {
                encrypted = Convert.FromBase64String(_settings.ProtectedAccessToken);
                raw = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(raw);
            }
            catch (Exception ex)
            {
                // Only Base64 and DPAPI failures become the redeem-again message; any other
                // exception is rethrown unchanged.
                if (!(ex is FormatException) && !(ex is CryptographicException)) throw;
                throw new InvalidOperationException("本机授权已失效，请重新兑换卡密。", ex);
            }
            finally
            {
                // The ciphertext and plaintext buffers are zeroed on every path, including
                // failures.
                if (encrypted != null) Array.Clear(encrypted, 0, encrypted.Length);
                if (raw != null) Array.Clear(raw, 0, raw.Length);
            }
        }
        public Task<RedeemResponse> RedeemAsync(string code)
        {
            return Task.Run<RedeemResponse>(() =>
            {
                // Sent without a token; the code is trimmed, so " ABC " goes out as "ABC", and a
                // null code throws before any request.
                RedeemResponse response = Send<RedeemResponse>("POST", "/v1/redeem", new RedeemRequest { Code = code.Trim(), DeviceId = _settings.DeviceId }, null);
                try
                {
                    // If the response has no access_token, GetBytes throws on null, so nothing is
                    // protected or saved and the task faults.
                    byte[] raw = Encoding.UTF8.GetBytes(response.AccessToken);
                    byte[] encrypted = null;
                    try
                    {
                        encrypted = ProtectedData.Protect(raw, null, DataProtectionScope.CurrentUser);
                        _settings.ProtectedAccessToken = Convert.ToBase64String(encrypted);
                    }
                    finally
                    {
                        Array.Clear(raw, 0, raw.Length);
                        if (encrypted != null) Array.Clear(encrypted, 0, encrypted.Length);
                    }
                    // Runs after the encrypted token is already in the shared settings, so a
                    // failed save still leaves the new token in memory.
                    _store.Save(_settings);
                    return response;
                }
                finally
                {
                    // Clears the plaintext token from the returned response on every path, so
                    // callers get only the plan and expiry fields.
                    response.AccessToken = null;
                }
            });
        }
        public Task<MeResponse> MeAsync()
        {
            return Task.Run<MeResponse>(() => Send<MeResponse>("GET", "/v1/me", null, ReadToken()));
        }
        public Task<SessionResponse> BeginSessionAsync(string region)
        {
            return Task.Run<SessionResponse>(() => Send<SessionResponse>("POST", "/v1/sessions", new SessionRequest { Region = region }, ReadToken()));
        }
        public Task<RoutesResponse> RoutesAsync()
        {
            return Task.Run<RoutesResponse>(() => Send<RoutesResponse>("GET", "/v1/routes", null, ReadToken()));
        }
        public Task<ConfigResponse> GetConfigAsync(string ticket)
        {
            return Task.Run<ConfigResponse>(() => Send<ConfigResponse>("POST", "/v1/config", new TicketRequest { Ticket = ticket }, ReadToken()));
        }
        public Task<LeaseResponse> HeartbeatAsync(string sessionId, long uploaded, long downloaded)
        {
            // The session id is appended as a path segment, e.g. id abc gives
            // /v1/sessions/abc/heartbeat, and the byte counters go in the JSON body.
            return Task.Run<LeaseResponse>(() => Send<LeaseResponse>("POST", "/v1/sessions/" + sessionId + "/heartbeat", new UsageRequest { Uploaded = uploaded, Downloaded = downloaded }, ReadToken()));
        }
        public Task<LeaseResponse> EndSessionAsync(string sessionId, long uploaded, long downloaded)
        {
            return Task.Run<LeaseResponse>(() => Send<LeaseResponse>("POST", "/v1/sessions/" + sessionId + "/end", new UsageRequest { Uploaded = uploaded, Downloaded = downloaded }, ReadToken()));
        }
        private static T Send<T>(string method, string path, object body, string token)
        {
            // When set, BELREVEL_API_URL replaces the base address; path is appended directly, so
            // a trailing slash in the variable yields a double slash.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create((Environment.GetEnvironmentVariable("BELREVEL_API_URL") ?? BaseUrl) + path);
            request.Method = method;
            // 12000 ms bounds both the wait for a response and each stream read or write.
            request.Timeout = 12000;
            request.ReadWriteTimeout = 12000;
            request.ContentType = "application/json";
            request.Accept = "application/json";
            request.UserAgent = "BELREVEL/0.5.3";
            // A null proxy makes the request go direct, ignoring system proxy settings.
            request.Proxy = null;
            if (!string.IsNullOrEmpty(token)) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            try
            {
                if (body != null)
                {
                    // Uses the body's runtime type, so the DataMember names of the concrete
                    // request class decide the JSON fields.
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(body.GetType());
                    using (Stream stream = request.GetRequestStream()) { serializer.WriteObject(stream, body); }
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                    return (T)serializer.ReadObject(stream);
                }
            }
            catch (WebException ex)
            {
                // An HTTP error status arrives with a response body. Its error field is localized
                // and thrown, and that exception is not caught by the SerializationException
                // handler below, so it propagates. A body that is not a readable JSON error falls
                // through to the generic message.
                if (ex.Response != null)
                {
                    try
                    {
                        using (Stream stream = ex.Response.GetResponseStream())
                        {
                            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ErrorResponse));
                            ErrorResponse error = (ErrorResponse)serializer.ReadObject(stream);
                            throw new InvalidOperationException("服务器拒绝请求：" + LocalizeApiError(error.Error));
                        }
                    }
                    catch (SerializationException) { }
                }
                // Reached for network, TLS and timeout failures and for unreadable error bodies;
                // the WebException is kept as the inner exception.
                throw new InvalidOperationException("无法安全连接 BELREVEL 授权服务，请检查网络或服务器证书。", ex);
            }
        }

        /// <summary>
        /// Maps known English server messages to Chinese text. An unknown message passes through
        /// only if it contains a character above 127, such as a Chinese message. Otherwise, or when
        /// it is null, empty or whitespace, the generic retry text is returned.
        /// </summary>
        private static string LocalizeApiError(string message)
        {
            switch (message)
            {
                case "Authorization required": return "请先兑换卡密并完成授权。";
                case "Authorization invalid": return "授权信息无效，请重新兑换卡密。";
                case "Card code or device invalid": return "卡密格式或设备信息无效。";
                case "Card unavailable": return "卡密不可用、已使用或已被停用。";
                case "Trial already used on this device": return "此设备已使用过体验卡。";
                case "Card expired": return "套餐已到期，请续费后再连接。";
                case "Invalid region": return "所选地区无效，请重新选择。";
                case "Config ticket invalid": return "本次连接授权已失效，请重新连接。";
                case "Assigned node unavailable": return "所选地区线路暂不可用，请稍后重试。";
                case "Invalid counters": return "用量信息异常，请重新连接。";
                case "Session not active": return "连接会话已结束，请重新连接。";
                case "Session expired": return "连接授权已过期，请重新连接。";
                case "Service temporarily unavailable": return "服务暂时不可用，请稍后重试。";
                case "所选地区暂无可用线路": return message;
                default:
                    if (string.IsNullOrWhiteSpace(message)) return "服务器暂时无法处理请求，请稍后重试。";
                    foreach (char ch in message) if (ch > 127) return message;
                    return "服务器暂时无法处理请求，请稍后重试。";
            }
        }
    }
    [DataContract] public sealed class EmptyRequest { }
    [DataContract] public sealed class SessionRequest { [DataMember(Name = "region")] public string Region { get; set; } }
    [DataContract] public sealed class RedeemRequest { [DataMember(Name = "code")] public string Code { get; set; } [DataMember(Name = "device_id")] public string DeviceId { get; set; } }
    [DataContract] public sealed class RedeemResponse { [DataMember(Name = "access_token")] public string AccessToken { get; set; } [DataMember(Name = "plan")] public string Plan { get; set; } [DataMember(Name = "expires_at")] public long ExpiresAt { get; set; } }
    [DataContract] public sealed class MeResponse { [DataMember(Name = "plan")] public string Plan { get; set; } [DataMember(Name = "expires_at")] public long ExpiresAt { get; set; } [DataMember(Name = "active")] public bool Active { get; set; } [DataMember(Name = "remaining_seconds")] public long RemainingSeconds { get; set; } }
    [DataContract] public sealed class RoutesResponse { [DataMember(Name = "routes")] public System.Collections.Generic.List<RouteOption> Routes { get; set; } }
    /// <summary>
    /// Raises PropertyChanged so that views bound to a route refresh when its fields are updated in
    /// place.
    /// </summary>
    [DataContract]
    public sealed class RouteOption : System.ComponentModel.INotifyPropertyChanged
    {
        private string _id;
        private string _name;
        private bool _available;
        private string _region;
        private double? _multiplier;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        [DataMember(Name = "id")] public string Id { get { return _id; } set { Set(ref _id, value, "Id"); } }
        /// <summary>
        /// DisplayName only returns Name, so its change is raised here too, and it is raised even
        /// when Set found the value unchanged.
        /// </summary>
        [DataMember(Name = "name")] public string Name { get { return _name; } set { Set(ref _name, value, "Name"); var handler = PropertyChanged; if (handler != null) handler(this, new System.ComponentModel.PropertyChangedEventArgs("DisplayName")); } }
        [DataMember(Name = "available")] public bool Available { get { return _available; } set { Set(ref _available, value, "Available"); } }
        [DataMember(Name = "region")] public string Region { get { return _region; } set { Set(ref _region, value, "Region"); } }
        [DataMember(Name = "multiplier")] public double? Multiplier { get { return _multiplier; } set { Set(ref _multiplier, value, "Multiplier"); } }
        private void Set<T>(ref T field, T value, string propertyName)
        {
            // object.Equals handles nulls and boxed nullable doubles, so assigning an equal value
            // raises no event.
            if (object.Equals(field, value)) return;
            field = value;
            var handler = PropertyChanged;
            if (handler != null) handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        public string DisplayName { get { return Name; } }
    }
    [DataContract] public sealed class SessionResponse { [DataMember(Name = "session_id")] public string SessionId { get; set; } [DataMember(Name = "ticket")] public string Ticket { get; set; } [DataMember(Name = "lease_until")] public long LeaseUntil { get; set; } [DataMember(Name = "node")] public string Node { get; set; } [DataMember(Name = "region")] public string Region { get; set; } [DataMember(Name = "multiplier")] public double Multiplier { get; set; } }
    [DataContract] public sealed class TicketRequest { [DataMember(Name = "ticket")] public string Ticket { get; set; } }
    [DataContract] public sealed class ConfigResponse { [DataMember(Name = "config")] public string Config { get; set; } [DataMember(Name = "controller_secret")] public string ControllerSecret { get; set; } }
    [DataContract] public sealed class UsageRequest { [DataMember(Name = "uploaded")] public long Uploaded { get; set; } [DataMember(Name = "downloaded")] public long Downloaded { get; set; } }
    [DataContract] public sealed class LeaseResponse { [DataMember(Name = "lease_until")] public long LeaseUntil { get; set; } }
    [DataContract] public sealed class ErrorResponse { [DataMember(Name = "error")] public string Error { get; set; } }
}
