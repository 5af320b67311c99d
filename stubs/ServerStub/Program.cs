// Stand-in for the VALLETIA server: the HTTP API that ApiService calls, for this machine only.
// Usage: ServerStub.exe 127.0.0.1:PORT devices.json
// Devices are kept in the JSON file, read again on each request, so an administrator blocks a
// device by setting its "status" to "blocked" and a "reason" there. Each device has at most one
// open session, its "token". Mail is printed on the console in place of SMTP.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServerStub;

internal static class Program
{
    private static string _devicesFile = "";

    private static void Main(string[] args)
    {
        _devicesFile = args[1];
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://{args[0]}/");
        listener.Start();
        Console.WriteLine($"VALLETIA server stand-in on http://{args[0]}/");
        while (true)
        {
            var ctx = listener.GetContext();
            int code;
            JObject reply;
            try
            {
                var body = JObject.Parse(new StreamReader(ctx.Request.InputStream).ReadToEnd());
                (code, reply) = Handle(ctx.Request.Url.AbsolutePath, body);
            }
            catch (Exception ex)
            {
                (code, reply) = Error(400, ex.Message);
            }
            var bytes = Encoding.UTF8.GetBytes(reply.ToString());
            ctx.Response.StatusCode = code;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }

    private static (int, JObject) Handle(string path, JObject body)
    {
        var devices = File.Exists(_devicesFile) ? JObject.Parse(File.ReadAllText(_devicesFile)) : new JObject();
        var deviceId = (string?)body["deviceId"] ?? "";
        var email = (string?)body["email"] ?? "";
        var password = (string?)body["password"] ?? "";
        var token = (string?)body["token"] ?? "";
        var device = devices[deviceId] as JObject;
        JObject? session = null;
        foreach (var d in devices.Properties())
            if (token.Length > 0 && (string?)d.Value["token"] == token) session = (JObject)d.Value;

        var credentialsOk = device != null && (string?)device["email"] == email
                            && (string?)device["passwordHash"] == Hash(deviceId, password);
        JObject reply;
        switch (path)
        {
            case "/device/register":
                if (deviceId == "" || email == "" || password == "")
                    return Error(400, "ID, e-mail e senha são obrigatórios.");
                devices[deviceId] = new JObject
                {
                    ["email"] = email, ["passwordHash"] = Hash(deviceId, password),
                    ["status"] = "active", ["reason"] = "", ["remoteId"] = body["remoteId"] ?? "", ["token"] = ""
                };
                reply = new JObject { ["message"] = "Computador cadastrado." };
                break;
            case "/device/login":
                if (!credentialsOk) return Error(401, "E-mail ou senha inválidos.");
                device!["token"] = Guid.NewGuid().ToString("N");
                if ((string?)body["remoteId"] is { Length: > 0 } loginRemoteId) device["remoteId"] = loginRemoteId;
                reply = new JObject { ["token"] = device["token"], ["status"] = device["status"], ["message"] = "" };
                break;
            case "/device/heartbeat":
                if (session == null) return Error(401, "Sessão expirada. Entre novamente.");
                if ((string?)body["remoteId"] is { Length: > 0 } beatRemoteId) session["remoteId"] = beatRemoteId;
                session["lastSeen"] = DateTime.UtcNow;
                reply = new JObject { ["status"] = session["status"], ["reason"] = session["reason"] };
                break;
            case "/device/logout":
                if (session != null) session["token"] = "";
                reply = new JObject();
                break;
            case "/device/recover":
                if (device == null || (string?)device["email"] != email)
                    return Error(404, "ID ou e-mail não cadastrado.");
                var temporary = Guid.NewGuid().ToString("N").Substring(0, 8);
                device["passwordHash"] = Hash(deviceId, temporary);
                Console.WriteLine($"To: {email}\nSubject: VALLETIA Remote - senha temporária\n" +
                                  $"Senha temporária do computador {deviceId}: {temporary}\n");
                reply = new JObject { ["message"] = "Senha temporária enviada." };
                break;
            case "/connect":
                if (!credentialsOk) return Error(401, "ID, e-mail ou senha inválidos.");
                if ((string?)device!["status"] == "blocked") return Error(403, "Computador bloqueado.");
                if ((string?)device["token"] is null or "") return Error(409, "O computador está offline.");
                reply = new JObject { ["remoteId"] = device["remoteId"] };
                break;
            default:
                return Error(404, "Caminho desconhecido.");
        }
        File.WriteAllText(_devicesFile, devices.ToString());
        return (200, reply);
    }

    private static (int, JObject) Error(int code, string error) => (code, new JObject { ["error"] = error });

    private static string Hash(string deviceId, string password)
    {
        using var sha = SHA256.Create();
        return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(deviceId + ":" + password)));
    }
}
