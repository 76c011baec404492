using System.Diagnostics;
using Gardezo.Platform;

namespace Gardezo.BpimBackEnd
{
    /// <summary>
    /// Runs the outside web server program (nginx) for the portal. It writes a configuration under
    /// the app data folder that listens on 127.0.0.1 at the web port, passes /api and /port to the
    /// FastCGI server, and serves the Portal folder under the app data.
    /// </summary>
    public class WebServer
    {
        private readonly ILevelledLogger? m_logger;
        private readonly string m_prefix;
        private readonly string m_portalPath;
        private readonly int m_webPort;
        private readonly int m_fastCgiPort;
        private Process? m_process;

        public WebServer(ILevelledLogger? logger, string appDataPath, int webPort, int fastCgiPort)
        {
            m_logger = logger;
            m_prefix = Path.Combine(appDataPath, "WebServer");
            m_portalPath = Path.Combine(appDataPath, "Portal");
            m_webPort = webPort;
            m_fastCgiPort = fastCgiPort;
        }

        private string ConfigFile => Path.Combine(m_prefix, "nginx.conf");
        private string PidFile => Path.Combine(m_prefix, "nginx.pid");

        /// <summary>
        /// With redirectOutput, what the program prints goes to the log instead of the console.
        /// </summary>
        public void Start(bool redirectOutput)
        {
            WriteConfiguration();
            var startInfo = new ProcessStartInfo(File.Exists("/usr/sbin/nginx") ? "/usr/sbin/nginx" : "nginx")
            {
                UseShellExecute = false,
                RedirectStandardOutput = redirectOutput,
                RedirectStandardError = redirectOutput,
            };
            foreach (var arg in new[] { "-p", m_prefix, "-e", Path.Combine(m_prefix, "logs", "error.log"), "-c", ConfigFile })
                startInfo.ArgumentList.Add(arg);

            m_process = Process.Start(startInfo) ?? throw new InvalidOperationException("The web server did not start.");
            if (redirectOutput)
            {
                m_process.OutputDataReceived += (s, e) => { if (e.Data != null) m_logger?.LogInfo($"WebServer: {e.Data}"); };
                m_process.ErrorDataReceived += (s, e) => { if (e.Data != null) m_logger?.LogWarning($"WebServer: {e.Data}"); };
                m_process.BeginOutputReadLine();
                m_process.BeginErrorReadLine();
            }
            // A port already in use makes the program exit at once.
            if (m_process.WaitForExit(500))
                throw new InvalidOperationException($"The web server exited with code {m_process.ExitCode}; see {Path.Combine(m_prefix, "logs", "error.log")}.");
            m_logger?.LogInfo($"WebServer listening on 127.0.0.1:{m_webPort}, serving {m_portalPath}");
        }

        /// <summary>
        /// Stops the program started here, or one left running from an earlier start with the same
        /// configuration, waiting at most timeout_ms for it to end.
        /// </summary>
        public void Stop(int timeout_ms)
        {
            var process = m_process;
            m_process = null;
            if (process == null && File.Exists(PidFile) && int.TryParse(File.ReadAllText(PidFile).Trim(), out var pid))
            {
                try { process = Process.GetProcessById(pid); } catch (ArgumentException) { }
                if (process != null && !process.ProcessName.StartsWith("nginx"))
                    process = null;
            }
            if (process == null || process.HasExited)
                return;
            process.Kill();
            process.WaitForExit(timeout_ms);
        }

        private void WriteConfiguration()
        {
            Directory.CreateDirectory(Path.Combine(m_prefix, "logs"));
            Directory.CreateDirectory(Path.Combine(m_prefix, "temp"));
            Directory.CreateDirectory(m_portalPath);
            string temp = Path.Combine(m_prefix, "temp");
            string fastCgiParams = string.Join("\n", new[]
            {
                "QUERY_STRING $query_string", "REQUEST_METHOD $request_method", "CONTENT_TYPE $content_type",
                "CONTENT_LENGTH $content_length", "REQUEST_URI $request_uri", "DOCUMENT_URI $document_uri",
                "SERVER_PROTOCOL $server_protocol", "REMOTE_ADDR $remote_addr", "REMOTE_PORT $remote_port",
                "SERVER_ADDR $server_addr", "SERVER_PORT $server_port", "SERVER_NAME $server_name",
                "SCRIPT_NAME $fastcgi_script_name", "PATH_INFO $fastcgi_path_info",
            }.Select(p => $"            fastcgi_param {p};"));

            File.WriteAllText(ConfigFile, $@"daemon off;
master_process off;
worker_processes 1;
pid {PidFile};
error_log {Path.Combine(m_prefix, "logs", "error.log")};
events {{ worker_connections 64; }}
http {{
    access_log off;
    client_body_temp_path {temp}/body;
    fastcgi_temp_path {temp}/fastcgi;
    proxy_temp_path {temp}/proxy;
    uwsgi_temp_path {temp}/uwsgi;
    scgi_temp_path {temp}/scgi;
    types {{ text/html html htm; text/css css; application/javascript js; application/json json; image/png png; image/svg+xml svg; }}
    server {{
        listen 127.0.0.1:{m_webPort};
        root {m_portalPath};
        index index.html;
        location ~ ^/(api|port)(/|$) {{
            fastcgi_split_path_info ^(/[^/]+)(.*)$;
{fastCgiParams}
            fastcgi_pass 127.0.0.1:{m_fastCgiPort};
        }}
    }}
}}
");
        }
    }
}
