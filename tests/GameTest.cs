using System;
using System.IO;
using System.Threading;
using SimpleFishingTrap;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test plays a new game in its own folder through the start's Session, and reads what it printed.
public abstract class GameTest : IDisposable
{
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "sft-" + Guid.NewGuid().ToString("N"));
    private readonly StringWriter _out = new StringWriter();

    protected string ConfigPath => Path.Combine(Dir, "BepInEx", "config", "MiviTix.SimpleFishingTrap.cfg");
    protected string PluginPath => Path.Combine(Dir, "BepInEx", "plugins");
    protected string Log => _out.ToString();
    protected static ZDO Zdo => Session.Trap.GetComponent<ZNetView>().GetZDO();

    protected void Start(params string[] net)
    {
        Console.SetOut(_out);
        TrapPrefab.Prefab = null; // a new game builds its trap anew
        Session.Load(Dir, net);
    }

    // Runs the start's commands and returns what they printed.
    protected string Run(params string[] commands)
    {
        int from = Log.Length;
        foreach (string command in commands) Session.Command(command);
        return Log.Substring(from);
    }

    // Runs frames in real time until the log shows the text.
    protected void WaitFor(string text)
    {
        for (int i = 0; i < 250 && !Log.Contains(text); i++)
        {
            Thread.Sleep(20);
            Session.Wait(0.02f);
        }
        Assert.Contains(text, Log);
    }

    public void Dispose()
    {
        Session.Quit();
        if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
    }
}
