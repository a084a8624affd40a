/*
 * Defines the scene control's constants, shared materials, scene objects, per-part state records
 * and simulation fields. The constructor builds the visual tree (gradient background, viewport,
 * overlay canvas with tooltip), builds the scene, runs a zero-length Step and places the camera,
 * then wires mouse, size and load events. Bindable properties raise PropertyChanged through Set;
 * several output setters also write back into the simulation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Effects;

namespace T.Portable.Controls
{
    internal sealed partial class HubSceneWpf : UserControl, INotifyPropertyChanged, IHubScene
    {
        /// <summary>
        /// Degrees per radian; radians are multiplied by it for WPF rotation angles, which are in
        /// degrees.
        /// </summary>
        const double Rad = 180.0 / Math.PI;
        static readonly Vector3D AxX = new Vector3D(1, 0, 0), AxY = new Vector3D(0, 1, 0), AxZ = new Vector3D(0, 0, 1);

        /// <summary>
        /// Static, so every instance shares these material objects.
        /// </summary>
        static readonly Material MGround = Geo.Mat(0xE6E4DC, 0);
        static readonly Material MRoad = Geo.Mat(0xC4C1B6, 0);
        static readonly Material MWhite = Geo.Mat(0xF1EFE8, .25);
        static readonly Material MSteel = Geo.Mat(0xB4B2A9, .45);
        static readonly Material MDark = Geo.Mat(0x5F5E5A, .2);
        static readonly Material MPipe = Geo.Mat(0x888780, .45);
        static readonly Material MSoil1 = Geo.Mat(0xC9B79C, 0);
        static readonly Material MSoil2 = Geo.Mat(0xA8A29A, 0);
        static readonly Material MSoil3 = Geo.Mat(0x8C8579, 0);
        static readonly Material MSand = Geo.Mat(0xD9CBA8, 0);
        static readonly Material MWaterBody = Geo.Mat(0x85B7EB, .1, 71);
        static readonly Material MWave = Geo.Mat(0x85B7EB, .25, 150);
        static readonly Material MPumpjack = Geo.Mat(0x3B6D11, .3);
        static readonly Material MYellow = Geo.Mat(0xEFB027, .3);
        static readonly Material MSolar = Geo.Mat(0x0C447C, .6);
        static readonly Material MColumn = Geo.Mat(0xE6E4DC, .4);
        static readonly Material MBrick = Geo.Mat(0x993C1D, .2);
        static readonly Material MShell = Geo.Mat(0xF1EFE8, .3, 77);
        static readonly Material MCrude = Geo.Mat(0x444441, .2);
        static readonly Material MProduct = Geo.Mat(0xBA7517, .2);
        static readonly Material MCoral = Geo.Mat(0xD85A30, .2);
        static readonly Material MBlue = Geo.Mat(0x185FA5, .3);
        static readonly Material MHullRed = Geo.Mat(0xA32D2D, .2);
        static readonly Material MHullDark = Geo.Mat(0x2C2C2A, .2);
        static readonly Material MFlame = Geo.Glow(0xEF9F27, 225);
        static readonly Material MHighlight = Geo.Mat(0x1D9E75, 0, 40);
        static readonly Material MAlarm = Geo.Mat(0xE24B4A, 0, 140);

        // Ocean grid
        const int WaveNx = 24, WaveNz = 40;
        const double WaveX0 = 8, WaveX1 = 17, WaveZ0 = -8, WaveZ1 = 8, WaveY = -.15;

        // Truck loop
        const double Perimeter = 32;
        static readonly Point[] Loop = { new Point(-8.3, -1), new Point(2.7, -1), new Point(2.7, 4), new Point(-8.3, 4) };
        static readonly double[] Segs = { 11, 5, 11, 5 };

        readonly Grid _root;
        readonly Viewport3D _vp;
        readonly Canvas _overlay;
        readonly Border _tip;
        readonly TextBlock _tipTitle, _tipValue;
        readonly OrthographicCamera _cam = new OrthographicCamera { NearPlaneDistance = 0.1, FarPlaneDistance = 300 };
        readonly Model3DGroup _opaque = new Model3DGroup(), _transp = new Model3DGroup();
        readonly AmbientLight _amb = new AmbientLight();
        readonly DirectionalLight _sun = new DirectionalLight(), _fill = new DirectionalLight();
        readonly PointLight _flareLight = new PointLight { Position = new Point3D(-11, 6, -7.3), Range = 9, ConstantAttenuation = 1, LinearAttenuation = 0.45 };
        /// <summary>
        /// Emissive brushes start black; the materials made in BuildScene share them, so
        /// recolouring one brush relights every part using it.
        /// </summary>
        readonly SolidColorBrush _lampEm = new SolidColorBrush(Colors.Black);
        readonly SolidColorBrush _glassEm = new SolidColorBrush(Colors.Black);
        readonly SolidColorBrush _aviationEm = new SolidColorBrush(Colors.Black);
        readonly SolidColorBrush _navRedEm = new SolidColorBrush(Colors.Black);
        readonly SolidColorBrush _navGreenEm = new SolidColorBrush(Colors.Black);
        readonly SolidColorBrush _whiteEm = new SolidColorBrush(Colors.Black);
        /// <summary>
        /// Background stops that UpdateDayNight blends toward night colours.
        /// </summary>
        readonly GradientStop _bgTop = new GradientStop(Geo.C(0xF3F5F7), 0),
                              _bgBottom = new GradientStop(Geo.C(0xD2D8DE), 1);
        Material _lampMat, _glassMat, _aviationMat, _navRedMat, _navGreenMat, _whiteMat;
        /// <summary>
        /// Last applied beacon and alarm-pulse states, so Step writes materials only when they
        /// flip.
        /// </summary>
        bool _avOn, _alarmOn;
        readonly List<PointLight> _floods = new List<PointLight>();
        readonly Model3DGroup _offshore = new Model3DGroup();
        readonly List<GeometryModel3D> _alarmModels = new List<GeometryModel3D>();
        readonly HashSet<string> _alarms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        HubInputs _in = new HubInputs();
        /// <summary>
        /// -1 lies outside the 0–1 light range, so the first ApplyLights always applies.
        /// </summary>
        double _light = -1;
        string _alarmKey = "";

        // Animated state
        readonly List<AxisAngleRotation3D> _rotors = new List<AxisAngleRotation3D>();
        readonly List<double> _rotorAng = new List<double>();
        /// <summary>
        /// Must equal the number of turbines built onshore; it sizes wind output while offshore is
        /// hidden.
        /// </summary>
        const int OnshoreRotors = 3;
        readonly List<AxisAngleRotation3D> _trackers = new List<AxisAngleRotation3D>();
        readonly List<Pumpjack> _pjs = new List<Pumpjack>();
        /// <summary>
        /// Ph is added in radians to the shared pump angle.
        /// </summary>
        sealed class Pumpjack
        {
            public AxisAngleRotation3D Beam, Crank;
            public TranslateTransform3D Rod;
            public double Ph;
        }
        readonly List<Tank> _tanks = new List<Tank>();
        /// <summary>
        /// Lv is the fill fraction, nominally 0–1; Step sets Liq's Y scale and Roof's height from
        /// it.
        /// </summary>
        sealed class Tank
        {
            public ScaleTransform3D Liq;
            public TranslateTransform3D Roof;
            public double Lv;
        }
        readonly List<Arm> _arms = new List<Arm>();
        /// <summary>
        /// Extension runs from 0 (stowed) to 1 (connected); Step derives both joint angles from it.
        /// </summary>
        sealed class Arm
        {
            public AxisAngleRotation3D Boom, Outer;
            public double Extension;
        }
        readonly List<Truck> _trucks = new List<Truck>();
        /// <summary>
        /// S is the distance travelled along the road loop, unwrapped; LoopPos wraps it.
        /// </summary>
        sealed class Truck
        {
            public AxisAngleRotation3D Heading;
            public TranslateTransform3D Pos;
            public double S;
        }
        MeshGeometry3D _wave;
        /// <summary>
        /// A fixed seed gives the same flare flicker sequence on every run.
        /// </summary>
        readonly Random _rnd = new Random(7);
        readonly ScaleTransform3D _flameScale = new ScaleTransform3D(1, 1, 1);
        readonly TranslateTransform3D _shipPos = new TranslateTransform3D(12.4, 0, 2.5);
        readonly AxisAngleRotation3D _shipRoll = new AxisAngleRotation3D(AxZ, 0);
        readonly List<Zone> _zones = new List<Zone>();
        sealed class Zone
        {
            public string Id, En, Pt;
            public Rect3D Box;
            public MeshGeometry3D Mesh;
            public Func<string> Metric;
        }
        GeometryModel3D _highlight;

        // Simulation
        double _load = 0.1, _fullT, _t, _lastHr = -1;
        double _pjAng;
        double _pubT, _tipT;

        bool _drag;
        Point _last, _down;
        /// <summary>
        /// Orbit angles in radians and zoom factor used by ApplyCamera.
        /// </summary>
        double _theta = Math.PI / 4, _phi = 0.955, _zoom = 1;
        const double ViewHeight = 26, CamDist = 60;
        readonly Point3D _target = new Point3D(1.5, 0, -0.5);
        int _hover = -1;
        TimeSpan _lastRender = TimeSpan.Zero;
        bool _subscribed;

        // Inputs
        double _windSpeed = 9, _hour = 10, _wellRate = 100;
        bool _shipLoading = true, _flareOn = true, _autoRotate, _pt;
        double _night;

        // Outputs
        double _windOut, _solarOut, _oilOut, _shipOut = 10, _t1, _t2, _t3, _t4;
        double _windMW, _solarMW, _oil;
        string _selected = "";

        /// <summary>
        /// Viewport and overlay are not hit-testable, so mouse events land on _root, which its
        /// gradient background makes hit-testable everywhere. Step(0) sets lights, tanks and ship
        /// before the first render; the Rendering hook is attached only while loaded.
        /// </summary>
        public HubSceneWpf()
        {
            MinWidth = MinHeight = 10;
            _root = new Grid { ClipToBounds = true, Background = new LinearGradientBrush(new GradientStopCollection { _bgTop, _bgBottom }, 90) };
            _vp = new Viewport3D { Camera = _cam, IsHitTestVisible = false, ClipToBounds = true };
            _overlay = new Canvas { IsHitTestVisible = false };
            _tipTitle = new TextBlock { FontWeight = FontWeights.SemiBold, FontSize = 12, Foreground = new SolidColorBrush(Geo.C(0x2C2C2A)) };
            _tipValue = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(Geo.C(0x5F5E5A)) };
            _tip = new Border
            {
                Child = new StackPanel { Children = { _tipTitle, _tipValue } },
                Background = new SolidColorBrush(Color.FromArgb(240, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Geo.C(0xB4B2A9)), BorderThickness = new Thickness(.5),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6, 10, 6), Visibility = Visibility.Collapsed
            };
            _overlay.Children.Add(_tip);
            _root.Children.Add(_vp);
            _root.Children.Add(_overlay);
            Content = _root;
            BuildScene();
            Step(0);
            ApplyCamera();
            _root.MouseLeftButtonDown += OnMouseDown;
            _root.MouseLeftButtonUp += OnMouseUp;
            _root.MouseMove += OnMouseMove;
            _root.MouseLeave += (s, e) => SetHover(-1, default(Point));
            _root.MouseWheel += OnMouseWheel;
            SizeChanged += (s, e) => ApplyCamera();
            Loaded += (s, e) => Subscribe(true);
            Unloaded += (s, e) => Subscribe(false);
        }

        #region Inputs / outputs
        public double WindSpeed { get { return _windSpeed; } set { Set(ref _windSpeed, value); } }
        public double HourOfDay { get { return _hour; } set { Set(ref _hour, value); } }
        public double WellRate { get { return _wellRate; } set { Set(ref _wellRate, value); } }
        public bool ShipLoading { get { return _shipLoading; } set { Set(ref _shipLoading, value); } }
        public bool FlareOn { get { return _flareOn; } set { Set(ref _flareOn, value); } }
        public bool AutoRotate { get { return _autoRotate; } set { Set(ref _autoRotate, value); } }
        public bool PortugueseLabels { get { return _pt; } set { Set(ref _pt, value); } }
        public double WindPowerMW { get { return _windOut; } set { Set(ref _windOut, value); } }
        public double SolarPowerMW { get { return _solarOut; } set { Set(ref _solarOut, value); } }
        public double OilRateBpd { get { return _oilOut; } set { Set(ref _oilOut, value); } }
        /// <summary>
        /// Writing from outside moves the ship's load (clamped 0–100%); Step sets _shipOut directly
        /// so its own publishing does not feed back.
        /// </summary>
        public double ShipLoadPercent { get { return _shipOut; } set { _load = Clamp(value / 100, 0, 1); Set(ref _shipOut, value); } }
        /// <summary>
        /// Tank setters also move the simulated level; see SetTank for the clamp.
        /// </summary>
        public double Tank1Level { get { return _t1; } set { SetTank(0, value); Set(ref _t1, value); } }
        public double Tank2Level { get { return _t2; } set { SetTank(1, value); Set(ref _t2, value); } }
        public double Tank3Level { get { return _t3; } set { SetTank(2, value); Set(ref _t3, value); } }
        public double Tank4Level { get { return _t4; } set { SetTank(3, value); Set(ref _t4, value); } }
        public string SelectedZone { get { return _selected; } set { Set(ref _selected, value ?? ""); } }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only when the value differs; the name defaults to the calling
        /// property, and Step passes names explicitly when it sets fields directly.
        /// </summary>
        void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (Equals(field, value)) return;
            field = value;
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Percent is turned into a fraction held within 1%–99% (150 becomes .99); indices past the
        /// built tanks are ignored.
        /// </summary>
        void SetTank(int i, double pct) { if (i < _tanks.Count) _tanks[i].Lv = Clamp(pct / 100, .01, .99); }

        static double Clamp(double v, double a, double b) { return Math.Max(a, Math.Min(b, v)); }
        string L(string en, string pt) { return _pt ? pt : en; }
        #endregion
    }
}
