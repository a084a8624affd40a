/*
 * Implements the scene interface: it exposes this control as the view, copies a HubInputs snapshot
 * into the simulation fields, shows or hides the offshore group, rebuilds alarm overlays when the
 * alarm list changes and refreshes lights at once.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace T.Portable.Controls
{
    internal sealed partial class HubSceneWpf
    {
        #region IHubScene
        public FrameworkElement View { get { return this; } }

        public event Action<double[]> OutputsChanged;
        public event Action<string> ZoneSelected;

        public void SetInputs(HubInputs i)
        {
            if (i == null) return;
            _windSpeed = i.Wind;
            _hour = i.Hour;
            _wellRate = i.WellRate;
            _shipLoading = i.ShipLoading;
            _flareOn = i.Flare;
            _autoRotate = i.AutoRotate;
            _pt = i.Portuguese;
            // Compared against the previous snapshot before _in is replaced, so the group is
            // touched only when the flag actually flips.
            bool offshoreChanged = i.ShowOffshore != _in.ShowOffshore;
            _in = i;
            if (offshoreChanged)
            {
                if (i.ShowOffshore)
                { if (!_opaque.Children.Contains(_offshore)) _opaque.Children.Add(_offshore); }
                else _opaque.Children.Remove(_offshore);
            }
            // A null list counts as empty; RebuildAlarms runs only when the trimmed text changes.
            string ak = (i.AlarmZones ?? "").Trim();
            if (ak != _alarmKey) { _alarmKey = ak; RebuildAlarms(); }
            ApplyLights();
        }

        public void Shutdown() { Subscribe(false); }
        #endregion
    }
}
