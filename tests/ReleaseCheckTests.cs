/*
 * Checks ReleaseCheck.Validate for a machine on the stable channel, on windows-x64, with 1.0
 * installed, using entries signed with the tests' key. Each fault case changes one thing and
 * expects Rejected, with no entry and a non-empty reason. The other two cases expect UpToDate for
 * the same version and Newer for a higher one.
 */
using MideTia.Updates;

namespace MideTia.Updates.Tests;

public class ReleaseCheckTests
{
    /// <summary>
    /// Two-part 1.0. The up-to-date case publishes 1.0.0, which Version.CompareTo ranks above 1.0,
    /// so that case passes only if Validate does not count the missing build part as older.
    /// </summary>
    private static readonly Version Installed = new(1, 0);

    [Theory]
    [InlineData("assinatura")]
    [InlineData("json")]
    [InlineData("canal")]
    [InlineData("plataforma")]
    [InlineData("ficheiro")]
    [InlineData("versao")]
    [InlineData("minima")]
    public void Rejects_what_is_not_a_sound_release_for_this_machine(string fault)
    {
        var entry = Releases.Entry();
        // Each case breaks one rule: text that is not JSON, the test channel, another platform, a
        // file name containing a path, a version that is not a number, or a minimum version above
        // the installed 1.0.
        var text = fault switch
        {
            "json" => "não é uma entrada",
            "canal" => Releases.Text(entry with { Channel = "teste" }),
            "plataforma" => Releases.Text(entry with { Platform = "macos-arm64", File = "MideTia.pkg" }),
            "ficheiro" => Releases.Text(entry with { File = "../MideTia.exe" }),
            "versao" => Releases.Text(entry with { Version = "nova" }),
            "minima" => Releases.Text(entry with { MinimumVersion = "1.0.5" }),
            _ => Releases.Text(entry),
        };
        // The signature is made over another text than the one sent.
        var signature = Releases.Sign(fault == "assinatura" ? text + " " : text);

        // Every case is validated as the same machine, so only the changed field can cause the
        // rejection.
        var result = ReleaseCheck.Validate(text, signature, "estavel", "windows-x64", Installed, Releases.Keys);

        Assert.Equal(ReleaseStatus.Rejected, result.Status);
        Assert.Null(result.Entry);
        Assert.False(string.IsNullOrEmpty(result.Reason));
    }

    [Fact]
    public void The_installed_version_is_up_to_date()
    {
        // The minimum of 1.0 equals the installed version, so it is met and only the version
        // comparison decides the result.
        var signed = Releases.Signed(Releases.Entry("1.0.0") with { MinimumVersion = "1.0" });

        var result = ReleaseCheck.Validate(signed.Entry, signed.Signature, "estavel", "windows-x64", Installed, Releases.Keys);

        Assert.Equal(ReleaseStatus.UpToDate, result.Status);
    }

    [Fact]
    public void A_newer_release_comes_with_its_entry()
    {
        // 1.1 is above the installed 1.0, so the entry is returned for installing.
        var signed = Releases.Signed(Releases.Entry("1.1"));

        var result = ReleaseCheck.Validate(signed.Entry, signed.Signature, "estavel", "windows-x64", Installed, Releases.Keys);

        Assert.Equal(ReleaseStatus.Newer, result.Status);
        Assert.Equal("1.1", result.Entry?.Version);
    }
}
