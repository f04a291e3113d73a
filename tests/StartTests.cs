using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

[Collection("game")]
public sealed class StartTests
{
    static int Patched(string owner) => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(owner));

    [Fact]
    public void EveryPatchOfBothPluginsApplies()
    {
        Assert.Equal(10, Patched("com.examplemodder.renvenor.foundation"));
        Assert.Equal(14, Patched("com.computer.tamedanimals"));
        Assert.Empty(GameFixture.Log("[Error"));
    }
}
