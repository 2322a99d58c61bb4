using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

internal static class EmailLogin {
  private static readonly JavaScriptSerializer Json =
      new JavaScriptSerializer { MaxJsonLength = 262144 };
  private static readonly object discoveryGate = new object();
  private static readonly object loginGate = new object();
  internal static readonly TimeSpan DefaultCallbackTimeout = TimeSpan.FromMinutes(15);
  private static NativeOidcEndpoints discovered;
  private static string discoveredFor;
  private static DateTime discoveredAt;
  private static string cachedJwks;
  private static string cachedJwksFor;
  private static DateTime cachedJwksAt;
  private static ManualResetEvent pendingLoginCancel;

  internal static long UnixNow() {
    return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc))
        .TotalSeconds;
  }
  internal static string Base64Url(byte[] bytes) {
    return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
  }
  private static byte[] Decode(string text) {
    if (text.Length > 262144) throw new InvalidDataException();
    string value = text.Replace('-', '+').Replace('_', '/');
    return Convert.FromBase64String(value + new string('=', (4 - value.Length % 4) % 4));
  }
  internal static string Challenge(string verifier) {
    using (SHA256 sha = SHA256.Create()) {
      return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
    }
  }
  private static string Random() {
    byte[] bytes = new byte[32];
    using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
    return Base64Url(bytes);
  }
  private static string Required(Dictionary<string, object> row, string field) {
    object value;
    if (!row.TryGetValue(field, out value) || !(value is string) ||
        string.IsNullOrWhiteSpace((string)value)) {
      throw new InvalidDataException();
    }
    return (string)value;
  }
  internal static NativeLoginProfile ValidateProfile(Dictionary<string, object> row) {
    string schema = Required(row, "schema");
    bool v2 = schema == "tallatix.native-oidc.v2";
    string[] fields = v2
        ? new[] { "schema", "provider", "endpoint", "region", "issuer", "client_id",
                  "redirect_uri", "discovery_uri", "resource", "account_base" }
        : new[] { "schema", "endpoint", "region", "issuer", "client_id", "redirect_uri" };
    if ((schema != "tallatix.native-oidc.v1" && !v2) || row.Count != fields.Length) {
      throw new InvalidDataException();
    }
    foreach (string field in fields) Required(row, field);
    Uri endpoint = new Uri(Required(row, "endpoint"), UriKind.Absolute);
    Uri issuer = new Uri(Required(row, "issuer"), UriKind.Absolute);
    Uri redirect = new Uri(Required(row, "redirect_uri"), UriKind.Absolute);
    string region = Required(row, "region");
    string clientId = Required(row, "client_id");
    if (endpoint.Scheme != "https" || endpoint.UserInfo != "" || endpoint.Query != "" ||
        endpoint.Fragment != "" || endpoint.AbsolutePath != "/" ||
        !CleanHttps(issuer) || (!v2 && !Regex.IsMatch(issuer.AbsolutePath,
            "^(/[A-Za-z0-9_-]+)*/realms/[A-Za-z0-9_-]+/?$")) ||
        (region != "mainland" && region != "overseas") ||
        (!v2 && clientId != "tallatix-" + region + "-native") ||
        !Regex.IsMatch(clientId, "^[A-Za-z0-9_-]{1,128}$") ||
        redirect.Scheme != "http" || redirect.Host != "127.0.0.1" || redirect.Port < 1024 ||
        redirect.UserInfo != "" || redirect.AbsolutePath != "/tallatix-login/" ||
        redirect.Query != "" || redirect.Fragment != "") {
      throw new InvalidDataException();
    }
    NativeLoginProfile profile = new NativeLoginProfile {
      Endpoint = endpoint, Issuer = issuer.AbsoluteUri.TrimEnd('/'),
      Redirect = redirect, ClientId = clientId, Region = region,
      Provider = v2 ? "logto" : "keycloak"
    };
    if (v2) {
      if (Required(row, "provider") != "logto" || issuer.AbsolutePath != "/oidc") {
        throw new InvalidDataException();
      }
      Uri discovery = new Uri(Required(row, "discovery_uri"), UriKind.Absolute);
      Uri accountBase = new Uri(Required(row, "account_base"), UriKind.Absolute);
      Uri resource = new Uri(Required(row, "resource"), UriKind.Absolute);
      if (!CleanHttps(discovery) ||
          discovery.AbsoluteUri != profile.Issuer + "/.well-known/openid-configuration" ||
          !CleanHttps(accountBase) ||
          accountBase.GetLeftPart(System.UriPartial.Authority) !=
                issuer.GetLeftPart(System.UriPartial.Authority) ||
          ((accountBase.AbsolutePath != "/account/" && accountBase.AbsolutePath != "/account") ||
              !CleanHttps(resource))) {
        throw new InvalidDataException();
      }
      profile.DiscoveryUri = discovery.AbsoluteUri;
      profile.Resource = resource.AbsoluteUri;
      profile.AccountBase = accountBase.AbsoluteUri.TrimEnd('/');
    } else {
      profile.DiscoveryUri = profile.Issuer + "/.well-known/openid-configuration";
      profile.AccountBase = profile.Issuer + "/account/";
    }
    return profile;
  }
  private static bool CleanHttps(Uri value) {
    return value.IsAbsoluteUri && value.Scheme == "https" && value.UserInfo == "" &&
           value.Query == "" && value.Fragment == "";
  }
  internal static NativeOidcEndpoints ValidateDiscovery(
      NativeLoginProfile profile, Dictionary<string, object> document) {
    if (Required(document, "issuer") != profile.Issuer) throw new InvalidDataException();
    Uri issuer = new Uri(profile.Issuer);
    List<string> values = new List<string>();
    string[] fields = { "authorization_endpoint", "token_endpoint", "jwks_uri",
                        "revocation_endpoint", "end_session_endpoint" };
    foreach (string field in fields) {
      Uri value = new Uri(Required(document, field), UriKind.Absolute);
      if (!CleanHttps(value) ||
          value.GetLeftPart(System.UriPartial.Authority) !=
                issuer.GetLeftPart(System.UriPartial.Authority)) {
        throw new InvalidDataException();
      }
      values.Add(value.AbsoluteUri);
    }
    return new NativeOidcEndpoints {
      Authorization = values[0], Token = values[1], Jwks = values[2],
      Revocation = values[3], EndSession = values[4]
    };
  }
  private static NativeOidcEndpoints Discover(NativeLoginProfile profile, bool force = false) {
    lock (discoveryGate) {
      if (!force && discovered != null && discoveredFor == profile.DiscoveryUri &&
          DateTime.UtcNow - discoveredAt < TimeSpan.FromHours(1)) return discovered;
    }
    NativeOidcEndpoints value = ValidateDiscovery(profile,
        Json.Deserialize<Dictionary<string, object>>(
            Request(profile.DiscoveryUri, null)));
    lock (discoveryGate) {
      discovered = value;
      discoveredFor = profile.DiscoveryUri;
      discoveredAt = DateTime.UtcNow;
    }
    return value;
  }
  private static string FetchJwks(string jwksUri, bool force = false) {
    lock (discoveryGate) {
      if (!force && cachedJwks != null && cachedJwksFor == jwksUri &&
          DateTime.UtcNow - cachedJwksAt < TimeSpan.FromHours(1)) return cachedJwks;
    }
    string value = Request(jwksUri, null);
    lock (discoveryGate) {
      cachedJwks = value;
      cachedJwksFor = jwksUri;
      cachedJwksAt = DateTime.UtcNow;
    }
    return value;
  }
  internal static void Preflight(NativeLoginProfile profile) {
    NativeOidcEndpoints endpoints = Discover(profile, true);
    FetchJwks(endpoints.Jwks);
  }
  internal static ManualResetEvent BeginPendingLogin() {
    ManualResetEvent current = new ManualResetEvent(false);
    ManualResetEvent old;
    lock (loginGate) {
      old = pendingLoginCancel;
      pendingLoginCancel = current;
    }
    if (old != null) old.Set();
    return current;
  }
  internal static void EndPendingLogin(ManualResetEvent cancellation) {
    lock (loginGate) {
      if (object.ReferenceEquals(pendingLoginCancel, cancellation)) pendingLoginCancel = null;
    }
    if (cancellation != null) cancellation.Dispose();
  }
  internal static void CancelPending() {
    lock (loginGate) {
      if (pendingLoginCancel != null) pendingLoginCancel.Set();
    }
  }
  internal static string AuthorizationUri(NativeLoginProfile profile,
      NativeOidcEndpoints endpoints, string state, string nonce, string verifier,
      bool register = false) {
    string scope = profile.Provider == "logto"
        ? "openid email profile offline_access" : "openid email profile";
    string prompt = profile.Provider == "logto" ? "login consent" : "login";
    return endpoints.Authorization + "?response_type=code&scope=" + Encode(scope) +
           "&prompt=" + Encode(prompt) + "&max_age=0&client_id=" + Encode(profile.ClientId) +
           "&redirect_uri=" + Encode(profile.Redirect.AbsoluteUri) + "&state=" + Encode(state) +
           "&nonce=" + Encode(nonce) + "&code_challenge_method=S256&code_challenge=" +
           Encode(Challenge(verifier)) +
           (profile.Resource == null ? "" : "&resource=" + Encode(profile.Resource)) +
           (register && profile.Provider == "logto" ? "&first_screen=register" : "");
  }
  internal static NativeLoginProfile LoadPinnedProfile(string path, string expectedHash) {
    if (expectedHash == null || !Regex.IsMatch(expectedHash, "^[A-Fa-f0-9]{64}$") ||
        !File.Exists(path) ||
        (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 ||
        new FileInfo(path).Length > 16384) throw new InvalidDataException();
    byte[] bytes = File.ReadAllBytes(path);
    using (SHA256 sha = SHA256.Create()) {
      string actual = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
      if (!string.Equals(actual, expectedHash, StringComparison.OrdinalIgnoreCase)) {
        throw new InvalidDataException();
      }
    }
    NativeLoginProfile profile = ValidateProfile(
        Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes)));
    profile.Hash = expectedHash.ToLowerInvariant();
    return profile;
  }
  private static string Request(string url, string form) {
    Uri target = new Uri(url);
    byte[] bytes = form != null ? Encoding.UTF8.GetBytes(form) : null;
    HttpWebResponse response;
    try {
      response = ResilientHttp.SendWithFallback(target, (proxy, noKeepAlive) => {
        HttpWebRequest request =
            (HttpWebRequest)WebRequest.Create(target);
        request.AllowAutoRedirect = false;
        request.Proxy = proxy;
        if (noKeepAlive) request.KeepAlive = false;
        request.Timeout = 20000;
        request.ReadWriteTimeout = 20000;
        request.Method = bytes == null ? "GET" : "POST";
        if (bytes != null) {
          request.ContentType = "application/x-www-form-urlencoded";
          request.ContentLength = bytes.Length;
          using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
        }
        return (HttpWebResponse)request.GetResponse();
      });
    } catch (WebException error) {
      HttpWebResponse errorResponse = error.Response as HttpWebResponse;
      if (errorResponse != null) {
        int status = (int)errorResponse.StatusCode;
        string errorContent = (errorResponse.ContentType ?? "").ToLowerInvariant();
        bool errorHtml = errorContent.Contains("text/html") ||
                         errorContent.Contains("application/xhtml");
        errorResponse.Dispose();
        // Real sign-in always returns JSON tokens; a redirect or HTML page is a
        // captive portal/network campus gateway, never the identity provider.
        if (status == 407 || status == 511 ||
            (status >= 300 && status < 400) ||
            (errorHtml && (status == 400 || status == 401 || status == 403))) {
          throw new CaptivePortalException();
        }
        // A real auth-server rejection still carries JSON - the session is
        // gone rather than the network - so recovery asks for sign-in.
        if (!errorHtml && (status == 400 || status == 401 || status == 403)) {
          throw new SessionLoginRequiredException();
        }
      }
      throw;
    } finally {
      if (bytes != null) Array.Clear(bytes, 0, bytes.Length);
    }
    using (response) {
      int status = (int)response.StatusCode;
      string content = (response.ContentType ?? "").ToLowerInvariant();
      bool html = content.Contains("text/html") || content.Contains("application/xhtml");
      if ((status >= 300 && status < 400) || status == 511 || html)
        throw new CaptivePortalException();
      if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException();
      using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
        char[] buffer = new char[262145];
        int count = 0;
        int read;
        while ((read = reader.Read(buffer, count, buffer.Length - count)) > 0) {
          count += read;
          if (count > 262144) throw new InvalidDataException();
        }
        return new string(buffer, 0, count);
      }
    }
  }
  private static string Encode(string value) { return Uri.EscapeDataString(value); }
  internal static string ParseCallback(string target, NativeLoginProfile profile, string state) {
    if (target.Length > 16384 || !target.StartsWith("/tallatix-login/?", StringComparison.Ordinal) ||
        target.IndexOf('#') >= 0) throw new InvalidDataException();
    NameValueCollection query = HttpUtility.ParseQueryString(
        target.Substring(target.IndexOf('?') + 1));
    string[] states = query.GetValues("state");
    string[] codes = query.GetValues("code");
    if (states == null || states.Length != 1 || states[0] != state)
      throw new InvalidDataException();
    if (query["iss"] != null && query["iss"] != profile.Issuer)
      throw new InvalidDataException();
    string[] errors = query.GetValues("error");
    if (errors != null) {
      if (errors.Length != 1 || codes != null || string.IsNullOrWhiteSpace(errors[0]))
          throw new InvalidDataException();
      if (errors[0] == "access_denied") throw new OperationCanceledException();
      // Any other provider error asks for a fresh sign-in.
      throw new SessionLoginRequiredException();
    }
    if (codes == null || codes.Length != 1 || string.IsNullOrWhiteSpace(codes[0]) ||
        codes[0].Length > 8192) throw new InvalidDataException();
    return codes[0];
  }
  private static string ReadCallbackRequestLine(Stream stream) {
    List<byte> bytes = new List<byte>();
    while (bytes.Count < 16384) {
      int v = stream.ReadByte();
      if (v < 0) return null;
      bytes.Add((byte)v);
      int n = bytes.Count;
      if (n >= 4 && bytes[n - 4] == 13 && bytes[n - 3] == 10 &&
          bytes[n - 2] == 13 && bytes[n - 1] == 10) {
        string head = Encoding.ASCII.GetString(bytes.ToArray());
        int end = head.IndexOf("\r\n", StringComparison.Ordinal);
        return end <= 0 ? null : head.Substring(0, end);
      }
    }
    return null;
  }
  internal static TcpListener BindCallbackListener(int port, WaitHandle cancellation) {
    // A just-closed login can briefly hold the single loopback port while its
    // socket finishes teardown. Retry only port-holder conflicts for a
    // bounded interval.
    const int attempts = 20;
    for (int attempt = 0; attempt < attempts; attempt++) {
      if (cancellation != null && cancellation.WaitOne(0)) throw new OperationCanceledException();
      TcpListener value = new TcpListener(IPAddress.Loopback, port);
      try {
        value.Server.SetSocketOption(
            SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        value.Start(4);
        return value;
      } catch (SocketException error) {
        try { value.Stop(); } catch { }
        if ((error.SocketErrorCode != SocketError.AddressAlreadyInUse &&
             error.SocketErrorCode != SocketError.AccessDenied) ||
            attempt >= attempts - 1) throw;
        if (cancellation != null) {
          if (cancellation.WaitOne(50)) throw new OperationCanceledException();
        } else {
          Thread.Sleep(50);
        }
      }
    }
    throw new InvalidDataException();
  }
  internal static string WaitForCallback(TcpListener listener, NativeLoginProfile profile,
      string state, WaitHandle cancellation) {
    return WaitForCallback(listener, profile, state, cancellation, null);
  }
  internal static string WaitForCallback(TcpListener listener, NativeLoginProfile profile,
      string state, WaitHandle cancellation, Action acceptPending) {
    return WaitForCallback(listener, profile, state, cancellation, acceptPending,
        DefaultCallbackTimeout);
  }
  internal static string WaitForCallback(TcpListener listener, NativeLoginProfile profile,
      string state, WaitHandle cancellation, Action acceptPending, TimeSpan? timeout) {
    string code = null;
    DateTime? callbackDeadline = timeout.HasValue
        ? new DateTime?(DateTime.UtcNow + timeout.Value) : null;
    while (code == null) {
      if (cancellation == null) throw new ArgumentNullException("cancellation");
      if (cancellation.WaitOne(0)) throw new OperationCanceledException();
      int waitForAccept = -1;
      if (callbackDeadline.HasValue) {
        double remainingMilliseconds =
            (callbackDeadline.Value - DateTime.UtcNow).TotalMilliseconds;
        if (remainingMilliseconds <= 0) throw new TimeoutException();
        if (remainingMilliseconds > int.MaxValue) {
          waitForAccept = int.MaxValue;
        } else {
          waitForAccept = Math.Max(1, (int)Math.Ceiling(remainingMilliseconds));
        }
      }
      TcpClient client = null;
      IAsyncResult accept = listener.BeginAcceptTcpClient(null, null);
      try {
        if (acceptPending != null) acceptPending();
        int index = WaitHandle.WaitAny(
          new WaitHandle[] { accept.AsyncWaitHandle, cancellation }, waitForAccept);
        if (index == 1 || index == WaitHandle.WaitTimeout) {
          try { listener.Stop(); } catch { }
          try {
            // Completion can win the race against cancellation. Stopping the
            // listener above aborts it if it is still genuinely pending. Reap the
            // abandoned accept before closing its WaitHandle to avoid a late
            // callback into a disposed wait object.
            accept.AsyncWaitHandle.WaitOne(1000);
            TcpClient ready = listener.EndAcceptTcpClient(accept);
            if (ready != null) ready.Dispose();
          } catch (ObjectDisposedException) {
          } catch (SocketException) {
          } catch (InvalidOperationException) {
          }
          if (index == WaitHandle.WaitTimeout) throw new TimeoutException();
          throw new OperationCanceledException();
        }
        client = listener.EndAcceptTcpClient(accept);
        if (cancellation.WaitOne(0)) {
          client.Dispose();
          client = null;
          throw new OperationCanceledException();
        }
      } finally {
        try { accept.AsyncWaitHandle.Close(); } catch { }
      }
      using (TcpClient session = client) {
        IPEndPoint remote = (IPEndPoint)session.Client.RemoteEndPoint;
        if (!IPAddress.IsLoopback(remote.Address)) continue;
        session.ReceiveTimeout = 3000;
        session.SendTimeout = 3000;
        try {
          using (NetworkStream stream = session.GetStream()) {
            string firstLine = ReadCallbackRequestLine(stream);
            if (firstLine == null) continue;
            string[] requestLine = firstLine.Split(' ');
            bool accepted = false;
            Exception callbackError = null;
            try {
              if (requestLine.Length != 3 || requestLine[0] != "GET" ||
                  requestLine[2] != "HTTP/1.1") throw new InvalidDataException();
              code = ParseCallback(requestLine[1], profile, state);
              accepted = true;
            } catch (InvalidDataException) {
            } catch (OperationCanceledException error) {
              callbackError = error;
            } catch (SessionLoginRequiredException error) {
              callbackError = error;
            }
            string response = accepted ? "登录结果已收到，可以关闭此页面并返回启程。"
                                       : callbackError == null
                                       ? "登录回调未通过校验。"
                                       : NativeFeedback.Text(callbackError, "callback");
            byte[] bytes = Encoding.UTF8.GetBytes("HTTP/1.1 " +
                (accepted ? "200 OK" : "400 Bad Request") +
                "\r\nContent-Type: text/plain; charset=utf-8\r\nCache-Control: no-store" +
                "\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\nContent-Length: " +
                Encoding.UTF8.GetByteCount(response) + "\r\n\r\n" + response);
            stream.Write(bytes, 0, bytes.Length);
            if (callbackError != null) throw callbackError;
          }
        } catch (IOException) {
          // Failing after the authorized code is parsed must not abort a valid login.
          if (code != null) return code;
        }
      }
    }
    return code;
  }
  internal static Dictionary<string, object> VerifyIdToken(string token,
      NativeLoginProfile profile, string nonce, string jwks, bool refresh = false) {
    string[] parts = token.Split('.');
    if (parts.Length != 3) throw new InvalidDataException();
    Dictionary<string, object> header = Json.Deserialize<Dictionary<string, object>>(
        Encoding.UTF8.GetString(Decode(parts[0])));
    if (Required(header, "alg") != "RS256" || header.ContainsKey("jku") ||
        header.ContainsKey("x5u") || header.ContainsKey("crit")) throw new InvalidDataException();
    string kid = Required(header, "kid");
    Dictionary<string, object> set = Json.Deserialize<Dictionary<string, object>>(jwks);
    Dictionary<string, object> selected = null;
    foreach (object item in (IEnumerable)set["keys"]) {
      Dictionary<string, object> key = (Dictionary<string, object>)item;
      if (Required(key, "kid") != kid) continue;
      if (selected != null) throw new InvalidDataException();
      selected = key;
    }
    if (selected == null || Required(selected, "kty") != "RSA" ||
        (selected.ContainsKey("use") && (string)selected["use"] != "sig") ||
        (selected.ContainsKey("alg") && (string)selected["alg"] != "RS256")) {
      throw new InvalidDataException();
    }
    byte[] modulus = Decode(Required(selected, "n"));
    if (modulus.Length < 256 || modulus.Length > 1024) throw new InvalidDataException();
    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(
        new CspParameters(24))) {
      rsa.PersistKeyInCsp = false;
      rsa.ImportParameters(new RSAParameters {
        Modulus = modulus, Exponent = Decode(Required(selected, "e"))
      });
      if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]),
          CryptoConfig.MapNameToOID("SHA256"), Decode(parts[2]))) {
        throw new CryptographicException();
      }
    }
    Dictionary<string, object> claims = Json.Deserialize<Dictionary<string, object>>(
        Encoding.UTF8.GetString(Decode(parts[1])));
    if (Required(claims, "iss") != profile.Issuer ||
        ((!refresh || claims.ContainsKey("nonce")) &&
         Required(claims, "nonce") != nonce) ||
        string.IsNullOrWhiteSpace(Required(claims, "sub")) ||
        Convert.ToInt64(claims["exp"]) <= UnixNow() ||
        !claims.ContainsKey("email_verified") ||
        !(claims["email_verified"] is bool) || !(bool)claims["email_verified"]) {
      throw new InvalidDataException();
    }
    bool audienceOk = false;
    int audienceCount = 0;
    object aud = claims["aud"];
    if (aud is string && (string)aud == profile.ClientId) audienceOk = true;
    if (aud is string) audienceCount = 1;
    if (!(aud is string)) {
      foreach (object value in (IEnumerable)aud) {
        audienceCount++;
        if (value is string && (string)value == profile.ClientId) audienceOk = true;
      }
    }
    if (!audienceOk ||
        (audienceCount > 1 && (!claims.ContainsKey("azp") ||
            (string)claims["azp"] != profile.ClientId)) ||
        (claims.ContainsKey("azp") && (string)claims["azp"] != profile.ClientId) ||
        (claims.ContainsKey("iat") && Convert.ToInt64(claims["iat"]) > UnixNow() + 60) ||
        (claims.ContainsKey("nbf") && Convert.ToInt64(claims["nbf"]) > UnixNow() + 30)) {
      throw new InvalidDataException();
    }
    return claims;
  }
  internal static Dictionary<string, object> Login(NativeLoginProfile profile,
      bool register = false) {
    string stage = "discovery";
    ManualResetEvent cancellation = BeginPendingLogin();
    try {
      string state = Random();
      string nonce = Random();
      string verifier = Random();
      string code = null;
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      // Refresh DNS every 5 s.
      ServicePointManager.DnsRefreshTimeout = 5000;
      // Retire the stale pooled connection after 15 s of idle so a dead
      // keep-alive is dropped instead of surfacing as a send failure.
      ServicePointManager.MaxServicePointIdleTime = 15000;
      // Discovery reports the provider-declared endpoints. A restricted network
      // can fail here while the configured issuer authority is still reachable
      // for the authorization redirect, so this is a distinct startup stage.
      NativeOidcEndpoints endpoints = Discover(profile);
      stage = "callback";
      TcpListener listener = BindCallbackListener(profile.Redirect.Port, cancellation);
      try {
        string uri = AuthorizationUri(profile, endpoints, state, nonce, verifier, register);
        stage = "browser";
        Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        stage = "callback";
        code = WaitForCallback(listener, profile, state, cancellation, null, DefaultCallbackTimeout);
      } finally {
        listener.Stop();
      }
      string form = "grant_type=authorization_code&client_id=" + Encode(profile.ClientId) +
                    "&redirect_uri=" + Encode(profile.Redirect.AbsoluteUri) + "&code=" +
                    Encode(code) + "&code_verifier=" + Encode(verifier);
      if (profile.Resource != null) form += "&resource=" + Encode(profile.Resource);
      stage = "token";
      Dictionary<string, object> tokens = Json.Deserialize<Dictionary<string, object>>(
          Request(endpoints.Token, form));
      try {
        stage = "identity";
        Dictionary<string, object> local = VerifiedTokens(tokens, profile, endpoints, nonce, null);
        stage = "regional";
        Dictionary<string, object> result = Launcher.ExchangeEmailIdentity(profile, local);
        result["email_auth"] = local;
        return result;
      } finally {
        tokens.Clear();
        verifier = null; code = null; form = null;
      }
    } catch (Exception error) {
      throw NativeFeedback.At(stage, error);
    } finally {
      EndPendingLogin(cancellation);
    }
  }
  internal static void ValidateAccessTokenBinding(
      Dictionary<string, object> tokens, Dictionary<string, object> claims) {
    if (!string.Equals(Required(tokens, "token_type"), "Bearer", StringComparison.OrdinalIgnoreCase))
        throw new InvalidDataException();
    if (claims.ContainsKey("at_hash")) {
      byte[] digest;
      using (SHA256 sha = SHA256.Create()) {
        digest = sha.ComputeHash(Encoding.ASCII.GetBytes(Required(tokens, "access_token")));
      }
      byte[] firstHalf = new byte[digest.Length / 2];
      Array.Copy(digest, firstHalf, firstHalf.Length);
      if (Required(claims, "at_hash") != Base64Url(firstHalf))
          throw new InvalidDataException();
    }
  }
  private static Dictionary<string, object> VerifiedTokens(
      Dictionary<string, object> tokens, NativeLoginProfile profile,
      NativeOidcEndpoints endpoints, string nonce, string subject, string prefetchedJwks = null) {
    string id = Required(tokens, "id_token");
    Dictionary<string, object> claims;
    if (prefetchedJwks != null) {
      try {
        claims = VerifyIdToken(id, profile, nonce, prefetchedJwks, subject != null);
      } catch (InvalidDataException) {
        claims = VerifyIdToken(id, profile, nonce, FetchJwks(endpoints.Jwks, true),
            subject != null);
      }
    } else {
      claims = VerifyIdToken(id, profile, nonce, FetchJwks(endpoints.Jwks, true), subject != null);
    }
    ValidateAccessTokenBinding(tokens, claims);
    if (subject != null && (string)claims["sub"] != subject) throw new SessionLoginRequiredException();
    long authTime = Convert.ToInt64(claims["auth_time"]);
    long issuedAt = Convert.ToInt64(claims["iat"]);
    if (authTime <= 0 || issuedAt <= 0 || authTime > issuedAt + 60) throw new InvalidDataException();
    long localAccessExpiry = Math.Min(
        Convert.ToInt64(claims["exp"]), UnixNow() + Convert.ToInt64(tokens["expires_in"]));
    return new Dictionary<string, object> {
      { "schema", "tallatix.native-auth.v2" }, { "issuer", profile.Issuer },
      { "client_id", profile.ClientId }, { "profile_sha256", profile.Hash },
      { "subject", claims["sub"] }, { "sid", Required(claims, "sid") },
      { "auth_time", authTime }, { "nonce", nonce },
      { "refresh_token", Required(tokens, "refresh_token") },
      { "access_token", Required(tokens, "access_token") }, { "id_token", id },
      { "access_expires_at", localAccessExpiry }
    };
  }
  internal static void ValidateSavedAuthority(
      NativeLoginProfile profile, Dictionary<string, object> auth) {
    foreach (string field in new[] { "schema", "issuer", "client_id", "profile_sha256",
        "subject", "sid", "auth_time", "nonce", "refresh_token" }) {
      if (!auth.ContainsKey(field) || auth[field] == null) throw new SessionLoginRequiredException();
    }
    if ((string)auth["schema"] != "tallatix.native-auth.v2" ||
        (string)auth["issuer"] != profile.Issuer ||
        (string)auth["client_id"] != profile.ClientId ||
        (string)auth["profile_sha256"] != profile.Hash ||
        string.IsNullOrWhiteSpace((string)auth["sid"]) ||
        string.IsNullOrWhiteSpace((string)auth["subject"]) ||
        string.IsNullOrWhiteSpace((string)auth["refresh_token"]) ||
        Convert.ToInt64(auth["auth_time"]) <= 0) throw new SessionLoginRequiredException();
  }
  internal static Dictionary<string, object> Refresh(
      NativeLoginProfile profile, Dictionary<string, object> saved) {
    Dictionary<string, object> auth = (Dictionary<string, object>)saved["email_auth"];
    ValidateSavedAuthority(profile, auth);
    string form = "grant_type=refresh_token&client_id=" + Encode(profile.ClientId) +
                  "&refresh_token=" + Encode(Required(auth, "refresh_token"));
    if (profile.Resource != null) form += "&resource=" + Encode(profile.Resource);
    NativeOidcEndpoints endpoints = Discover(profile);
    string jwks = FetchJwks(endpoints.Jwks);
    Dictionary<string, object> tokens = Json.Deserialize<Dictionary<string, object>>(
        Request(endpoints.Token, form));
    try {
      Dictionary<string, object> local = VerifiedTokens(tokens, profile, endpoints,
          (string)auth["nonce"], (string)auth["subject"], jwks);
      ValidateRefreshIdentity(auth, local);
      return local;
    } finally {
      tokens.Clear();
      form = null;
    }
  }
  internal static void ValidateRefreshIdentity(
      Dictionary<string, object> old, Dictionary<string, object> updated) {
    if (Required(old, "subject") != Required(updated, "subject") ||
        Required(old, "sid") != Required(updated, "sid") ||
        Convert.ToInt64(old["auth_time"]) != Convert.ToInt64(updated["auth_time"]))
      throw new SessionLoginRequiredException();
  }
  internal static void Revoke(NativeLoginProfile profile, Dictionary<string, object> saved) {
    Exception failure = null;
    try { Launcher.Api(profile.Endpoint, "/v1/control/auth/logout",
        (string)saved["user_token"], new { }, null); }
    catch (Exception error) { failure = error; }
    try {
      Dictionary<string, object> auth =
          (Dictionary<string, object>)saved["email_auth"];
      ValidateSavedAuthority(profile, auth);
      Request(Discover(profile).Revocation,
        "client_id=" + Encode(profile.ClientId) +
        "&token_type_hint=refresh_token&token=" +
        Encode(Required(auth, "refresh_token")));
    } catch (Exception error) { failure = error; }
    if (failure != null) throw new SessionLoginRequiredException();
  }
}
