/*
 * Checks GameFinder's folder helpers against a temporary folder; xUnit makes one instance per
 * test, so each test gets a fresh folder, which Dispose deletes recursively. PutExe supplies the
 * game exe by copying the GameFinder assembly, whose version resource Version can read.
 */
using Xunit;

namespace SelveRo.Tests;

public sealed class GameFinderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("calmerix_").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // A managed assembly stands in for the game exe: it has a version resource to read.
    private void PutExe()
    {
        // Parent folders are created first because ExeRelative may include subdirectories.
        var exe = Path.Combine(_dir, GameFinder.ExeRelative);
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.Copy(typeof(GameFinder).Assembly.Location, exe);
    }

    [Fact]
    public void IsGameFolder_NeedsTheGameExe()
    {
        Assert.False(GameFinder.IsGameFolder(_dir));
        Assert.False(GameFinder.IsGameFolder(""));
        PutExe();
        Assert.True(GameFinder.IsGameFolder(_dir));
    }

    [Fact]
    public void HasPhantomLiberty_LooksForTheEp1Archive()
    {
        Assert.False(GameFinder.HasPhantomLiberty(_dir));
        // An empty ep1 folder is enough for the check to pass; no archive files are needed.
        Directory.CreateDirectory(Path.Combine(_dir, "archive", "pc", "ep1"));
        Assert.True(GameFinder.HasPhantomLiberty(_dir));
    }

    [Fact]
    public void IsSteam_FindsSteamappsInAnyCase()
    {
        Assert.True(GameFinder.IsSteam(@"D:\SteamLibrary\SteamApps\common\Cyberpunk 2077"));
        Assert.False(GameFinder.IsSteam(@"C:\GOG Games\Cyberpunk 2077"));
    }

    [Fact]
    public void Version_ReadsTheExeOrGivesEmpty()
    {
        Assert.Equal("", GameFinder.Version(_dir));
        PutExe();
        Assert.StartsWith("1.0.0", GameFinder.Version(_dir));
    }
}
