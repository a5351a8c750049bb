using System.Reflection;
using Xunit;

public class LauncherTests
{
    [Fact]
    public void VerifyPackageUnpacksThePayloadAndFindsRalriVo()
    {
        // 0 means the embedded payload.zip was unpacked and RalriVo.exe stands in the package folder; 2 that it is missing.
        var main = Assembly.Load("VelsaVo").GetType("SingleFileLauncher").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
        Assert.Equal(0, (int)main.Invoke(null, new object[] { new[] { "--verify-package" } }));
    }
}
