using Common.GlobalProperties;
using Server.SF_DocumentManager;
using Xunit;

public class BackupTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    string PathOf(string name) => _dir + "/base\\" + name;

    void StartAt(int localHour)
    {
        // Local time is put at that hour, whatever the hour of the run.
        Environment.SetEnvironmentVariable("TZ", $"Etc/GMT{(DateTime.UtcNow.Hour - localHour + 36) % 24 - 12:+0;-0;+0}");
        TimeZoneInfo.ClearCachedData();
        GlobalServerProperty.Instance().ServerAddress = "localhost:x:" + SqlServer.Start(_dir, 0);
        GlobalServerProperty.Instance().ServerBasePath = _dir + "/base";
        new DocumentManager().Start();
    }

    void WaitForRotation(string file) =>
        SpinWait.SpinUntil(() => File.Exists(PathOf(file)) && !File.Exists(PathOf("NERP_new.bak")), 30000);

    [Fact]
    public void BacksUpAndRotatesOnRestart()
    {
        File.WriteAllText(PathOf("NERP_new.bak"), "junk");
        File.WriteAllText(Path.Combine(_dir, "NERP.mdf"), "first");
        StartAt(3);
        WaitForRotation("NERP.bak");
        Assert.Equal("first", File.ReadAllText(PathOf("NERP.bak")));

        File.WriteAllText(Path.Combine(_dir, "NERP.mdf"), "second");
        new DocumentManager().Start();
        WaitForRotation("NERP_old.bak");
        Assert.Equal("second", File.ReadAllText(PathOf("NERP.bak")));
        Assert.Equal("first", File.ReadAllText(PathOf("NERP_old.bak")));
    }

    [Fact]
    public void FailedOrLateBackupLeavesTheBackupsUntouched()
    {
        File.WriteAllText(PathOf("NERP.bak"), "kept");
        File.WriteAllText(PathOf("NERP_old.bak"), "older");
        StartAt(3); // no NERP.mdf, so the backup fails
        Thread.Sleep(3000);

        File.WriteAllText(Path.Combine(_dir, "NERP.mdf"), "data");
        StartAt(15);
        Thread.Sleep(3000);
        Assert.Equal("kept", File.ReadAllText(PathOf("NERP.bak")));
        Assert.Equal("older", File.ReadAllText(PathOf("NERP_old.bak")));
    }

    public void Dispose() => Directory.Delete(_dir, true);
}
