/*
 * Checks that a saved license key is trimmed, is not kept as plain text in license.dat beside the
 * test binaries, can be cleared, and that verifying a blank key fails with a message.
 */
using TextureMagic;
using Xunit;

namespace Tools.Tests;

public class LicenseServiceTests
{
    [Fact]
    public async Task KeyIsStoredReadBackClearedAndAnEmptyKeyIsRefused()
    {
        LicenseService.SaveKey("  ABCD-1234  ");
        Assert.Equal("ABCD-1234", LicenseService.LoadSavedKey());
        Assert.NotEqual("ABCD-1234", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "license.dat")));
        LicenseService.ClearKey();
        Assert.Null(LicenseService.LoadSavedKey());

        Assert.Equal(new LicenseResult(false, "Key cannot be empty."), await LicenseService.VerifyKeyAsync("   "));
    }
}
