/*
 * Contract for a hub scene: it exposes a view, takes inputs, raises output-array and zone-name
 * events, and can be shut down.
 */
using System;
using System.Windows;

namespace T.Portable.Controls
{
    internal interface IHubScene
    {
        FrameworkElement View { get; }
        void SetInputs(HubInputs inputs);
        event Action<double[]> OutputsChanged;
        event Action<string> ZoneSelected;
        void Shutdown();
    }
}
