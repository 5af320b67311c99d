using System.IO;
using System.Text.RegularExpressions;
using Xunit;
using static MiroVio.Tests.Helpers;

namespace MiroVio.Tests;

/// <summary>DeviceHelper running the engine stand-in named in the config.</summary>
public class DeviceHelperTests
{
    [Fact]
    public void InstallThenStartGivesAnEngineId()
    {
        UseConfig(new AppConfig { MiroVioPath = NewEngine() });
        Assert.Null(DeviceHelper.GetMiroVioId());
        Assert.False(DeviceHelper.StartMiroVio());

        DeviceHelper.InstallMiroVioSilent(null);
        Assert.True(DeviceHelper.StartMiroVio());
        Assert.Matches(new Regex("^[0-9]+$"), DeviceHelper.GetMiroVioId());
    }

    [Fact]
    public void ASessionReachesTheEngineWithTheRemoteId()
    {
        var engine = NewEngine();
        UseConfig(new AppConfig { MiroVioPath = engine });
        var log = Path.Combine(Path.GetDirectoryName(engine)!, "sessions.log");

        DeviceHelper.LaunchMiroVioSession("987654321");
        Assert.True(WaitUntil(() => File.Exists(log) && File.ReadAllText(log).Contains("987654321")));
    }

    [Fact]
    public void AnAbsentEngineGivesNoIdAndDoesNotStart()
    {
        UseConfig(new AppConfig { MiroVioPath = Path.Combine(NewDir(), "missing.exe") });
        DeviceHelper.InstallMiroVioSilent(null);
        Assert.Null(DeviceHelper.GetMiroVioId());
        Assert.False(DeviceHelper.StartMiroVio());
    }
}
