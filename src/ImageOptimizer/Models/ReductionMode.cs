/*
 * Reduction level passed to the folder pipeline, with explicit numeric values zero and one.
 */
namespace ImageOptimizer.Models;

public enum ReductionMode
{
    Minimal = 0,
    Intermediary = 1
}
