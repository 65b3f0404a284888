using System.Text.Json;

namespace FreeVoice.Engine;

/// <summary>Glossary term with its alias spellings and category. JSON uses the shared pronunciation options.</summary>
public sealed record GlossaryEntry
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Canonical { get; init; }
    public string[] Aliases { get; init; } = Array.Empty<string>();
    public string Category { get; init; } = "custom";
    public bool Enabled { get; init; } = true;
    /// <summary>Custom and built-in local text rules require exact alias matches.</summary>
    public bool ExactMatchOnly { get; init; } = true;
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;
    public int UsageCount { get; init; }
}

/// <summary>Glossary: built-in entries from an embedded resource plus user-editable entries kept in a file.</summary>
public sealed class GlossaryStore
{
    public GlossaryStore(string filePath) => FilePath = Path.GetFullPath(filePath);

    public string FilePath { get; }

    /// <summary>Entries decoded from the embedded builtins.json resource.</summary>
    public static GlossaryEntry[] BuiltIns { get; } = LoadBuiltins();

    private static GlossaryEntry[] LoadBuiltins()
    {
        using Stream stream = typeof(GlossaryStore).Assembly.GetManifestResourceStream("FreeVoice.Engine.builtins.json")!;
        return JsonSerializer.Deserialize<GlossaryEntry[]>(stream, PronunciationStore.Json)!;
    }

    /// <summary>Loads the file's entries. Corruption throws InvalidDataException so callers do not erase a
    /// user's dictionary by replacing it with an empty list. Personal entries lose their aliases.</summary>
    public GlossaryEntry[] LoadForEditing()
    {
        if (!File.Exists(FilePath)) return Array.Empty<GlossaryEntry>();
        // Files above 2,000,000 bytes are rejected as corrupt before being read into memory.
        if (new FileInfo(FilePath).Length > 2_000_000) throw new InvalidDataException("词典损坏");
        GlossaryEntry[]? loaded = JsonSerializer.Deserialize<GlossaryEntry[]?>(File.ReadAllBytes(FilePath), PronunciationStore.Json);
        if (loaded is null) throw new InvalidDataException("词典损坏");
        // A null entry, blank canonical, null alias array or null alias makes the whole file
        // invalid rather than being dropped, so a later save cannot silently lose entries.
        if (loaded.Any(e => e is null || string.IsNullOrWhiteSpace(e.Canonical) || e.Aliases is null || e.Aliases.Any(a => a is null)))
            throw new InvalidDataException("词典包含空词");
        // Personal entries are normalized on every load: aliases cleared and exact matching off,
        // so they never feed LocalTextCorrection.
        return loaded.Select(e => e.Category == "personal"
            ? e with { Aliases = Array.Empty<string>(), ExactMatchOnly = false }
            : e).ToArray();
    }

    /// <summary>User entry overrides same-Id built-in; built-ins fill only missing Ids.</summary>
    public GlossaryEntry[] EntriesWithBuiltIns()
    {
        GlossaryEntry[] loaded = LoadForEditing();
        var ids = new HashSet<Guid>(loaded.Select(e => e.Id));
        // User entries come first; a built-in is added only when no loaded entry has its Id, so
        // editing or disabling a built-in means saving it under the same Id.
        return loaded.Concat(BuiltIns.Where(e => !ids.Contains(e.Id))).ToArray();
    }

    public string[] CanonicalWords() => EntriesWithBuiltIns().Where(e => e.Enabled).Select(e => e.Canonical).ToArray();

    /// <summary>Canonical words of the enabled personal entries.</summary>
    public string[] PersonalWords() =>
        LoadForEditing().Where(e => e.Enabled && e.Category == "personal").Select(e => e.Canonical).ToArray();

    internal Action? BeforeWrite { get; set; }
    /// <summary>
    /// Hashes the same serialized form Save writes, so equal fingerprints mean identical file
    /// content.
    /// </summary>
    internal static string Fingerprint(IReadOnlyList<GlossaryEntry> entries) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(entries, PronunciationStore.Json)));

    /// <summary>Atomic save through PrivateFiles.</summary>
    public void Save(IReadOnlyList<GlossaryEntry> entries)
    {
        // Runs before the write so internal callers can act between loading and writing.
        BeforeWrite?.Invoke();
        PrivateFiles.WriteAtomic(FilePath, JsonSerializer.SerializeToUtf8Bytes(entries, PronunciationStore.Json));
    }

    /// <summary>Adds a personal term, or re-enables an existing one and bumps its usage count.</summary>
    public GlossaryEntry UpsertPersonal(string canonical)
    {
        canonical = canonical.Trim();
        if (canonical.Length == 0) throw new ArgumentException("词为空");
        List<GlossaryEntry> entries = LoadForEditing().ToList();
        // Matching is case-insensitive, so re-adding "api" updates an existing "API" entry and
        // takes the new casing.
        int index = entries.FindIndex(e => e.Category == "personal" && e.Canonical.Equals(canonical, StringComparison.OrdinalIgnoreCase));
        GlossaryEntry entry = index < 0
            ? new GlossaryEntry { Canonical = canonical, Category = "personal", Aliases = Array.Empty<string>(), ExactMatchOnly = false, UsageCount = 1 }
            : entries[index] with { Canonical = canonical, Enabled = true, Aliases = Array.Empty<string>(), ExactMatchOnly = false, UpdatedAt = DateTimeOffset.UtcNow, UsageCount = entries[index].UsageCount + 1 };
        if (index >= 0) entries[index] = entry; else entries.Add(entry);
        Save(entries);
        return entry;
    }

    public void Upsert(GlossaryEntry entry)
    {
        List<GlossaryEntry> entries = LoadForEditing().ToList();
        // Matches by Id only; an entry with a new Id is appended even if its canonical already
        // exists.
        int index = entries.FindIndex(e => e.Id == entry.Id);
        // Only replacements get a fresh UpdatedAt; new entries keep the timestamp they carry.
        if (index >= 0) entries[index] = entry with { UpdatedAt = DateTimeOffset.UtcNow };
        else entries.Add(entry);
        Save(entries);
    }

    /// <summary>
    /// Removing an unknown Id still rewrites the file.
    /// </summary>
    public void Remove(Guid id) => Save(LoadForEditing().Where(e => e.Id != id).ToArray());
}
