/*
 * Keeps an INI file in memory as section → key → value dictionaries, both case-insensitive. The
 * constructor loads the file once if it exists; later reads and writes touch only memory, and
 * nothing reaches disk until Save rewrites the whole file. Public members share one lock, while
 * Load runs from the constructor without it. Comment lines are dropped on load, so a save keeps
 * only its own header and the entries.
 */
using System.Text;

namespace IxriZo.Configuracion;

/// <summary>
/// Lector/escritor de archivos INI genéricos.
/// Formato: [SECCION] seguido de líneas clave=valor.
/// </summary>
public sealed class IniFile
{
    private readonly string _filePath;
    public string FilePath => _filePath;

    // Secciones → Diccionario de claves
    private readonly Dictionary<string, Dictionary<string, string>> _sections =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly object _lock = new();

    public IniFile(string filePath)
    {
        _filePath = filePath;
        if (File.Exists(filePath))
            Load();
    }

    // ─── Carga ──────────────────────────────────────────────────────────────

    private void Load()
    {
        // Pairs that come before any [section] header are stored under a section with an empty
        // name.
        string currentSection = "";
        foreach (var rawLine in File.ReadAllLines(_filePath, Encoding.UTF8))
        {
            var line = rawLine.Trim();
            if (string.IsNullOrEmpty(line) || line.StartsWith(';') || line.StartsWith('#'))
                continue;

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // A repeated header reuses the existing dictionary, so its entries merge with the
                // earlier ones.
                currentSection = line[1..^1].Trim();
                if (!_sections.ContainsKey(currentSection))
                    _sections[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                continue;
            }

            int eq = line.IndexOf('=');
            // Skips lines with no '=' and lines with an empty key such as "=x". Only the first '='
            // splits the line, so "a=b=c" gives key "a" and value "b=c".
            if (eq <= 0) continue;

            var key = line[..eq].Trim();
            var value = line[(eq + 1)..].Trim();

            if (!_sections.ContainsKey(currentSection))
                _sections[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // When a key repeats, the later line overwrites the earlier value.
            _sections[currentSection][key] = value;
        }
    }

    // ─── Lectura ─────────────────────────────────────────────────────────────

    public string Read(string section, string key, string defaultValue = "")
    {
        lock (_lock)
        {
            if (_sections.TryGetValue(section, out var sec) &&
                sec.TryGetValue(key, out var val))
                return val;
            return defaultValue;
        }
    }

    // ─── Escritura ───────────────────────────────────────────────────────────

    public void Write(string section, string key, string value)
    {
        lock (_lock)
        {
            if (!_sections.ContainsKey(section))
                _sections[section] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _sections[section][key] = value;
        }
    }

    public bool Remove(string section, string key)
    {
        lock (_lock)
        {
            // Returns false when the section or the key is missing. Removing the last key leaves
            // an empty section, which Save still writes as a bare header.
            return _sections.TryGetValue(section, out var sec) && sec.Remove(key);
        }
    }

    public bool SectionExists(string section)
    {
        lock (_lock) return _sections.ContainsKey(section);
    }

    /// <summary>Todas las entradas (sección, clave) del archivo en orden de aparición, para los respaldos.</summary>
    public IEnumerable<(string Seccion, string Clave)> Entradas()
    {
        // Copies the pairs while holding the lock, so the caller can enumerate the result while
        // other threads write.
        var lista = new List<(string, string)>();
        lock (_lock)
        {
            foreach (var seccion in _sections)
                foreach (var entrada in seccion.Value)
                    lista.Add((seccion.Key, entrada.Key));
        }
        return lista;
    }

    // ─── Guardar ─────────────────────────────────────────────────────────────

    public void Save()
    {
        lock (_lock)
        {
            var sb = new StringBuilder();
            sb.AppendLine("; Zenlabex.mx - Archivo de configuración");
            sb.AppendLine($"; Generado: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine();

            foreach (var section in _sections)
            {
                // An empty-named section is written as "[]", which Load reads back into that same
                // section.
                sb.AppendLine($"[{section.Key}]");
                foreach (var kv in section.Value)
                    sb.AppendLine($"{kv.Key}={kv.Value}");
                sb.AppendLine();
            }

            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            File.WriteAllText(_filePath, sb.ToString(), Encoding.UTF8);
        }
    }
}
