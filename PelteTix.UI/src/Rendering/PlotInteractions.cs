using System.Collections.Generic;
using System.Linq;
using ScottPlot;
using ScottPlot.Avalonia;

namespace PelteTix.UI.Rendering;

/// <summary>
/// Shared ScottPlot interaction settings: hides the benchmark overlay and removes the
/// double-click responses from a plot control's input processor.
/// </summary>
internal static class PlotInteractions
{
    public static void DisableBenchmarkGesture(AvaPlot? control)
    {
        if (control is null) return;

        control.Plot.Benchmark.IsVisible = false;

        if (control.UserInputProcessor?.UserActionResponses is not { } responses)
            return;

        // ToList copies the matches first, since removing from the collection being enumerated
        // would break the enumeration.
        foreach (var response in responses.OfType<ScottPlot.Interactivity.UserActionResponses.DoubleClickResponse>().ToList())
            responses.Remove(response);
    }
}
