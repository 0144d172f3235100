// Stand-in for Squirrel's install-hook dispatcher: reads the process's command line and calls the
// handler of the hook it names (--squirrel-install V, --squirrel-updated V, --squirrel-uninstall V,
// --squirrel-firstrun). Any other command line calls nothing.
namespace Squirrel
{
    using System;
    using NuGet;

    public static class SquirrelAwareApp
    {
        public static void HandleEvents(
            Action<SemanticVersion>? onInitialInstall = null,
            Action<SemanticVersion>? onAppUpdate = null,
            Action<SemanticVersion>? onAppUninstall = null,
            Action? onFirstRun = null)
        {
            var args = Environment.GetCommandLineArgs();
            var hook = args.Length > 1 ? args[1] : string.Empty;
            var handler = hook switch
            {
                "--squirrel-install" => onInitialInstall,
                "--squirrel-updated" => onAppUpdate,
                "--squirrel-uninstall" => onAppUninstall,
                _ => null,
            };

            if (handler != null && args.Length > 2)
            {
                handler(SemanticVersion.Parse(args[2]));
            }
            else if (hook == "--squirrel-firstrun")
            {
                onFirstRun?.Invoke();
            }
        }
    }
}
