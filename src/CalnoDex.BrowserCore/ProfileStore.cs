/*
 * Keeps the list of local browser profiles in profiles.json under one root folder and maps each
 * listed profile to its own subfolder. Read validates the whole catalogue, and Create rewrites it
 * with one more entry. DirectoryFor answers only for profiles that Read returns.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CalnoDex.BrowserCore;

public sealed class ProfileStore
{
    private readonly string _root;
    /// <summary>
    /// Used only when no catalogue file exists, giving a single profile named "Principal".
    /// </summary>
    private const string DefaultId = "00000000000000000000000000000001";
    public static string DefaultDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalnoDex", "Browser");
    public ProfileStore(string baseDirectory) { _root = Path.GetFullPath(baseDirectory); LocalPaths.RejectLink(_root); }
    public static void Validate(LocalProfile profile)
    {
        // A null id is tested as an empty string, so it fails the 32-lowercase-hex rule.
        if (!Regex.IsMatch(profile.Id ?? "", "\\A[a-f0-9]{32}\\z") || string.IsNullOrWhiteSpace(profile.Name) || profile.Name.Length > 60 || profile.Name.Any(char.IsControl)) throw new InvalidDataException("Perfil local no válido.");
    }
    public IReadOnlyList<LocalProfile> Read()
    {
        var path = LocalPaths.Within(_root, "profiles.json");
        if (!File.Exists(path)) return [new(DefaultId, "Principal")];
        if (new FileInfo(path).Length > 64 * 1024) throw new InvalidDataException("Catálogo de perfiles demasiado grande.");
        using var json = LocalPaths.ParseStrict(File.ReadAllBytes(path));
        var profiles = json.RootElement.Deserialize<List<LocalProfile>>(LocalPaths.JsonOptions) ?? throw new InvalidDataException("Catálogo vacío.");
        // Ids must be unique, but names are not checked for repeats here.
        if (profiles.Count < 1 || profiles.Count > ProfilePresentation.MaximumProfiles || profiles.Select(p => p.Id).Distinct().Count() != profiles.Count) throw new InvalidDataException("Catálogo no válido.");
        foreach (var profile in profiles) Validate(profile);
        return profiles.AsReadOnly();
    }
    public LocalProfile Create(string name)
    {
        var profiles = Read().ToList();
        if (profiles.Count >= ProfilePresentation.MaximumProfiles) throw new InvalidOperationException("Máximo de 20 perfiles locales.");
        // The "N" format gives 32 lowercase hex digits, matching the id rule in Validate.
        var profile = new LocalProfile(Guid.NewGuid().ToString("N"), name.Trim());
        Validate(profile);
        if (profiles.Any(p => p.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Ya existe ese nombre.");
        profiles.Add(profile);
        Directory.CreateDirectory(_root);
        LocalPaths.RejectLink(_root);
        var temporaryPath = LocalPaths.Within(_root, $"profiles-{Guid.NewGuid():N}.tmp");
        // Writes to a uniquely named temporary file and then moves it over profiles.json, so a
        // failed write leaves the old catalogue in place. The finally block removes the temporary
        // file if the move did not happen. With no catalogue yet, this first write also stores the
        // default profile that Read supplied.
        try { File.WriteAllBytes(temporaryPath, JsonSerializer.SerializeToUtf8Bytes(profiles, LocalPaths.JsonOptions)); File.Move(temporaryPath, LocalPaths.Within(_root, "profiles.json"), true); }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
        return profile;
    }
    public string DirectoryFor(LocalProfile profile)
    {
        Validate(profile);
        // A well-formed profile that is not in the catalogue is refused, so folder paths are built
        // only for listed ids.
        if (!Read().Contains(profile)) throw new InvalidOperationException("Perfil ajeno al catálogo local.");
        return LocalPaths.Within(_root, "profiles/" + profile.Id);
    }
}
