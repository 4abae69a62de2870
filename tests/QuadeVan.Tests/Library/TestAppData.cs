using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace QuadeVan.Tests.Library
{
    /// <summary>
    /// Points the app data folder (settings, server store) at a fresh folder for this test run,
    /// before any test touches them, so no run reads or writes the user's own.
    /// </summary>
    internal static class TestAppData
    {
        [ModuleInitializer]
        internal static void Init()
        {
            string root = Path.Combine(Path.GetTempPath(), "QuadeVan.Tests", Environment.ProcessId.ToString());
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        }
    }
}
