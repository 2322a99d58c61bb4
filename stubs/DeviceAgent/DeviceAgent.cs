// Stand-in for aios-device-agent.exe, the product's device agent, which links this PC to the
// service that operates it and is not in this repo. It keeps the agent's contract with the
// launcher: --config <device.json> [--allow-loopback-development] --start user|automatic, the
// token in AIOS_DEVICE_TOKEN, the banner and stop lines on stderr, the per-device error log, and
// the local commands on stdin. It asks the control-plane stand-in (stubs/services.py) whether
// this device and token may link; it carries no frames, input or capture.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

internal static class DeviceAgent
{
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    private static int Stop(string code, int exitCode)
    {
        Console.Error.WriteLine("device-agent stopped: " + code);
        return exitCode;
    }

    private static int Main(string[] args)
    {
        string config = null, start = null;
        for (int i = 0; i < args.Length; i++) {
            if (args[i] == "--config" && i + 1 < args.Length) config = args[++i];
            else if (args[i] == "--start" && i + 1 < args.Length) start = args[++i];
            else if (args[i] != "--allow-loopback-development") return Stop("usage_config_path_and_optional_allow_loopback_development", 2);
        }
        if (config == null) return Stop("missing_config_path", 2);
        string token = Environment.GetEnvironmentVariable("AIOS_DEVICE_TOKEN");
        if (string.IsNullOrEmpty(token)) return Stop("device_token_missing", 2);
        Dictionary<string, object> device;
        try {
            device = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(config));
            if (!(device["app_server"] is string) || !(device["device_id"] is string) || !(device["tenant_id"] is string) ||
                (start != "user" && start != "automatic")) throw new InvalidDataException();
        } catch { return Stop("invalid_config", 2); }
        string deviceId = (string)device["device_id"];

        int status;
        Dictionary<string, object> answer;
        try {
            var request = (HttpWebRequest)WebRequest.Create((string)device["app_server"] + "/v1/device/link");
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            byte[] body = Encoding.UTF8.GetBytes(Json.Serialize(new { tenant_id = device["tenant_id"], device_id = deviceId, start = start }));
            using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException error) when (error.Response is HttpWebResponse) { response = (HttpWebResponse)error.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream())) {
                status = (int)response.StatusCode;
                answer = Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()) ?? new Dictionary<string, object>();
            }
        } catch { return Stop("connect_failed", 1); }

        object code;
        answer.TryGetValue("code", out code);
        if ((code as string) == "client_update_required") return Stop("client_update_required", 1);
        if ((code as string) == "link_refused") {
            // The launcher reads the reason from this log (Launcher.ReadDeviceFailureReason).
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tallatix2", deviceId);
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "client-device-errors.jsonl"),
                Json.Serialize(new { code = "link_refused", close_code = answer["close_code"], reason = answer["reason"] }) + "\n",
                new UTF8Encoding(false));
            return Stop("link_refused", 23);
        }
        if (status == 401) return Stop("invalid_device_token", 1);
        if (status != 200) return Stop("connect_failed", 1);

        Console.Error.WriteLine("device-agent connected; local commands: pause, resume, stop");
        string line;
        while ((line = Console.In.ReadLine()) != null) {
            if (line == "stop") return 0;
            if (line == "pause") Console.Error.WriteLine("device-agent paused");
            else if (line == "resume") Console.Error.WriteLine("device-agent resumed");
        }
        return 0;
    }
}
