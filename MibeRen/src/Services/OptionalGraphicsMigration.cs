namespace MibeRen.Services;

/// <summary>A graphics migration is optional: its failure is logged and never stops the launch.</summary>
internal static class OptionalGraphicsMigration
{
    internal static string Run(string tag, Func<string> apply)
    {
        try { return apply(); }
        catch (Exception error) { return $"{tag}_SKIPPED {error.GetType().Name}: {error.Message}"; }
    }
}
