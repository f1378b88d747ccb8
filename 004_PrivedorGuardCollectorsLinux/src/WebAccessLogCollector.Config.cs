/*
 * Reads Apache environment files into a table of variables, expands `${NAME}` and `$NAME`
 * references against that table, and scans web-server config trees for log directives. Each
 * directive's log path becomes its containing directory, which is handed to a callback. That
 * callback is normally `Add`, which sorts a path into the instance's root-directory set or its
 * explicit-file set and drops anything that does not exist.
 */
using System.Text.RegularExpressions;

namespace Privedor.Guard.Collectors.Linux;

public sealed partial class WebAccessLogCollector
{
    /// <summary>
    /// Seeds `APACHE_LOG_DIR` first, then reads both files in order. A later assignment overwrites
    /// an earlier one. Each value is expanded against only the variables read so far, so a
    /// reference to a name defined further down stays literal.
    /// </summary>
    private static Dictionary<string, string> ReadApacheVariables()
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["APACHE_LOG_DIR"] = "/var/log/apache2"
        };
        foreach (var file in new[] { "/etc/apache2/envvars", "/etc/sysconfig/httpd" })
        {
            try
            {
                // A missing file is skipped. Any read error drops the rest of that file through
                // the empty catch below.
                if (!File.Exists(file)) continue;
                foreach (var raw in File.ReadLines(file))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith('#')) continue;
                    // The `[7..]` slice removes the seven characters of `export `. For example,
                    // `export APACHE_LOG_DIR=/srv/log` becomes `APACHE_LOG_DIR=/srv/log`.
                    if (line.StartsWith("export ", StringComparison.OrdinalIgnoreCase)) line = line[7..].Trim();
                    var split = line.IndexOf('=');
                    // Skips lines with no `=` and lines whose name would be empty.
                    if (split <= 0) continue;
                    var name = line[..split].Trim();
                    // Surrounding quotes are trimmed, so `"/srv/log"` yields `/srv/log`.
                    var value = line[(split + 1)..].Trim().Trim('"', '\'');
                    if (name.Length == 0 || value.Length == 0) continue;
                    values[name] = ExpandVariables(value, values);
                }
            }
            catch { }
        }
        // This default applies only when neither file defined the name. `APACHE_LOG_DIR` is
        // instead seeded before reading, so a file value replaces it.
        if (!values.ContainsKey("HTTPD_LOG_DIR")) values["HTTPD_LOG_DIR"] = "/var/log/httpd";
        return values;
    }

    /// <summary>
    /// With no table, only environment expansion runs. Otherwise each `${NAME}` or `$NAME` is
    /// replaced from the table, and unknown names keep their original text. For example,
    /// `${APACHE_LOG_DIR}/access.log` becomes `/var/log/apache2/access.log` with the default table.
    /// </summary>
    private static string ExpandVariables(string value, IReadOnlyDictionary<string, string>? variables)
    {
        if (variables is null || variables.Count == 0) return Environment.ExpandEnvironmentVariables(value);
        var withConfigVariables = Regex.Replace(value, @"\$\{(?<name>[A-Za-z_][A-Za-z0-9_]*)\}|\$(?<name2>[A-Za-z_][A-Za-z0-9_]*)", match =>
        {
            var name = match.Groups["name"].Success ? match.Groups["name"].Value : match.Groups["name2"].Value;
            return variables.TryGetValue(name, out var replacement) ? replacement : match.Value;
        });
        return Environment.ExpandEnvironmentVariables(withConfigVariables);
    }

    /// <summary>
    /// Walks each root recursively and looks for lines beginning with a directive name followed by
    /// a space, matched case-insensitively. It takes the first token after the directive as the log
    /// path. For example, `access_log /var/log/nginx/site.log main;` yields
    /// `/var/log/nginx/site.log`, and the callback receives `/var/log/nginx`.
    /// </summary>
    private static void ParseConfig(IEnumerable<string> roots, string[] directives, Action<string> add,
        IReadOnlyDictionary<string, string>? variables = null)
    {
        foreach (var root in roots)
        {
            try
            {
                if (!Directory.Exists(root)) continue;
                // At most 500 files are read per root. `AttributesToSkip = 0` keeps hidden and
                // system files in the walk, and inaccessible entries are passed over.
                foreach (var file in Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }).Take(500))
                {
                    IEnumerable<string> lines;
                    try { lines = File.ReadLines(file); } catch { continue; }
                    foreach (var raw in lines)
                    {
                        var line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith('#')) continue;
                        foreach (var directive in directives)
                        {
                            if (!line.StartsWith(directive + " ", StringComparison.OrdinalIgnoreCase)) continue;
                            var value = line[directive.Length..].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)[0]
                                .Trim('"', '\'', ';');
                            // Piped log targets, `off`, and `syslog:` destinations have no file to
                            // tail, so they are skipped.
                            if (value.Length == 0 || value.StartsWith('|') || value.Equals("off", StringComparison.OrdinalIgnoreCase) ||
                                value.StartsWith("syslog:", StringComparison.OrdinalIgnoreCase)) continue;
                            value = ExpandVariables(value, variables);
                            // A reference still left after expansion means the real path is
                            // unknown, so the directive is ignored rather than turned into a wrong
                            // directory.
                            if (value.Contains("${", StringComparison.Ordinal) || Regex.IsMatch(value, @"\$[A-Za-z_]")) continue;
                            // Relative paths are resolved against the root being scanned. For
                            // example, `logs/a.log` under `/etc/httpd` becomes
                            // `/etc/httpd/logs/a.log`.
                            if (!Path.IsPathRooted(value)) value = Path.GetFullPath(Path.Combine(root, value));
                            var dir = Path.GetDirectoryName(value);
                            if (!string.IsNullOrWhiteSpace(dir)) add(dir);
                        }
                    }
                }
            }
            catch { }
        }
    }
    /// <summary>
    /// Environment variables are expanded before the existence checks. A path that is neither a
    /// directory nor a file is silently dropped.
    /// </summary>
    private void Add(string? p)
    {
        if (string.IsNullOrWhiteSpace(p)) return;
        var full = Environment.ExpandEnvironmentVariables(p.Trim());
        if (Directory.Exists(full)) _roots.Add(full); else if (File.Exists(full)) _explicitFiles.Add(full);
    }
}
