/*
 * Data read from the pending-update JSON: the installer path and the version text the updater
 * uses.
 */
namespace SchoolEasyApiUpdater;

public class ApiPendingUpdate
{
    public string InstallerPath { get; set; } = "";
    public string CurrentVersion { get; set; } = "";
    public string LatestVersion { get; set; } = "";
    public string ReleaseNotes { get; set; } = "";
}
