namespace LorraVan;

/// <summary>Resultado de comprobar si hay una versión del patcher más nueva.</summary>
internal enum UpdateCheckOutcome
{
    /// <summary>
    /// None is the default value and stays distinct from a confirmed UpToDate result.
    /// </summary>
    None,

    UpToDate,

    Available,
}

internal readonly record struct UpdateCheckResult(UpdateCheckOutcome Outcome, string? RemoteTag);
