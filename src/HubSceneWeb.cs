/*
 * Hosts a JavaScript 3D scene inside the canvas's own HTML element and bridges it to .NET. A JS
 * holder object, made in the constructor, keeps the latest input state and, once created, the
 * scene instance, and every later call goes through it. On load the code polls for the scripts and
 * creates the scene from the held state. SetInputs pushes fields into the scene, size changes are
 * forwarded, and the two JS callbacks come back as .NET events. Shutdown marks the holder
 * disposed, which also stops a pending poll.
 */
namespace T.Portable.Controls
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    // =====================================================================
    //  Web build (OpenSilver). Hosts the shared energyhub3d.js inside the
    //  canvas's own <div> (OpenSilver.Interop.GetDiv): wait for the
    //  scripts, create(div,...), set() per field, route the two callbacks.
    //  Delegates cross as JS closures (CreateJavascriptCallback); scalars and
    //  strings pass directly.
    // =====================================================================
    internal sealed class HubSceneWeb : Canvas, IHubScene
    {
        /// <summary>
        /// State kept here outlives the wait for the scripts, so inputs set before the scene exists
        /// are still used when it is created.
        /// </summary>
        private object _holder;   // JS object: { state, hub, disposed }
        /// <summary>
        /// Stops a repeated Loaded event from creating a second scene in the same div.
        /// </summary>
        private bool _created;

        public HubSceneWeb()
        {
            Background = new SolidColorBrush(Colors.Transparent);
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;

            _holder = OpenSilver.Interop.ExecuteJavaScript(
                "({ state: { wind: 9, hour: 10, wellRate: 100, shipLoading: true, flare: true, autoRotate: false, pt: false }, hub: null })");

            this.Loaded += this.OnLoaded;
            this.SizeChanged += this.OnSizeChanged;
        }

        public FrameworkElement View { get { return this; } }
        public event Action<double[]> OutputsChanged;
        public event Action<string> ZoneSelected;

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_created) return;
            _created = true;

            object div = OpenSilver.Interop.GetDiv(this);
            OpenSilver.Interop.ExecuteJavaScript("$0.style.overflow = 'hidden'; $0.style.pointerEvents = 'auto'", div);

            object cbOut  = OpenSilver.Interop.CreateJavascriptCallback(new Action<object>(this.OnJsOutputs));
            object cbZone = OpenSilver.Interop.CreateJavascriptCallback(new Action<object>(this.OnJsZone));

            // Retries every 50 ms for up to 200 tries, about 10 seconds, then logs an error. The
            // disposed check comes first, so Shutdown during the wait prevents creation. The
            // initial size is applied only when both sides are positive, since ActualWidth and
            // ActualHeight can be 0 before layout.
            OpenSilver.Interop.ExecuteJavaScript(
                @"(function (h, div, onOut, onZone, w, ht) {
                    var tries = 0;
                    (function go() {
                        if (h.disposed) return;
                        if (window.THREE && window.EnergyHub3D) {
                            h.hub = window.EnergyHub3D.create(div, h.state, onOut, onZone);
                            if (w > 0 && ht > 0) h.hub.resize(w, ht);
                        } else if (tries++ < 200) setTimeout(go, 50);
                        else console.error('EnergyHub3D: three.min.js or energyhub3d.js not found under Libraries/EnergyHub3D/');
                    })();
                })($0, $1, $2, $3, $4, $5)",
                _holder, div, cbOut, cbZone, this.ActualWidth, this.ActualHeight);
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Does nothing until the scene exists; the size passed at creation covers the time
            // before that.
            OpenSilver.Interop.ExecuteJavaScript(
                "if ($0.hub) $0.hub.resize($1, $2)", _holder, e.NewSize.Width, e.NewSize.Height);
        }

        public void SetInputs(HubInputs i)
        {
            if (i == null) return;
            // Replaces the held state as a whole so a scene created later uses it, and sends each
            // key through set to a scene that already exists. A null AlarmZones is sent as an
            // empty string.
            OpenSilver.Interop.ExecuteJavaScript(
                @"(function (h, s) {
                    h.state = s;
                    if (h.hub) for (var k in s) h.hub.set(k, s[k]);
                })($0, { wind: $1, hour: $2, wellRate: $3, shipLoading: $4, flare: $5, autoRotate: $6, pt: $7,
                         turbinesRunning: $8, trucksRunning: $9, showOffshore: $10, lightsMode: $11, alarmZones: $12 })",
                _holder, i.Wind, i.Hour, i.WellRate, i.ShipLoading, i.Flare, i.AutoRotate, i.Portuguese,
                i.TurbinesRunning, i.TrucksRunning, i.ShowOffshore, i.LightsMode, i.AlarmZones ?? "");
        }

        private void OnJsOutputs(object arg)
        {
            // A part that fails to parse stays 0, so "1.5;x;3" gives [1.5, 0, 3], and an empty
            // string gives the single value [0].
            string s = Convert.ToString(OpenSilver.Interop.ExecuteJavaScript("String($0)", arg), CultureInfo.InvariantCulture) ?? "";
            var parts = s.Split(';');
            double[] v = new double[parts.Length];
            for (int k = 0; k < parts.Length; k++)
                double.TryParse(parts[k], NumberStyles.Float, CultureInfo.InvariantCulture, out v[k]);
            var h = OutputsChanged;
            if (h != null) h(v);
        }

        private void OnJsZone(object arg)
        {
            string id = Convert.ToString(OpenSilver.Interop.ExecuteJavaScript("String($0)", arg), CultureInfo.InvariantCulture);
            var h = ZoneSelected;
            // Empty ids are not raised.
            if (!string.IsNullOrEmpty(id) && h != null) h(id);
        }

        public void Shutdown()
        {
            // Clearing hub makes later SetInputs and resize calls skip the disposed scene.
            OpenSilver.Interop.ExecuteJavaScript(
                "$0.disposed = true; if ($0.hub) { $0.hub.dispose(); $0.hub = null; }", _holder);
        }
    }
}
