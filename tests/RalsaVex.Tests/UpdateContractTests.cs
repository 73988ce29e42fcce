using System.Text;
using RalsaVex.UpdateContract;

namespace RalsaVex.Tests;

public class UpdateContractTests
{
    private static SignedManifestClient Client(SignedRelease release, TimeProvider? time = null) =>
        new(release.Http.Client(), release.Keys.Store, time);

    [Fact]
    public async Task SignedManifestVerifiesThroughTheClient()
    {
        using var keys = new TestKeys();
        var release = new SignedRelease(keys);
        release.AddProduct("alpha", "Alpha", "1.2.0", Encoding.UTF8.GetBytes("package"));
        release.Publish();

        var verified = await Client(release).FetchAsync(minimumReleaseSequence: 7);

        Assert.Equal(7, verified.ReleaseSequence);
        Assert.Equal("alpha", Assert.Single(verified.Manifest.Products).Id);
    }
}
