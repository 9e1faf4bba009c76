/*
 * Awake reads three settings, sets the model store root, and starts an HttpListener for every host
 * name on the configured port, with a background thread accepting requests; it then starts two
 * coroutines. Refresh rebuilds the players, environments and forecast JSON once a second on
 * Unity's main thread. Request handlers run on thread-pool threads and only read those cached
 * strings, portrait JSON or model store files. Any path that matches none of these gets a
 * plain-text 404.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using BepInEx;
using MuninMap.Live;
using MuninMap.Models;
using UnityEngine;

namespace MuninMap
{
    // Loaded by BepInEx: binds the config, serves the map's JSON and the model store over HTTP, and keeps the JSON fresh
    // from the game's main thread.
    [BepInPlugin("munin.map", "MuninMap", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        // Built on the main thread once a second, handed out by the server thread.
        private static volatile string playersJson = "{\"players\":[]}", environmentsJson = "{}", forecastJson = "null";
        private HttpListener listener;

        private void Awake()
        {
            // Settings are read only here, before the listener starts, so the port comes from the
            // config file or the default.
            MuninConfig.PORT = Config.Bind("Web", "Port", MuninConfig.PORT, "Port of the map's web server").Value;
            MuninConfig.USE_TEXTURES = Config.Bind("Portraits", "UseTextures", MuninConfig.USE_TEXTURES,
                "Fetch and use the game's texture sheets for portraits").Value;
            MuninConfig.DEBUG = Config.Bind("General", "Debug", MuninConfig.DEBUG, "Log how each portrait was made").Value;
            ModelStore.Root = Path.Combine(Paths.ConfigPath, "MuninMap", "models");
            Directory.CreateDirectory(ModelStore.Root);

            listener = new HttpListener();
            // The * prefix accepts any host name; HttpListener needs prefixes added before Start.
            listener.Prefixes.Add("http://*:" + MuninConfig.PORT + "/");
            listener.Start();
            // As a background thread, it does not keep the process alive.
            new Thread(Serve) { IsBackground = true, Name = "MuninMap web" }.Start();
            ZLog.Log("MuninMap: serving the map on port " + MuninConfig.PORT);

            StartCoroutine(Portraits.Pump());
            StartCoroutine(Refresh());
        }

        /// <summary>
        /// Closing stops listening, so GetContext throws and Serve returns.
        /// </summary>
        private void OnDestroy() { listener?.Close(); }

        private static IEnumerator Refresh()
        {
            while (true)
            {
                // If one builder throws, the strings not yet replaced keep their older values, and
                // the loop tries again a second later.
                try
                {
                    playersJson = Players.Json();
                    environmentsJson = Weather.EnvironmentsJson();
                    forecastJson = Weather.ForecastJson();
                }
                catch (Exception e) { ZLog.LogWarning("MuninMap: refresh failed: " + e.Message); }
                yield return new WaitForSeconds(1f);
            }
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContext blocks and throws once the listener is closed, which ends the thread.
                try { ctx = listener.GetContext(); } catch { return; }
                // Each request is answered on the thread pool, so a slow file read does not hold
                // up accepting.
                ThreadPool.QueueUserWorkItem(_ => Answer(ctx));
            }
        }

        private static void Answer(HttpListenerContext ctx)
        {
            try
            {
                var path = ctx.Request.Url.AbsolutePath;
                string text = null, type = "application/json";
                byte[] body = null;
                if (path == "/players.json") text = playersJson;
                else if (path == "/environments.json") text = environmentsJson;
                else if (path == "/forecast.json") text = forecastJson;
                else if (path.StartsWith("/portraits/") && path.EndsWith(".json"))
                    text = Portraits.Json(path.Substring(11, path.Length - 16));
                else if (path.StartsWith("/models/"))
                {
                    // Takes the part after "/models/" (8 chars) and percent-decodes it before
                    // resolving.
                    var file = StoreFile(Uri.UnescapeDataString(path.Substring(8)));
                    if (file != null)
                    {
                        body = File.ReadAllBytes(file);
                        type = file.EndsWith(".glb") ? "model/gltf-binary" : file.EndsWith(".png") ? "image/png"
                            : file.EndsWith(".json") ? "application/json" : "application/octet-stream";
                    }
                }
                // A null cached string, or a null from Portraits.Json, leaves body null and
                // answers 404.
                if (text != null) body = Encoding.UTF8.GetBytes(text);
                ctx.Response.StatusCode = body != null ? 200 : 404;
                ctx.Response.ContentType = body != null ? type : "text/plain";
                body = body ?? Encoding.UTF8.GetBytes("not found");
                ctx.Response.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception e) { ZLog.LogWarning("MuninMap: request failed: " + e.Message); }
            finally { try { ctx.Response.Close(); } catch { } }
        }

        // A file of the model store, or null when it is missing or the path leaves the store.
        private static string StoreFile(string rel)
        {
            var root = ModelStore.Root;
            if (root == null) return null;
            // A trailing separator on root makes the prefix test reject sibling folders such as
            // models2.
            root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(root, rel));
            // "../" in rel resolves outside root and fails the ordinal prefix test.
            return full.StartsWith(root, StringComparison.Ordinal) && File.Exists(full) ? full : null;
        }
    }
}
