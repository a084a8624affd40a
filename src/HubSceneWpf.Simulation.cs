/*
 * Runs the scene per frame: Subscribe hooks CompositionTarget.Rendering, OnRendering turns render
 * timestamps into a capped time step, Step advances the clock and updates the transforms, light
 * colours and wave mesh built by BuildScene, then ApplyCamera places the orthographic camera from
 * the orbit angles. Mouse handlers share _drag, _theta, _phi and _zoom; a near-still press and
 * release picks a zone by a ray-box test, and plain movement drives hover highlight and tooltip.
 * Outputs are published every half second through properties and OutputsChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace T.Portable.Controls
{
    internal sealed partial class HubSceneWpf
    {
        /// <summary>
        /// Repeat calls do nothing; resetting _lastRender makes the first frame after subscribing a
        /// zero step instead of one spanning the time unsubscribed.
        /// </summary>
        void Subscribe(bool on)
        {
            if (on == _subscribed)
                return;
            _subscribed = on;
            _lastRender = TimeSpan.Zero;
            if (on) CompositionTarget.Rendering += OnRendering;
            else CompositionTarget.Rendering -= OnRendering;
        }

        void OnRendering(object sender, EventArgs e)
        {
            var a = e as RenderingEventArgs;
            // Rendering can fire more than once with the same RenderingTime; such repeats are
            // skipped.
            if (a == null || a.RenderingTime == _lastRender)
                return;
            // The timestamp advances even while hidden, so the scene does not jump when it becomes
            // visible; the step is capped at 50 ms.
            double dt = _lastRender == TimeSpan.Zero ? 0 : (a.RenderingTime - _lastRender).TotalSeconds;
            _lastRender = a.RenderingTime;
            if (!IsVisible) return;
            Step(Math.Max(0, Math.Min(.05, dt)));
            ApplyCamera();
        }

        #region Simulation

        /// <summary>
        /// Maps a distance s on the rectangular road loop to a point and a heading in radians.
        /// Example s=17: past segment 0 (11) and 1 (5), 1 into segment 2 from (2.7,4) to (-8.3,4),
        /// giving x 1.7, z 4 and heading π.
        /// </summary>
        static void LoopPos(double s, out double x, out double z, out double heading)
        {
            // Wraps any s, negative too, into [0, Perimeter): -3 becomes 29.
            s = ((s % Perimeter) + Perimeter) % Perimeter;
            for (int i = 0; i < 4; i++)
            {
                if (s <= Segs[i])
                {
                    var a = Loop[i];
                    var b = Loop[(i + 1) % 4];
                    double u = s / Segs[i];
                    x = a.X + (b.X - a.X) * u;
                    z = a.Y + (b.Y - a.Y) * u;
                    // Negating the z change matches a rotation about +Y, which turns +X toward -Z
                    // for positive angles.
                    heading = Math.Atan2(-(b.Y - a.Y), b.X - a.X);
                    return;
                }
                s -= Segs[i];
            }
            x = z = heading = 0;
        }

        /// <summary>
        /// Sets sun, ambient, fill and background colours for the given sun arc, elevation and
        /// brightness. Mix reads _night when called, so _night is set first. Example at _night .5,
        /// the top stop's red goes from 243 to 143.
        /// </summary>
        void UpdateDayNight(double sa, double el, double day)
        {
            Func<uint, uint, Color> Mix = (d, n) =>
            {
                var a = Geo.C(d);
                var b = Geo.C(n);
                return Color.FromRgb((byte)(a.R + (b.R - a.R) * _night),
                                   (byte)(a.G + (b.G - a.G) * _night),
                                   (byte)(a.B + (b.B - a.B) * _night));
            };
            _night = 1 - day;
            // The downward part is at least 2, so the sun always shines from above even when the
            // elevation is negative.
            _sun.Direction = new Vector3D(-Math.Cos(sa) * 20, -Math.Max(2, el * 22), -8);
            _sun.Color = Geo.Gray(.85 * Math.Max(0, el) + .03);
            _amb.Color = Geo.Gray((.18 + .5 * day) * .62);
            _fill.Direction = new Vector3D(.5, -.6, -.8);
            _fill.Color = Geo.Gray(.22 * day + .04);
            _light = -1;                             // re-run ApplyLights
            _bgTop.Color = Mix(0xF3F5F7, 0x2C3440);
            _bgBottom.Color = Mix(0xD2D8DE, 0x141A22);
        }

        /// <summary>
        /// Mode 1 forces lights fully on and mode 2 off; otherwise they follow night, reaching full
        /// once night passes about .91.
        /// </summary>
        double LightLevel()
        {
            if (_in.LightsMode == 1) return 1;
            if (_in.LightsMode == 2) return 0;
            return Clamp(_night * 1.1, 0, 1);
        }

        void ApplyLights()
        {
            double lv = LightLevel();
            // Changes under .001 are ignored, so calling this every frame costs little; the -1
            // sentinel forces an update.
            if (Math.Abs(lv - _light) < .001) return;
            _light = lv;
            _lampEm.Color = Geo.Scale(0xFAC775, lv);
            _glassEm.Color = Geo.Scale(0xFAC775, lv * .5);
            _whiteEm.Color = Geo.Scale(0xFFF6DC, lv);
            _navRedEm.Color = Geo.Scale(0xE24B4A, lv);
            _navGreenEm.Color = Geo.Scale(0x7CC242, lv);
            foreach (var f in _floods)
                f.Color = Geo.Scale(0xFFE2A8, lv * .85);
        }

        /// <summary>
        /// Replaces the alarm overlays: the key is split on commas, semicolons, spaces and bars,
        /// each token is matched case-insensitively to a zone Id, unknown tokens are dropped and
        /// the set skips duplicates. Example "refinery;Refinery TankFarm" gives two overlays.
        /// </summary>
        void RebuildAlarms()
        {
            foreach (var gm in _alarmModels)
                _transp.Children.Remove(gm);
            _alarmModels.Clear();
            _alarms.Clear();
            foreach (var token in _alarmKey.Split(new[] { ',', ';', ' ', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var z = _zones.FirstOrDefault(q =>
                    string.Equals(q.Id, token.Trim(), StringComparison.OrdinalIgnoreCase));
                if (z == null || !_alarms.Add(z.Id))
                    continue;
                var a = new GeometryModel3D(z.Mesh, MAlarm);
                _transp.Children.Add(a);
                _alarmModels.Add(a);
            }
            // Matches the MAlarm material just assigned, so Step's pulse toggle starts from a
            // consistent state.
            _alarmOn = true;
        }

        /// <summary>
        /// Advances the whole simulation by dt seconds; it only changes objects built by BuildScene
        /// and fields, never the scene structure.
        /// </summary>
        void Step(double dt)
        {
            _t += dt;
            double windSpeed = _windSpeed;
            double hour = Clamp(_hour, 0, 24);
            // Well rate is taken as a percentage capped at 150, so rate runs 0 to 1.5.
            double rate = Clamp(_wellRate, 0, 150) / 100;
            double sunArc = (hour - 6) / 12 * Math.PI;          // sun arc 06-18 h
            double elev = Math.Sin(sunArc);
            // Example hour 10: arc π/3, elevation .866, brightness 1.51 clamped to 1; at hour 6
            // brightness is .12, and at night it bottoms out at .06.
            double brightness = Clamp(elev * 1.6 + .12, .06, 1);
            // Day and night colours are redone only when the hour changes; _lastHr starts at -1 so
            // the first step always applies them.
            if (Math.Abs(hour - _lastHr) > 1e-6)
            {
                _lastHr = hour;
                UpdateDayNight(sunArc, elev, brightness);
            }
            ApplyLights();
            // Aviation beacons blink while the lights are on
            bool beacon = _light > .2 && (int)_t % 2 == 0;
            if (beacon != _avOn)
            {
                _avOn = beacon;
                _aviationEm.Color = beacon ? Geo.C(0xFF3B30) : Colors.Black;
            }
            // Active alarms pulse
            bool alarmPulse = _alarmModels.Count > 0 && (int)(_t * 2.5) % 2 == 0;
            if (alarmPulse != _alarmOn)
            {
                _alarmOn = alarmPulse;
                foreach (var gm in _alarmModels)
                    gm.Material = alarmPulse ? MAlarm : null;
            }
            // Wind turbines
            double rotorSpeed = _in.TurbinesRunning && windSpeed >= 3 && windSpeed < 25
                ? Math.Min(windSpeed, 12) * .13 : 0;
            for (int i = 0; i < _rotors.Count; i++)
            {
                _rotorAng[i] = (_rotorAng[i] + dt * rotorSpeed * (1 + i * .03) * Rad) % 360;
                _rotors[i].Angle = _rotorAng[i];
            }
            // Power rises with the cube of wind above 3 and is full from 12 on. Example wind 9:
            // (6/9)³ ≈ .296, times 3 per turbine, about 6.2 MW with offshore shown (7 rotors) or
            // 2.7 without.
            double kinetic = windSpeed < 3 || windSpeed >= 25 ? 0
                : Math.Min(1, Math.Pow((windSpeed - 3) / 9, 3));
            // Scales with however many turbines are on the asset
            _windMW = _in.TurbinesRunning ? kinetic * 3 * (_in.ShowOffshore ? _rotors.Count : OnshoreRotors) : 0;
            // Panels tilt by 0.8 times the sun's offset from noon, capped at ±.9 rad; at hour 10
            // that is about 24°. They lie flat while the sun is down.
            double track = Clamp((Math.PI / 2 - sunArc) * .8, -.9, .9);
            foreach (var tr in _trackers)
                tr.Angle = elev > 0 ? track * Rad : 0;
            _solarMW = 12 * Math.Max(0, elev);
            // Pumpjacks
            _pjAng += dt * 1.3 * rate;
            foreach (var pj in _pjs)
            {
                double a = _pjAng + pj.Ph;
                double beam = .28 * Math.Sin(a);
                pj.Beam.Angle = beam * Rad;
                pj.Crank.Angle = (a * Rad) % 360;
                // Follows the height of a point .95 along the beam from the pivot at 1.25, less a
                // fixed .77.
                pj.Rod.OffsetY = 1.25 + .95 * Math.Sin(beam) - .77;
            }
            // Example rate 1 with four jacks: 960.
            _oil = rate * _pjs.Count * 240;
            // Refinery flare
            if (_flareOn)
            {
                // Random horizontal scale .8–1.25 and height a further .9–1.3 times it; the flare
                // light is brighter at night.
                double f = .8 + _rnd.NextDouble() * .45;
                _flameScale.ScaleX = f; _flameScale.ScaleZ = f;
                _flameScale.ScaleY = f * (.9 + _rnd.NextDouble() * .4);
                _flareLight.Color = Geo.Scale(0xEF9F27, (.6 + _rnd.NextDouble() * .6) * (.3 + _night * 1.5) * .6);
            }
            else
            {
                // Off shrinks the flame to near nothing and blacks out its light.
                _flameScale.ScaleX = _flameScale.ScaleY = _flameScale.ScaleZ = .0001;
                _flareLight.Color = Colors.Black;
            }
            // Tank farm
            _tanks[0].Lv = Clamp(_tanks[0].Lv + dt * (.004 * rate - .003), .03, .97);
            _tanks[1].Lv = Clamp(_tanks[1].Lv + dt * (.004 * rate - .003), .03, .97);
            // Ship loading cycle
            bool loading = _shipLoading && _load < 1 && (_tanks[2].Lv > .05 || _tanks[3].Lv > .05);
            // A full ship waits 8 s, then resets to empty and starts a new cycle.
            if (_load >= 1)
            {
                _fullT += dt;
                if (_fullT > 8) { _load = 0; _fullT = 0; }
            }
            if (loading)
            {
                // About 83 s from empty to full, while both product tanks drain; otherwise they
                // slowly refill.
                _load = Math.Min(1, _load + dt * .012);
                _tanks[2].Lv = Math.Max(.03, _tanks[2].Lv - dt * .009);
                _tanks[3].Lv = Math.Max(.03, _tanks[3].Lv - dt * .009);
            }
            else
            {
                _tanks[2].Lv = Math.Min(.97, _tanks[2].Lv + dt * .0025);
                _tanks[3].Lv = Math.Min(.97, _tanks[3].Lv + dt * .0025);
            }
            foreach (var tk in _tanks)
            {
                tk.Liq.ScaleY = Math.Max(.01, tk.Lv * 1.35);
                tk.Roof.OffsetY = tk.Lv * 1.35 + .05;
            }
            // The hull sinks .30 as it fills and bobs ±.03.
            _shipPos.OffsetY = -.02 - _load * .30 + .03 * Math.Sin(_t * 1.1);
            _shipRoll.Angle = .6 * Math.Sin(_t * .8);
            // Loading arms
            double target = _shipLoading && _load < 1 ? 1 : 0;
            foreach (var a in _arms)
            {
                // Eases each arm's Extension toward 1 while loading and 0 otherwise at 1.5 per
                // second; Min(1, …) stops overshoot on long steps.
                a.Extension += (target - a.Extension) * Math.Min(1, dt * 1.5);
                a.Boom.Angle = (1.1 - .95 * a.Extension) * Rad;
                a.Outer.Angle = (-2.3 + .7 * a.Extension) * Rad;
            }
            // Ocean
            UpdateWaves();
            // Trucks
            foreach (var tk in _trucks)
            {
                if (_in.TrucksRunning) tk.S += dt * 1.6;
                double x, z, hd;
                LoopPos(tk.S, out x, out z, out hd);
                tk.Pos.OffsetX = x; tk.Pos.OffsetY = .02; tk.Pos.OffsetZ = z;
                tk.Heading.Angle = hd * Rad;
            }
            // Publish
            _pubT -= dt;
            if (_pubT <= 0)
            {
                _pubT = .5;
                WindPowerMW = Math.Round(_windMW, 1);
                SolarPowerMW = Math.Round(_solarMW, 1);
                OilRateBpd = Math.Round(_oil);
                Set(ref _shipOut, Math.Round(_load * 100, 1), "ShipLoadPercent");
                Set(ref _t1, Math.Round(_tanks[0].Lv * 100, 1), "Tank1Level");
                Set(ref _t2, Math.Round(_tanks[1].Lv * 100, 1), "Tank2Level");
                Set(ref _t3, Math.Round(_tanks[2].Lv * 100, 1), "Tank3Level");
                Set(ref _t4, Math.Round(_tanks[3].Lv * 100, 1), "Tank4Level");
                var o = OutputsChanged;
                // The array order is wind, solar, oil, ship, then tanks 1 to 4.
                if (o != null) o(new[] { _windOut, _solarOut, _oilOut, _shipOut, _t1, _t2, _t3, _t4 });
            }
            _tipT -= dt;
            // The hovered tooltip is refreshed every .25 s so its live metric stays current.
            if (_hover >= 0 && _tipT <= 0)
            {
                _tipT = .25;
                FillTip(_zones[_hover]);
            }
            // Auto-rotate orbits at .08 rad/s and pauses while dragging.
            if (_autoRotate && !_drag)
                _theta += dt * .08;
        }
        #endregion

        #region Camera and picking

        /// <summary>
        /// Places the camera 60 units from _target, using _theta as the angle around Y and _phi as
        /// the angle from vertical. The view width is ViewHeight × aspect ÷ zoom, so the visible
        /// height stays 26 ÷ zoom. Example 1600×900 at zoom 1: width ≈ 46.2.
        /// </summary>
        void ApplyCamera()
        {
            double sp = Math.Sin(_phi);
            var pos = new Point3D(_target.X + CamDist * sp * Math.Sin(_theta), _target.Y + CamDist * Math.Cos(_phi),
                                  _target.Z + CamDist * sp * Math.Cos(_theta));
            _cam.Position = pos;
            _cam.LookDirection = _target - pos;
            _cam.UpDirection = AxY;
            double aspect = ActualWidth > 0 && ActualHeight > 0 ? ActualWidth / ActualHeight : 16.0 / 9;
            _cam.Width = ViewHeight * aspect / _zoom;
        }

        /// <summary>
        /// Returns the zone whose box the cursor ray enters first, or -1. The
        /// orthographic plane is unprojected so the ray stays correct even when
        /// the pane is not square.
        /// </summary>
        int PickZone(Point p)
        {
            double W = ActualWidth, H = ActualHeight;
            if (W <= 0 || H <= 0) return -1;
            var look = _cam.LookDirection;
            look.Normalize();
            var right = Vector3D.CrossProduct(look, _cam.UpDirection);
            right.Normalize();
            var up = Vector3D.CrossProduct(right, look);
            double width = _cam.Width;
            // The vertical extent follows the pane's own proportions, matching how the
            // orthographic view is stretched.
            double height = width * H / W;
            // In an orthographic view every ray shares the look direction; only its start moves on
            // the camera plane with the cursor's offset from the centre.
            var origin = _cam.Position + right * ((p.X / W - .5) * width) + up * ((.5 - p.Y / H) * height);

            int best = -1;
            double tBest = double.MaxValue;
            for (int i = 0; i < _zones.Count; i++)
            {
                // The offshore zone cannot be picked while its geometry is hidden.
                if (!_in.ShowOffshore && _zones[i].Id == "OffshoreWind") continue;
                var b = _zones[i].Box;
                // Starting at t0 = 0 ignores boxes behind the camera plane; the smallest entry t
                // across zones is kept.
                double t0 = 0, t1 = double.MaxValue;
                if (!Slab(origin.X, look.X, b.X, b.X + b.SizeX, ref t0, ref t1)) continue;
                if (!Slab(origin.Y, look.Y, b.Y, b.Y + b.SizeY, ref t0, ref t1)) continue;
                if (!Slab(origin.Z, look.Z, b.Z, b.Z + b.SizeZ, ref t0, ref t1)) continue;
                if (t0 < tBest) { tBest = t0; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Narrows [t0, t1] to where the ray is between min and max on one axis. A ray parallel to
        /// the axis hits only if it starts inside. Example o 0, d 2, range 4–6: a 2, b 3.
        /// </summary>
        static bool Slab(double o, double d, double min, double max, ref double t0, ref double t1)
        {
            if (Math.Abs(d) < 1e-12)
                return o >= min && o <= max;
            double a = (min - o) / d, b = (max - o) / d;
            if (a > b) { double t = a; a = b; b = t; }
            t0 = Math.Max(t0, a);
            t1 = Math.Min(t1, b);
            return t0 <= t1;
        }

        void FillTip(Zone z)
        {
            _tipTitle.Text = _pt ? z.Pt : z.En;
            // The metric runs now, so it shows current values; alarmed zones get a suffix.
            _tipValue.Text = z.Metric() + (_alarms.Contains(z.Id) ? L("  ·  ALARM", "  ·  ALARME") : "");
        }

        void SetHover(int idx, Point p)
        {
            // Highlight, visibility and tooltip text change only when the hovered zone changes;
            // position updates on every move.
            if (idx != _hover)
            {
                _hover = idx;
                _highlight.Geometry = idx >= 0 ? _zones[idx].Mesh : null;
                _tip.Visibility = idx >= 0 ? Visibility.Visible : Visibility.Collapsed;
                if (idx >= 0) { FillTip(_zones[idx]); _tipT = .25; }
            }
            if (idx >= 0)
            {
                // Offset from the cursor, but held inside the control assuming a tooltip of about
                // 220×50.
                Canvas.SetLeft(_tip, Math.Min(Math.Max(0, ActualWidth - 220), p.X + 14));
                Canvas.SetTop(_tip, Math.Min(Math.Max(0, ActualHeight - 50), p.Y + 12));
            }
        }
        #endregion

        #region Mouse
        void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            _drag = true;
            // Both points start at the press; _down tells a click from a drag and _last tracks the
            // drag. Capture keeps moves coming outside the control.
            _last = _down = e.GetPosition(_root);
            _root.CaptureMouse();
        }

        void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            _drag = false;
            _root.ReleaseMouseCapture();
            var p = e.GetPosition(_root);
            // A release within 4 px of the press counts as a click and picks a zone.
            if ((p - _down).Length < 4)
            {
                int z = PickZone(p);
                if (z >= 0)
                {
                    SelectedZone = _zones[z].Id;
                    ZoneSelected?.Invoke(_zones[z].Id);
                }
            }
        }

        void OnMouseMove(object sender, MouseEventArgs e)
        {
            var p = e.GetPosition(_root);
            if (_drag)
            {
                // .007 rad per pixel; _phi is held between .25 and 1.4 so the camera stays above
                // the ground and away from straight down.
                _theta -= (p.X - _last.X) * .007;
                _phi = Clamp(_phi - (p.Y - _last.Y) * .007, .25, 1.4);
                _last = p;
                ApplyCamera();
            }
            else
                SetHover(PickZone(p), p);
        }

        void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each notch zooms 8% whatever the delta's size, kept within .6–3.5; handled so a
            // parent does not scroll as well.
            _zoom = Clamp(_zoom * (e.Delta < 0 ? .92 : 1.08), .6, 3.5);
            ApplyCamera();
            e.Handled = true;
        }

        #endregion
    }
}
