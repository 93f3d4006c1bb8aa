using System;
using System.IO;
using Xunit;

// The stand-in engine is one scene for the whole process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Hosts
{
    /// <summary>The example host with the plugin loaded from a config folder of its own.</summary>
    public static Host Start(bool spriteNumbers = true, string config = null)
    {
        string folder = Path.Combine(Path.GetTempPath(), "sett-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        if (config != null) File.WriteAllText(Path.Combine(folder, "com.SettMod.Sett.cfg"), config);
        return new Host(folder, spriteNumbers);
    }
}
