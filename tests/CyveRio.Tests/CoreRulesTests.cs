/*
 * Checks the rules the update job applies to manifest paths and fields: single paths, lists of
 * paths, and whole manifests passed through ManifestReader.Parse. The Manifest helper wraps a JSON
 * fragment in an otherwise valid manifest, so each row changes only the field that is being
 * tested.
 */
using System.Text;
using CyveRio.Launcher.Core;

namespace CyveRio.Tests;

/// <summary>The rules the update job rests on: manifest paths and fields.</summary>
public sealed class CoreRulesTests
{
    /// <summary>
    /// A path passes only when Problem returns null. Each refused row breaks one rule: a parent
    /// step, a leading slash, a backslash, or a "." segment.
    /// </summary>
    [Theory]
    [InlineData("bin/game.exe", true)]
    [InlineData("../outside", false)]
    [InlineData("/etc/passwd", false)]
    [InlineData("a\\b", false)]
    [InlineData("data/./x", false)]
    public void Manifest_paths_are_relative_plain_names(string path, bool allowed) =>
        Assert.Equal(allowed, ManifestPathRules.Problem(path) is null);

    [Fact]
    public void A_path_list_refuses_duplicates_in_any_case_and_a_file_that_is_also_a_folder()
    {
        // "ab" shares its first letter with the folder "a" but not a whole segment with it, so
        // this list raises no problem.
        Assert.Null(ManifestPathRules.ProblemInList(["a/b", "a/c", "ab"]));
        // Two entries that differ only in letter case count as the same file.
        Assert.Contains("twice", ManifestPathRules.ProblemInList(["Data/x", "data/X"]));
        // "data" cannot be a file while "data/x" needs "data" to be a folder.
        Assert.Contains("both a file and a folder", ManifestPathRules.ProblemInList(["data", "data/x"]));
    }

    /// <summary>
    /// The $$ raw string keeps single braces literal and splices only the {{ }} parts, so the files
    /// text is inserted as raw JSON.
    /// </summary>
    private static byte[] Manifest(string files, int schema = 2) => Encoding.UTF8.GetBytes(
        $$"""{ "schema": {{schema}}, "version": "1.2.0", "minLauncher": "1.1.0", "protocol": 1, "exe": "game", "files": [{{files}}] }""");

    /// <summary>
    /// A well-formed 64-hex-digit value, so rows that swap it in are refused only for their other
    /// field.
    /// </summary>
    private const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    [Theory]
    [InlineData("""{ "path": "game", "size": 4, "packedSize": 8 }""", "\"sha256\" is missing")]
    [InlineData("""{ "path": "game", "size": 4, "packedSize": 8, "sha256": "ABC" }""", "\"sha256\"")]
    [InlineData("""{ "path": "game", "size": -1, "packedSize": 8, "sha256": "HASH" }""", "\"size\"")]
    [InlineData("""{ "path": "../game", "size": 4, "packedSize": 8, "sha256": "HASH" }""", "\"files\"")]
    [InlineData("""{ "path": "game", "size": 4, "packedSize": 8, "sha256": "HASH", "chunks": [{ "sha256": "HASH", "size": 3, "packedSize": 5 }] }""", "\"chunks\"")]
    public void A_wrong_manifest_field_is_named(string file, string named)
    {
        // Every row turns HASH into the valid value first, which means only the named field can
        // cause the InvalidDataException.
        var e = Assert.Throws<InvalidDataException>(() => ManifestReader.Parse(Manifest(file.Replace("HASH", Hash))));
        Assert.Contains(named, e.Message);
    }

    [Fact]
    public void Another_schema_still_gives_the_version_and_the_launcher_it_needs()
    {
        // Under schema 3 the files array holds a string rather than objects, yet Parse still
        // returns the version and minLauncher and leaves Files empty.
        var manifest = ManifestReader.Parse(Manifest("\"whatever\"", schema: 3));

        Assert.Equal(("1.2.0", "1.1.0"), (manifest.Version, manifest.MinLauncher));
        Assert.Empty(manifest.Files);
    }
}
