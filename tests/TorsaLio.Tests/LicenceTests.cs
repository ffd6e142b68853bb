using TorsaLio.Licensing;
using Xunit;

namespace TorsaLio.Tests;

public class LicenceTests
{
    [Fact]
    public void AKeyTheBuildDoesNotKnowIsRefused()
    {
        // A key pair of the test's own: its signature cannot match the public key built in.
        var (pem, _) = LicenseKey.GenerateKeyPair();
        using var foreign = LicenseKey.LoadPrivateKey(pem);
        var payload = new LicensePayload(LicenseKey.Product, "pro", "Pro", 1, 1,
            new DateOnly(2026, 1, 1), null, null, Array.Empty<string>(), "Someone");
        var text = LicenseKey.Encode(payload, foreign);

        Assert.False(LicenseKey.TryDecode(text, out var decoded, out var error));
        Assert.Null(decoded);
        Assert.NotNull(error);
        var status = LicenseKey.Evaluate(decoded, error, new DateOnly(2026, 12, 13), new DateOnly(2026, 12, 1), 30);
        Assert.Equal(LicenseState.Invalid, status.State);
    }
}
