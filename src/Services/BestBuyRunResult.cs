using System.Collections.Generic;

namespace MelveVo.Plugin.Marketplace.BestBuy.Services;

/// <summary>
/// Represents a result object for a service run.
/// </summary>
public class BestBuyRunResult
{
    /// <summary>
    /// Gets or sets a value indicating whether a new run was skipped because a previous run is still in progress.
    /// </summary>
    public bool IsBusy { get; set; }

    /// <summary>
    /// Gets or sets the number of processed entities.
    /// </summary>
    public int Processed { get; set; }

    /// <summary>
    /// Gets or sets the number of successfully processed entities.
    /// </summary>
    public int Succeeded { get; set; }

    /// <summary>
    /// Gets or sets the number of failed entities.
    /// </summary>
    public int Failed { get; set; }

    /// <summary>
    /// Gets or sets the number of skipped entities.
    /// </summary>
    public int Skipped { get; set; }

    /// <summary>
    /// Gets the error messages.
    /// </summary>
    public IList<string> Errors { get; } = new List<string>();
}
