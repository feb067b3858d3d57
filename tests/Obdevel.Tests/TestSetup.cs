using System.Reflection;
using System.Runtime.CompilerServices;

namespace Obdevel.Tests;

static class TestSetup
{
    /// <summary>
    /// Before any test: the program's data goes to a folder of the run's own (it must exist, or .NET reports no
    /// LocalApplicationData on Linux), and the account the contacts tests read is saved before AccountStore first loads.
    /// </summary>
    [ModuleInitializer]
    internal static void Start()
    {
        var folder = Path.Combine(Path.GetTempPath(), "obdevel-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        People.PeopleTestData.Prepare();
        // Off Windows the COM library is missing, so each Windows Runtime activation (the credential locker's) leaves a
        // half-made WinRTModule whose finalizer crashes the test host. One made without its constructor, and never
        // finalized, takes its place, and activation fails at once as before.
        if (!OperatingSystem.IsWindows())
        {
            var module = RuntimeHelpers.GetUninitializedObject(typeof(WinRT.IObjectReference).Assembly.GetType("WinRT.WinRTModule")!);
            GC.SuppressFinalize(module);
            module.GetType().GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, module);
        }
    }
}
