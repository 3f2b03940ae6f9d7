namespace AlriVan.Updates;

public static partial class Installation
{
    /// <summary>
    /// Finishes a job once the new build runs: the payload is removed, while journal and backup
    /// stay so GetPrevious can still offer the version before.
    /// </summary>
    public static void Complete(string jobDirectory, Action<string>? progress = null)
    {
        progress?.Invoke("Update abschließen …");
        DeleteDataDirectory(jobDirectory, "payload");
    }
}
