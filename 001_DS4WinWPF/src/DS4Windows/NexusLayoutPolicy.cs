/*
 * Stacks the feedback cards below 880 units of width; a missing or nonpositive requested size
 * falls back to available, capped there and never below 1.
 */
namespace DS4Windows;

internal static class NexusLayoutPolicy
{
    internal static bool StackFeedbackCards(double width) =>
        double.IsFinite(width) && width > 0 && width < 880;

    internal static double FitDimension(double requested, double available) =>
        Math.Min(double.IsFinite(requested) && requested > 0 ? requested : available, Math.Max(1, available));
}
