/*
 * Rebuilds the collector's log-source sets from scratch on each call. It first adds the configured
 * extra roots, then adds well-known log directories for each enabled server family. For Apache and
 * Nginx it also adds the directories named by log directives in their configs. HAProxy configs are
 * recorded and scanned for section names, and existing HAProxy log files and directories are
 * added. Every candidate goes through `Add`, so absent paths simply fall away.
 */
using System.Text.RegularExpressions;
using Privedor.Guard.Core;

namespace Privedor.Guard.Collectors.Linux;

/// <summary>Web server / proxy access-log anomaly collector.</summary>
public sealed partial class WebAccessLogCollector
{
    /// <summary>
    /// Clearing all five sets first means a log path or HAProxy section that has disappeared is
    /// forgotten at the next discovery. Only Apache parsing receives the variable table; Nginx
    /// paths get environment expansion only.
    /// </summary>
    private void DiscoverSources()
    {
        _roots.Clear(); _explicitFiles.Clear(); _haProxyConfigs.Clear(); _haProxyFrontends.Clear(); _haProxyBackends.Clear();
        var options = _options.IisProtection;
        foreach (var p in options.AdditionalLogRoots ?? new List<string>()) Add(p);

        if (options.EnableApache)
        {
            Add("/var/log/apache2"); Add("/var/log/httpd");
            var variables = ReadApacheVariables();
            ParseConfig(new[] { "/etc/apache2", "/etc/httpd" }, new[] { "CustomLog", "ErrorLog" }, Add, variables);
        }
        if (options.EnableNginx)
        {
            Add("/var/log/nginx");
            ParseConfig(new[] { "/etc/nginx" }, new[] { "access_log", "error_log" }, Add);
        }
        if (options.EnableTomcat)
            foreach (var p in new[] { "/var/log/tomcat9", "/var/log/tomcat10", "/opt/tomcat/logs", "/usr/local/tomcat/logs" }) Add(p);
        if (options.EnableWildFly)
            foreach (var p in new[] { "/opt/wildfly/standalone/log", "/var/log/wildfly", "/opt/jboss/standalone/log" }) Add(p);
        if (options.EnableHaProxy) DiscoverHaProxy(Add);
    }

    /// <summary>
    /// Each existing config file is recorded even if reading it later fails. Only header lines
    /// starting with `frontend`, `backend` or `listen` count. A `listen` section such as `listen
    /// stats` is added to both the frontend and backend sets.
    /// </summary>
    private void DiscoverHaProxy(Action<string> add)
    {
        foreach (var cfg in new[] { "/etc/haproxy/haproxy.cfg", "/usr/local/etc/haproxy/haproxy.cfg" }.Where(File.Exists))
        {
            _haProxyConfigs.Add(cfg);
            try
            {
                string? section = null;
                foreach (var raw in File.ReadLines(cfg))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith('#')) continue;
                    var m = Regex.Match(line, @"^(?<kind>frontend|backend|listen)\s+(?<name>\S+)", RegexOptions.IgnoreCase);
                    if (!m.Success) continue;
                    section = m.Groups["kind"].Value.ToLowerInvariant();
                    var name = m.Groups["name"].Value;
                    if (section is "frontend" or "listen") _haProxyFrontends.Add(name);
                    if (section is "backend" or "listen") _haProxyBackends.Add(name);
                }
            }
            catch { }
        }

        // Only candidate files and directories that exist are passed on, so a host without HAProxy
        // logs adds nothing here.
        foreach (var path in HaProxyLogCandidates().Where(File.Exists)) add(path);
        foreach (var path in new[] { "/var/log/haproxy", "/var/log/haproxy.d" }.Where(Directory.Exists)) add(path);
    }
}
