/*
 * Builds the 3D plant scene once: materials, lights, ground, roads, onshore and offshore units,
 * the ocean mesh and the hover zones. Small helpers wrap a mesh and material in a GeometryModel3D,
 * add it to a Model3DGroup and compose transforms. Every part that moves keeps its rotation, scale
 * or translation object in a list (_rotors, _trackers, _pjs, _tanks, _arms, _trucks) or field, and
 * the simulation step changes those objects each frame. Opaque parts go under _opaque, see-through
 * parts under _transp, and offshore parts under _offshore, a detachable child of _opaque.
 * BuildScene must run before Step, which reads _tanks[0..3] and writes _wave.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace T.Portable.Controls
{
    internal sealed partial class HubSceneWpf
    {
        #region Plant

        /// <summary>
        /// Returns the new model so callers can still set BackMaterial or swap Geometry later;
        /// _highlight is created this way with a null mesh.
        /// </summary>
        static GeometryModel3D Part(Model3DGroup p, MeshGeometry3D mesh, Material mat, Transform3D t = null)
        {
            var m = new GeometryModel3D(mesh, mat);
            if (t != null) m.Transform = t;
            p.Children.Add(m);
            return m;
        }
        /// <summary>
        /// Frozen, so it is immutable and suits only static placement; moving parts get their own
        /// unfrozen transforms instead.
        /// </summary>
        static Transform3D T(double x, double y, double z)
        { var t = new TranslateTransform3D(x, y, z); t.Freeze(); return t; }
        /// <summary>
        /// Children of a Transform3DGroup apply in order, so the mesh first turns about its own
        /// origin by deg degrees and is then moved to (x, y, z).
        /// </summary>
        static Transform3D RT(Vector3D axis, double deg, double x, double y, double z)
        {
            var g = new Transform3DGroup
            {
                Children =
                {
                    new RotateTransform3D(new AxisAngleRotation3D(axis, deg)),
                    new TranslateTransform3D(x, y, z),
                }
            };
            g.Freeze();
            return g;
        }
        /// <summary>
        /// Left unfrozen so that an AxisAngleRotation3D or ScaleTransform3D inside it, which Step
        /// keeps changing, still takes effect.
        /// </summary>
        static Transform3DGroup Chain(params Transform3D[] t)
        {
            var g = new Transform3DGroup();
            foreach (var x in t) g.Children.Add(x);
            return g;
        }
        /// <summary>
        /// Children added to the returned group inherit its transform, which is how multi-part
        /// moving pieces such as beams and rotors are assembled.
        /// </summary>
        static Model3DGroup Group(Model3DGroup parent, Transform3D t)
        {
            var g = new Model3DGroup { Transform = t };
            parent.Children.Add(g);
            return g;
        }
        /// <summary>
        /// Places a cylinder mesh built upright at the origin so it runs from a to b: it is turned
        /// from +Y onto the direction a→b and moved to the midpoint. Example: a=(0,0,0), b=(2,0,0)
        /// gives d=(1,0,0), axis Y×d=(0,0,-1), angle 90°, centre (1,0,0).
        /// </summary>
        static void Pipe(Model3DGroup p, Point3D a, Point3D b, double r, Material mat)
        {
            var d = b - a;
            double len = d.Length;
            d.Normalize();
            var ax = Vector3D.CrossProduct(AxY, d);
            // Clamp keeps the dot product inside acos's domain when rounding pushes it just past
            // ±1.
            double ang = Math.Acos(Clamp(Vector3D.DotProduct(AxY, d), -1, 1)) * Rad;
            // When a→b is parallel to Y the cross product vanishes; rotating about X then gives 0°
            // (up) or 180° (down), both correct.
            if (ax.Length < 1e-9) ax = AxX;
            Part(p, Geo.Cyl(r, len, 8, 0, 0, 0), mat, RT(ax, ang, (a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2));
        }
        static Point3D P(double x, double y, double z) { return new Point3D(x, y, z); }

        void BuildScene()
        {
            // These materials take the emissive brushes, which start black and are recoloured by
            // ApplyLights, so lamps, windows and lights glow only as night falls.
            _lampMat = Geo.Mat(0xFAC775, .2, 255, _lampEm);
            _glassMat = Geo.Mat(0x85B7EB, .6, 255, _glassEm);
            _aviationMat = Geo.Mat(0x791F1F, .2, 255, _aviationEm);
            _navRedMat = Geo.Mat(0x791F1F, .2, 255, _navRedEm);
            _navGreenMat = Geo.Mat(0x27500A, .2, 255, _navGreenEm);
            _whiteMat = Geo.Mat(0xD3D1C7, .2, 255, _whiteEm);
            // Lights go first, then the opaque group, then the transparent one, so see-through
            // surfaces are drawn after what lies behind them.
            var scene = new Model3DGroup();
            scene.Children.Add(_amb); scene.Children.Add(_sun); scene.Children.Add(_fill);
            scene.Children.Add(_flareLight);
            scene.Children.Add(_opaque); scene.Children.Add(_transp);
            _vp.Children.Add(new ModelVisual3D { Content = scene });
            var world = _opaque;
            // The offshore group is a child of _opaque so SetInputs can hide or show all offshore
            // parts by removing or re-adding this one group.
            world.Children.Add(_offshore);

            // Ground and coastline
            Part(world, Geo.Box(20, .3, 16, -2, WaveY, 0), MGround);
            // Soil layers stacked under the ground slab give the cut-away edge its strata.
            Part(world, Geo.Box(20, .7, 16, -2, -.65, 0), MSoil1);
            Part(world, Geo.Box(20, .9, 16, -2, -1.45, 0), MSoil2);
            Part(world, Geo.Box(20, .7, 16, -2, -2.25, 0), MSoil3);
            Part(world, Geo.Box(9, .8, 16, 12.5, -2.2, 0), MSand);
            Part(_offshore, Geo.Box(4, 1.8, 4, 14.6, -.9, -5), MSoil1);
            Part(_offshore, Geo.Box(4.02, .12, 4.02, 14.6, .06, -5), MGround);
            // Roads sit just above the ground top, and the crossing roads a little higher still,
            // so overlapping flat boxes do not flicker.
            Part(world, Geo.Box(20, .02, .8, -2, .012, -1.2), MRoad);
            Part(world, Geo.Box(20, .02, .8, -2, .012, 4.2), MRoad);
            Part(world, Geo.Box(.8, .02, 16, -8.5, .013, 0), MRoad);
            Part(world, Geo.Box(.8, .02, 16, 2.9, .013, 0), MRoad);
            // Seven lamp columns (x = -11, -8 … 7) on two road edges give fourteen street lamps
            // sharing _lampMat.
            for (int x = -11; x <= 7; x += 3)
            {
                foreach (double z in new[] { -1.75, 4.75 })
                {
                    Part(world, Geo.Cyl(.025, .8, 6, x, .4, z), MDark);
                    Part(world, Geo.Sphere(.07, 8, 6, x, .82, z, Math.PI), _lampMat);
                }
            }

            // Onshore plant
            BuildPumpjack(-10.6, -6.0, 0);
            BuildPumpjack(-10.2, -3.6, 2);
            BuildPumpjack(-10.8, 1.0, 4);
            BuildPumpjack(-10.4, 3.0, 1);
            // Onshore turbines are built first so they are the first three entries of _rotors,
            // matching OnshoreRotors in the wind power sum.
            BuildTurbine(-4.2, 0, -7.2, 1.05);
            BuildTurbine(-1.4, 0, -7.4, 1.05);
            BuildTurbine(1.4, 0, -7.0, 1.05);
            // Offshore wind farm
            BuildTurbine(13.6, .12, -6.2, .95, _offshore);
            BuildTurbine(15.4, .12, -4.0, .95, _offshore);
            BuildTurbine(15.6, WaveY, 1.0, .95, _offshore);
            BuildTurbine(15.2, WaveY, 5.5, .95, _offshore);
            Part(_offshore, Geo.Cyl(.16, 1.7, 12, 15.6, -.95, 1), MYellow);
            Part(_offshore, Geo.Cyl(.16, 1.7, 12, 15.2, -.95, 5.5), MYellow);
            // Solar field
            foreach (double x in new[] { 4.6, 5.5, 6.4, 7.3 })
            {
                Part(world, Geo.Box(.08, .4, .08, x, .2, -6.6), MDark);
                Part(world, Geo.Box(.08, .4, .08, x, .2, -4.8), MDark);
                // Each panel gets its own rotation about Z, stored in _trackers so Step can tilt
                // it toward the sun; the posts stay fixed.
                var rot = new AxisAngleRotation3D(AxZ, 0);
                _trackers.Add(rot);
                Part(Group(world, Chain(new RotateTransform3D(rot), T(x, .45, -5.7))),
                     Geo.Box(.75, .04, 2.6, 0, 0, 0), MSolar);
            }
            // Island panels sit under _offshore and disappear with it, but their rotations stay in
            // _trackers and keep being updated.
            foreach (var c in new[] { new Point(13.4, -3.6), new Point(14.3, -3.6) })
            {
                Part(_offshore, Geo.Box(.06, .3, .06, c.X, .25, c.Y), MDark);
                var rot = new AxisAngleRotation3D(AxZ, 0);
                _trackers.Add(rot);
                Part(Group(_offshore, Chain(new RotateTransform3D(rot), T(c.X, .4, c.Y))),
                     Geo.Box(.7, .04, 1.2, 0, 0, 0), MSolar);
            }
            Part(world, Geo.Box(.6, .5, .5, 6, .25, -3.9), MWhite);

            BuildRefinery();
            BuildCracking();
            BuildTankFarm();
            BuildBuildings();
            BuildPort();
            BuildFloodlights();
            BuildTruck(0);
            BuildTruck(17);
            // Water walls and the wave surface go in the transparent group; the wave mesh is kept
            // in _wave so UpdateWaves can replace its positions and normals.
            Part(_transp, Geo.Walls(WaveX0, WaveX1, WaveZ0, WaveZ1, -1.8, WaveY), MWaterBody);
            _wave = BuildWaveMesh();
            Part(_transp, _wave, MWave);
            // Highlight starts without geometry; SetHover assigns the hovered zone's box mesh or
            // clears it.
            _highlight = Part(_transp, null, MHighlight);
            BuildZones();
        }

        /// <summary>
        /// Builds one pumpjack in a group placed at (x, 0, z). Beam, crank and rod transforms are
        /// kept in a Pumpjack record that Step animates from the shared pump angle plus ph.
        /// </summary>
        void BuildPumpjack(double x, double z, double ph)
        {
            var g = Group(_opaque, T(x, 0, z));
            Part(g, Geo.Box(2.0, .12, .6, 0, .06, 0), MDark);
            // Two legs tilted in opposite directions about X meet near the beam pivot as an
            // A-frame.
            Part(g, Geo.Box(.08, 1.2, .08, 0, 0, 0), MSteel, RT(AxX, -6.8754935415698777, 0, .66, .16));
            Part(g, Geo.Box(.08, 1.2, .08, 0, 0, 0), MSteel, RT(AxX, 6.8754935415698777, 0, .66, -.16));
            var pj = new Pumpjack { Beam = new AxisAngleRotation3D(AxZ, 0), Crank = new AxisAngleRotation3D(AxZ, 0), Rod = new TranslateTransform3D(1.05, .5, 0), Ph = ph };
            // Rotation comes before the move, so the beam rocks about its pivot at height 1.25
            // rather than about the ground.
            var beamG = Group(g, Chain(new RotateTransform3D(pj.Beam), T(0, 1.25, 0)));
            Part(beamG, Geo.Box(1.9, .12, .12, 0, 0, 0), MPumpjack);
            Part(beamG, Geo.Box(.25, .5, .14, .95, -.12, 0), MPumpjack);
            // Counterweight
            Part(g, Geo.Box(.3, .3, .4, -.75, .35, 0), MDark);
            // The crank arms rotate about their own hub at (-.75, .5), driven by the same angle as
            // the beam.
            var crankG = Group(g, Chain(new RotateTransform3D(pj.Crank), T(-.75, .5, 0)));
            foreach (double zo in new[] { -.24, .24 })
            {
                Part(crankG, Geo.Box(.7, .1, .06, 0, 0, zo), MDark);
                Part(crankG, Geo.Box(.22, .28, .07, .3, 0, zo), MPumpjack);
            }
            // sucker rod bar
            Part(g, Geo.Cyl(.02, .8, 6, 0, 0, 0), MSteel, pj.Rod);
            // head
            Part(g, Geo.Cyl(.09, .3, 10, 1.05, .15, 0), MDark);
            _pjs.Add(pj);
        }

        /// <summary>
        /// Scale comes first, so the whole turbine shrinks about its base before being moved;
        /// parent defaults to the onshore group.
        /// </summary>
        void BuildTurbine(double x, double y, double z, double s, Model3DGroup parent = null)
        {
            var g = Group(parent ?? _opaque, Chain(new ScaleTransform3D(s, s, s), T(x, y, z)));
            Part(g, Geo.Frustum(.15, .07, 4.0, 12, 0, 2.0, 0, true), MWhite);
            Part(g, Geo.Box(.5, .22, .22, .05, 4.05, 0), MWhite);
            Part(g, Geo.Sphere(.055, 8, 6, -.05, 4.2, 0, Math.PI), _aviationMat);
            var rotor = new AxisAngleRotation3D(AxX, 0);
            _rotors.Add(rotor);
            // The start angle in degrees depends on x (x=-4.2 gives about -72°), so the rotors do
            // not begin aligned; _rotorAng and _rotors share the same index.
            _rotorAng.Add(0.3 * x * Rad);
            // The rotor hub rotates about X at the nacelle front, and its three blades inherit
            // that spin.
            var rg = Group(g, Chain(new RotateTransform3D(rotor), T(.33, 4.05, 0)));
            Part(rg, Geo.Sphere(.1, 10, 8, 0, 0, 0, Math.PI), MWhite);
            var blade = Geo.Box(.03, 1.7, .13, 0, .9, 0);
            // One blade mesh is shared by three models turned 0°, 120° and 240° about X.
            for (int i = 0; i < 3; i++) Part(rg, blade, MWhite, RT(AxX, i * 120, 0, 0, 0));
        }

        /// <summary>
        /// Builds the distillation columns, compressor house, air coolers, piping and the flare
        /// stack, whose flame is the only animated part here.
        /// </summary>
        void BuildRefinery()
        {
            var w = _opaque;
            // Distillation columns
            foreach (var tc in new[] { new[] { -7.2, -5.6, .32, 4.2 }, new[] { -6.4, -5.8, .25, 3.4 }, new[] { -5.6, -5.5, .36, 3.0 }, new[] { -4.8, -5.8, .22, 2.6 } })
            {
                // Each row is {x, z, radius, height}; the column's centre is at half its height so
                // it stands on y=0.
                Part(w, Geo.Cyl(tc[2], tc[3], 18, tc[0], tc[3] / 2, tc[1]), MColumn);
                // Rings every .9 below the top: a 4.2 high column gets four (.9 to 3.6), a 2.6
                // high one two.
                for (double y = .9; y < tc[3]; y += .9)
                    Part(w, Geo.Cyl(tc[2] + .12, .04, 18, tc[0], y, tc[1]), MSteel);
                for (double y = .9; y < tc[3]; y += .9)
                    Part(w, Geo.Sphere(.035, 6, 4, tc[0] + tc[2] + .1, y + .07, tc[1] + .06, Math.PI), _lampMat);
                // dished top head
                Part(w, Geo.Sphere(tc[2], 14, 6, tc[0], tc[3], tc[1], Math.PI / 2), MColumn);
            }
            // Compressor house
            Part(w, Geo.Box(1.6, 1.0, 1.0, -5.9, .5, -3.5), MBrick);
            Part(w, Geo.Cyl(.16, 2.6, 12, -5.4, 1.3, -3.2), MDark);
            // Air-cooler bay
            for (double x = -7.6; x <= -3.99; x += 0.9)
            {
                Part(w, Geo.Box(.08, 1.4, .08, x, .7, -4.55), MSteel);
                Part(w, Geo.Box(.08, 1.4, .08, x, .7, -4.15), MSteel);
            }
            Part(w, Geo.Box(3.8, .06, .5, -5.8, 1.0, -4.35), MSteel);
            Part(w, Geo.Box(3.8, .06, .5, -5.8, 1.4, -4.35), MSteel);
            Pipe(w, P(-7.8, 1.08, -4.45), P(-3.8, 1.08, -4.45), .06, MPipe);
            Pipe(w, P(-7.8, 1.08, -4.25), P(-3.8, 1.08, -4.25), .06, MPipe);
            Pipe(w, P(-3.8, 1.08, -4.35), P(-2.5, .3, -4.35), .06, MPipe);
            // Flare stack and animated flame
            Part(w, Geo.Cyl(.1, 5.5, 10, -11, 2.75, -7.3), MSteel);
            Part(w, Geo.Sphere(.06, 8, 6, -10.87, 5.25, -7.3, Math.PI), _aviationMat);
            // Three guy wires at 0, 2.1 and 4.2 radians, roughly a third of a turn apart, run from
            // height 4.2 to ground 1.4 from the stack.
            foreach (double a in new[] { 0, 2.1, 4.2 })
                Pipe(w, P(-11, 4.2, -7.3), P(-11 + Math.Cos(a) * 1.4, .02, -7.3 + Math.Sin(a) * 1.4), .012, MDark);
            // The flame cone is transparent and its shared _flameScale comes before the move, so
            // Step's random scaling flickers it about its base at the stack top.
            Part(_transp, Geo.Frustum(.22, 0, .9, 12, 0, 0, 0, true), MFlame,
                 Chain(_flameScale, T(-11, 5.95, -7.3)));
        }

        void BuildCracking()
        {
            var w = _opaque;
            foreach (var c in new[] { new Point(-6.8, .6), new Point(-4.4, .6), new Point(-6.8, 2.4), new Point(-4.4, 2.4) })
                Part(w, Geo.Box(.1, 2.6, .1, c.X, 1.3, c.Y), MSteel);
            foreach (double y in new[] { .9, 1.8, 2.6 })
                Part(w, Geo.Box(2.5, .04, 1.9, -5.6, y, 1.5), MSteel);
            // reactor and vessels
            Part(w, Geo.Cyl(.3, 1.2, 14, -6.2, 1.5, 1.3), MColumn);
            Part(w, Geo.Cyl(.25, 1.0, 14, -5.1, 1.4, 1.8), MColumn);
            // Turned 90° about Z, this vessel lies horizontally along X across the top of the
            // frame.
            Part(w, Geo.Cyl(.28, 1.6, 14, 0, 0, 0), MColumn, RT(AxZ, 90, -5.6, 2.9, 1.5));
            Part(w, Geo.Cyl(.42, 3.8, 18, -3.7, 1.9, 1.0), MColumn);
            Part(w, Geo.Cyl(.32, 3.0, 18, -3.7, 1.5, 2.4), MColumn);
            Pipe(w, P(-3.7, 3.2, 1.0), P(-4.4, 2.6, 1.2), .05, MPipe);
            Pipe(w, P(-3.7, 2.6, 2.4), P(-4.4, 1.8, 2.0), .05, MPipe);
        }

        /// <summary>
        /// Builds the bund walls, four tanks whose liquid and roof follow their level, two spheres
        /// and the pipeline to the jetty.
        /// </summary>
        void BuildTankFarm()
        {
            var w = _opaque;
            Part(w, Geo.Box(4.95, .15, .08, -.03, .08, -5.95), MDark);
            Part(w, Geo.Box(4.95, .15, .08, -.03, .08, -1.75), MDark);
            Part(w, Geo.Box(.08, .15, 4.2, -2.5, .08, -3.85), MDark);
            Part(w, Geo.Box(.08, .15, 4.2, 2.45, .08, -3.85), MDark);
            // Liquid, shell and roof meshes are shared by all four tanks; each tank varies only by
            // transform and material.
            var liq = Geo.Frustum(.95, .95, 1.0, 28, 0, .5, 0, true);
            var shell = Geo.Frustum(1.0, 1.0, 1.4, 36, 0, 0, 0, false);
            var roof = Geo.Cyl(.93, .05, 28, 0, 0, 0);
            // The liquid mesh spans y 0 to 1 in its own space, so scaling Y by lv*1.35 fills it
            // upward from the floor; the roof floats .05 above. Example lv .75: scale 1.0125, roof
            // at 1.0625.
            Action<double, double, double, Material> AddTank = (x, z, lv, product) =>
            {
                var tk = new Tank { Liq = new ScaleTransform3D(1, lv * 1.35, 1), Roof = new TranslateTransform3D(x, lv * 1.35 + .05, z), Lv = lv };
                Part(w, liq, product, Chain(tk.Liq, T(x, .02, z)));
                Part(w, roof, MSteel, tk.Roof);
                Part(w, Geo.Torus(1, .03, 36, 6, x, 1.4, z), MSteel);
                // The shell is see-through and given a back material so its inner faces also show
                // through the front.
                var sh = Part(_transp, shell, MShell, T(x, .7, z)); sh.BackMaterial = MShell;
                _tanks.Add(tk);
            };
            // Order matters: Step treats _tanks[0] and [1] as crude tanks filled by the wells and
            // [2] and [3] as product tanks drained by the ship.
            AddTank(-1.25, -4.8, .75, MCrude);
            AddTank(1.25, -4.8, .45, MCrude);
            AddTank(-1.25, -2.85, .80, MProduct);
            AddTank(1.25, -2.85, .30, MProduct);
            // two LPG spheres
            foreach (var c in new[] { new Point(-1.4, 1.8), new Point(.5, 1.8) })
            {
                Part(w, Geo.Sphere(.75, 24, 16, c.X, 1.15, c.Y, Math.PI), MWhite);
                // Four legs at 45° offsets around a radius of .55 under each sphere.
                for (int i = 0; i < 4; i++)
                { double a = i * Math.PI / 2 + .78; Part(w, Geo.Box(.07, .8, .07, c.X + Math.Cos(a) * .55, .4, c.Y + Math.Sin(a) * .55), MSteel); }
            }
            Pipe(w, P(2.3, .3, -2.0), P(7.6, .3, -2.0), .07, MPipe);
            Pipe(w, P(7.6, .3, -2.0), P(7.6, .3, 2.5), .07, MPipe);
            Pipe(w, P(7.6, .3, 2.5), P(10.8, .3, 2.5), .07, MPipe);
            // Supports at x = 3.6, 4.6, 5.6 and 6.6 under the first pipe run.
            for (double x = 3.6; x < 7.6; x += 1)
                Part(w, Geo.Box(.06, .3, .06, x, .15, -2.0), MDark);
        }

        void BuildBuildings()
        {
            var w = _opaque;
            // A glass box with a white band every .35 up its height and a white cap; height 3.4
            // gets nine bands (.35 to 3.15).
            Action<double, double, double, double, double> Tower = (x, z, width, depth, height) =>
            {
                Part(w, Geo.Box(width, height, depth, x, height / 2, z), _glassMat);
                for (double y = .35; y < height; y += .35)
                    Part(w, Geo.Box(width + .02, .06, depth + .02, x, y, z), MWhite);
                Part(w, Geo.Box(width + .06, .1, depth + .06, x, height + .05, z), MWhite);
            };
            Tower(4.3, .6, 1.0, 1.0, 3.4);
            Tower(5.7, .4, 1.2, .9, 2.3);
            Tower(5.1, 2.3, 1.1, 1.1, 4.6);
            // Mast and beacon on the tallest tower (4.6 high); the beacon shares _aviationMat so
            // it blinks with the others.
            Part(w, Geo.Cyl(.03, 1.0, 6, 5.1, 5.1, 2.3), MDark);
            Part(w, Geo.Sphere(.05, 8, 6, 5.1, 5.63, 2.3, Math.PI), _aviationMat);
            // Warehouse
            Part(w, Geo.Box(2.2, .8, 1.3, -6.2, .4, 6.2), MWhite);
            Part(w, Geo.Box(2.3, .06, 1.4, -6.2, .83, 6.2), _glassMat);
            // Fuel station canopy on four posts with solar panels on top
            Part(w, Geo.Box(2.8, .1, 1.7, -1.5, 1.05, 6.0), MWhite);
            foreach (var c in new[] { new Point(-2.7, 5.3), new Point(-.3, 5.3), new Point(-2.7, 6.7), new Point(-.3, 6.7) })
                Part(w, Geo.Box(.08, 1.0, .08, c.X, .5, c.Y), MSteel);
            for (int i = 0; i < 4; i++)
                Part(w, Geo.Box(.6, .03, 1.4, -2.6 + i * .72, 1.12, 6.0), MSolar);
            // Fuel pumps
            foreach (double x in new[] { -2.2, -1.5, -.8 })
                Part(w, Geo.Box(.18, .45, .3, x, .23, 6.0), MCoral);
            Part(w, Geo.Box(1.3, .7, 1.0, .8, .35, 6.5), MWhite);
            Part(w, Geo.Box(.15, 1.6, .15, 1.9, .8, 5.4), MBlue);
        }

        void BuildPort()
        {
            var w = _opaque;
            Part(w, Geo.Box(3.2, .12, 1.2, 9.6, .12, 2.5), MPipe);
            // Jetty piles
            for (double x = 8.4; x <= 11.01; x += .65)
                foreach (double z in new[] { 2.0, 3.0 })
                    Part(w, Geo.Cyl(.06, 1.95, 8, x, -.85, z), MDark);
            // Loading arms
            foreach (double z in new[] { 2.1, 2.9 })
            {
                Part(w, Geo.Cyl(.08, 1.2, 10, 10.9, .78, z), MSteel);
                // Starts retracted (boom 1.1 rad, outer -2.3 rad); Step eases both angles by
                // Arm.Extension.
                var ar = new Arm { Boom = new AxisAngleRotation3D(AxZ, 1.1 * Rad), Outer = new AxisAngleRotation3D(AxZ, -2.3 * Rad) };
                var bm = Group(w, Chain(new RotateTransform3D(ar.Boom), T(10.9, 1.4, z)));
                Part(bm, Geo.Box(1.1, .07, .07, .55, 0, 0), MYellow);
                // The outer segment's group is a child of the boom group at its tip, so it swings
                // with the boom as a two-link arm.
                Part(Group(bm, Chain(new RotateTransform3D(ar.Outer), T(1.1, 0, 0))), Geo.Box(.9, .06, .06, .45, 0, 0), MYellow);
                _arms.Add(ar);
            }
            // Tanker
            var shipG = Group(w, Chain(new RotateTransform3D(_shipRoll), _shipPos));
            Part(shipG, Geo.Box(1.5, .5, 6.0, 0, -.2, 0), MHullRed);
            Part(shipG, Geo.Box(1.5, .4, 6.0, 0, .25, 0), MHullDark);
            Part(shipG, Geo.Box(1.06, .9, 1.06, 0, 0, 0), MHullDark, RT(AxY, 45, 0, 0, 3.0));
            Part(shipG, Geo.Box(1.4, .04, 5.8, 0, .46, 0), MDark);
            Part(shipG, Geo.Cyl(.06, 5.0, 8, 0, 0, 0), MYellow, RT(AxX, 90, .3, .56, .2));
            Part(shipG, Geo.Box(1.3, .9, 1.0, 0, .95, -2.4), MWhite);
            Part(shipG, Geo.Box(1.6, .3, .6, 0, 1.55, -2.3), MWhite);
            Part(shipG, Geo.Cyl(.16, .55, 12, 0, 1.6, -2.8), MCoral);
            Part(shipG, Geo.Cyl(.025, .7, 6, 0, 2.05, -2.15), MDark);
            Part(shipG, Geo.Sphere(.06, 8, 6, 0, 2.43, -2.15, Math.PI), _whiteMat);
            // navigation lights: red and green
            Part(shipG, Geo.Box(.05, .1, .12, .78, .38, 2.3), _navRedMat);
            Part(shipG, Geo.Box(.05, .1, .12, -.78, .38, 2.3), _navGreenMat);
            // deck lights
            foreach (double z in new[] { -1.4, .2, 1.8 })
                Part(shipG, Geo.Sphere(.045, 6, 4, -.35, .53, z, Math.PI), _lampMat);
        }

        void BuildFloodlights()
        {
            var w = _opaque;
            // Each row is {x, z, aimX, aimZ}: a pole at (x, z) with a point light 45% of the way
            // toward the aim point. Example first row: light at (1.33, 2.3, -5.22).
            foreach (var f in new[] { new[] { 2.25, -6.3, .2, -3.9 }, new[] { -7.95, -6.5, -5.8, -4.4 }, new[] { 7.85, 1.55, 10.4, 2.6 } })
            {
                double x = f[0], z = f[1];
                Part(w, Geo.Cyl(.04, 2.8, 8, x, 1.4, z), MDark);
                Part(w, Geo.Box(.36, .12, .22, x, 2.86, z), MDark);
                Part(w, Geo.Box(.32, .04, .18, x, 2.79, z), _whiteMat);
                // Starts black; ApplyLights gives every light in _floods its colour from the night
                // level.
                var lt = new PointLight
                {
                    Position = new Point3D(x + (f[2] - x) * .45, 2.3, z + (f[3] - z) * .45),
                    Range = 7, ConstantAttenuation = 1, LinearAttenuation = .3, Color = Colors.Black
                };
                w.Children.Add(lt);
                _floods.Add(lt);
            }
        }

        /// <summary>
        /// s0 is the start distance along the 32-unit road loop, so trucks at 0 and 17 run about
        /// half a lap apart.
        /// </summary>
        void BuildTruck(double s0)
        {
            var tk = new Truck { Heading = new AxisAngleRotation3D(AxY, 0), Pos = new TranslateTransform3D(), S = s0 };
            // Heading turns the truck about its own origin before Pos moves it; Step sets both
            // from LoopPos.
            var g = Group(_opaque, Chain(new RotateTransform3D(tk.Heading), tk.Pos));
            Part(g, Geo.Box(1.7, .12, .42, 0, .2, 0), MDark);
            Part(g, Geo.Box(.42, .42, .44, .72, .45, 0), MBlue);
            foreach (double z in new[] { -.13, .13 })
            {
                Part(g, Geo.Box(.03, .07, .09, .945, .33, z), _whiteMat);
                Part(g, Geo.Box(.03, .06, .07, -.865, .30, z), _navRedMat);
            }
            // The tank is turned 90° about Z to lie along the truck's length.
            Part(g, Geo.Cyl(.22, 1.15, 14, 0, 0, 0), MWhite, RT(AxZ, 90, -.2, .5, 0));
            // One wheel mesh turned 90° about X so it rolls along X, reused for all six wheels.
            var wheel = Geo.Cyl(.11, .08, 10, 0, 0, 0);
            foreach (double x in new[] { .7, -.1, -.6 })
                foreach (double z in new[] { -.22, .22 })
                    Part(g, wheel, MDark, RT(AxX, 90, x, .11, z));
            _trucks.Add(tk);
        }
        #endregion

        #region Ocean
        /// <summary>
        /// Builds a flat grid of 25×41 = 1025 vertices row by row in z, and 24×40×2 = 1920
        /// triangles. UpdateWaves must walk the vertices in this same order.
        /// </summary>
        static MeshGeometry3D BuildWaveMesh()
        {
            var m = new MeshGeometry3D();
            var up = new Vector3D(0, 1, 0);
            for (int zi = 0; zi <= WaveNz; zi++)
                for (int xi = 0; xi <= WaveNx; xi++)
                    Geo.V(m, WaveX0 + (WaveX1 - WaveX0) * xi / WaveNx, WaveY,
                          WaveZ0 + (WaveZ1 - WaveZ0) * zi / WaveNz, up);
            int stride = WaveNx + 1;
            for (int zi = 0; zi < WaveNz; zi++)
                for (int xi = 0; xi < WaveNx; xi++)
                {
                    // q is a cell's near-left corner and qn the same corner one row further in z;
                    // the two triangles split the cell along its diagonal.
                    int q = zi * stride + xi;
                    int qn = (zi + 1) * stride + xi;
                    Geo.Tri(m, q, qn, qn + 1);
                    Geo.Tri(m, q, qn + 1, q + 1);
                }
            // Indices are frozen because the topology never changes; only positions and normals
            // are replaced each frame.
            m.TriangleIndices.Freeze();
            return m;
        }

        /// <summary>
        /// Height is WaveY plus two travelling sine waves, one along x and one along z, so the
        /// surface stays within WaveY ± .09.
        /// </summary>
        void UpdateWaves()
        {
            int n = (WaveNx + 1) * (WaveNz + 1);
            var pts = new Point3D[n];
            var nrm = new Vector3D[n];
            int i = 0;
            for (int zi = 0; zi <= WaveNz; zi++)
            {
                double z = WaveZ0 + (WaveZ1 - WaveZ0) * zi / WaveNz;
                for (int xi = 0; xi <= WaveNx; xi++)
                {
                    double x = WaveX0 + (WaveX1 - WaveX0) * xi / WaveNx;
                    double y = WaveY + .05 * Math.Sin(1.3 * x + 1.4 * _t) + .04 * Math.Sin(.9 * z - 1.1 * _t);
                    // dx and dz are the partial derivatives of the height, used for the normal
                    // below.
                    double dx = .05 * 1.3 * Math.Cos(1.3 * x + 1.4 * _t);
                    double dz = .04 * .9 * Math.Cos(.9 * z - 1.1 * _t);
                    pts[i] = new Point3D(x, y, z);
                    // normal of y = f(x,z): (-df/dx, 1, -df/dz)
                    var nn = new Vector3D(-dx, 1, -dz); nn.Normalize(); nrm[i] = nn;
                    i++;
                }
            }
            // Frozen new collections replace the mesh's positions and normals whole on each call.
            var p = new Point3DCollection(pts); p.Freeze();
            var nc = new Vector3DCollection(nrm); nc.Freeze();
            _wave.Positions = p;
            _wave.Normals = nc;
        }
        #endregion

        #region Zones
        /// <summary>
        /// Registers the hoverable, clickable zones: each gets a ground-standing box for ray
        /// picking, a matching mesh for highlight and alarm overlays, and a metric evaluated only
        /// when the tooltip is filled, so it reads live state. Example OilField: box x -12 to -9, z
        /// -6.5 to 3.5, height 2.
        /// </summary>
        void BuildZones()
        {
            Action<string, string, string, double, double, double, double, double, Func<string>> Z =
                (id, en, pt, x, z, w, d, h, metric) => _zones.Add(new Zone
                {
                    Id = id, En = en, Pt = pt, Box = new Rect3D(x - w / 2, 0, z - d / 2, w, h, d),
                    Mesh = Geo.Box(w, h, d, x, h / 2, z), Metric = metric
                });
            // Zone Ids are what alarm tokens are matched against and what ZoneSelected reports.
            Z("OilField", "Oil field", "Campo de petróleo", -10.5, -1.5, 3, 10, 2, () => Math.Round(_oil) + " bbl/d");
            Z("Refinery", "Refinery", "Refinaria", -6.0, -4.6, 4.6, 3.4, 4.5, () => "Flare " + (_flareOn ? L("on", "aceso") : L("off", "apagado")));
            // The reactor reading drifts between 506 and 518 °C with the scene clock.
            Z("CrackingUnit", "Cracking unit", "Unidade de craqueamento", -5.2, 1.6, 4.0, 3.0, 4.0, () => L("Reactor ", "Reator ") + Math.Round(512 + 6 * Math.Sin(_t * .7)) + " °C");
            // Lists every tank's level in _tanks order, e.g. "75% · 45% · 80% · 30%".
            Z("TankFarm", "Tank farm", "Parque de tanques", -.03, -3.85, 5.0, 4.2, 1.8, () => string.Join(" · ", _tanks.Select(t => Math.Round(t.Lv * 100) + "%")));
            Z("LpgSpheres", "LPG spheres", "Esferas de GLP", -.45, 1.8, 3.4, 1.8, 2.0, () => L("Pressure ", "Pressão ") + (12.4 + .3 * Math.Sin(_t * .4)).ToString("0.0") + " bar");
            Z("WindFarm", "Wind farm", "Parque eólico", -1.4, -7.2, 8.0, 1.4, 6.0, () => _windMW.ToString("0.0") + " MW total");
            Z("SolarPlant", "Solar plant", "Usina solar", 5.9, -5.7, 3.6, 2.8, 1.2, () => _solarMW.ToString("0.0") + " MW");
            Z("OperationsCenter", "Operations center", "Centro de operações", 5.1, 1.4, 2.8, 3.2, 5.0, () => L("Main display", "Display principal"));
            Z("FuelStation", "Fuel station and dispatch", "Posto e expedição", -1.2, 6.0, 4.6, 2.4, 1.8, () => L("2 trucks on route", "2 caminhões na rota"));
            Z("MarineTerminal", "Marine terminal", "Terminal marítimo", 11.2, 2.5, 4.8, 7.6, 2.4, () => L("Tanker ", "Navio ") + Math.Round(_load * 100) + "%");
            Z("OffshoreWind", "Offshore wind", "Eólica offshore", 14.8, -1.5, 3.6, 13.0, 6.0, () => L("4 offshore turbines", "4 turbinas no mar"));
        }
        #endregion
    }
}
