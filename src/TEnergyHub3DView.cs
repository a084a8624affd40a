/* ------------------------------------------------------------------------
 * CONTROLE:  TEnergyHub3DView  () | Extends: System.Windows.Controls.UserControl
 * ------------------------------------------------------------------------ */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

using T.Toolkit;
using T.Toolkit.Wpf;

namespace T.Portable.Controls
{
    // ---------------------------------------------------------------
    // Control: TEnergyHub3DView (WPF)
    // ---------------------------------------------------------------
    public class TEnergyHub3DView : UserControl, IPortableControl, IDisposable, INotifyPropertyChanged, IHTML5ControlDependencies
    {
        //  CONTROL's   PROPERTIES   AND   EVENTS
        // ---------------------------------------
        readonly IHubScene _scene;
        /// <summary>
        /// Hosts a 3D energy-hub scene (an IHubScene built as HubSceneWpf) as this control's
        /// content and keeps it fed with inputs. Each input link holds either a constant, which
        /// ApplyStatic copies straight into a working field, or a tag expression, which
        /// StartRuntime turns into an ObjectReference and HandleTagEvent re-reads on change. Both
        /// paths end in PushInputs, which hands the scene a fresh HubInputs snapshot. Going the
        /// other way, OnSceneOutputs and OnSceneZone write the scene's outputs to the configured
        /// tags, but only after StartRuntime has set _runtime and until Dispose clears it. The
        /// Links table lets the designer's label, token, clipboard and save protocols walk every
        /// link string uniformly.
        /// </summary>
        double _lightsMode; bool _autoRotate;

        /// <summary>
        /// PropertyChanged is raised only through NotifyDesignPropertyChanged, so runtime code
        /// never sees it fire.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        // raises PropertyChanged only while the designer is active
        public void NotifyDesignPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // Outside design mode the call does nothing, so the property setters cost no event
            // traffic at runtime.
            if (WK.IsDesignMode)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // ---------------------------------------------------------------
        // Constructor: TEnergyHub3DView
        // ---------------------------------------------------------------
        public TEnergyHub3DView()
        {
            MinWidth = MinHeight = 40;                                 // avoids the control collapsing in the IDE grid
            // The scene is created once here and held in a readonly field, so it lives exactly as
            // long as this control.
            _scene = new HubSceneWpf();
            // The handlers are attached before the first PushInputs, so outputs raised by that
            // first push already reach OnSceneOutputs, which drops them until _runtime is set.
            _scene.OutputsChanged += OnSceneOutputs;
            _scene.ZoneSelected += OnSceneZone;
            Content = _scene.View;                                     // the scene exposes .View (the FrameworkElement on WPF)
            // Sends the field defaults (wind 9, hour 10, well rate 100, the flags true) so the
            // scene draws something before any link is applied.
            PushInputs();
        }

        // ---------------------------------------------------------------------------
        // Causes the data processing associated with the control
        // (eg StartRuntime) to be performed only once (Not reentrant).
        // ---------------------------------------------------------------------------
        bool endInitAlreadyRun = false;
        /// <summary>
        /// EndInit() Causes the data processing associated with the control (eg StartRuntime) to be performed only once.
        /// </summary>
        public override void EndInit()
        {
            // The base EndInit runs on every call; only WK.EndInit below is guarded by the flag.
            base.EndInit();

            if (endInitAlreadyRun) return;

            endInitAlreadyRun = true;
            WK.EndInit(this);
        }

        // ---------------------------------------------------------------
        // Main control properties
        // ---------------------------------------------------------------
        #region Propriedades e eventos do Controle

        //  DESIGN-TIME VALUES   +   optional LINKS to runtime tags
        // ----------------------------------------------------------------------
        public override bool ShouldSerializeContent() { return false; }

        /// <summary>EditInfo to be used by the designer to edit NumberOrObject type properties</summary>
        public EditInfo NumberOrObjectField { get { return EditInfo.FactoryNumberOrObject; } }

        /// <summary>EditInfo to be used by the designer to edit Expression type properties</summary>
        public EditInfo ExpressionField { get { return EditInfo.FactoryExpression; } }

        /// <summary>EditInfo to be used by the designer to edit Object type properties</summary>
        public EditInfo ObjectField { get { return EditInfo.FactoryObject; } }

        /// <summary>EditInfo to be used by the designer to edit ObjectOrString type properties</summary>
        public EditInfo ObjectOrStringField { get { return EditInfo.FactoryObjectOrString; } }

        /// <summary>
        /// Working values that the scene actually receives; their defaults match the default link
        /// strings below, so design and runtime start from the same picture.
        /// </summary>
        double _wind = 9, _hour = 10, _wellRate = 100;
        bool _shipLoading = true, _flare = true, _turbinesRunning = true, _trucksRunning = true, _showOffshore = true;
        /// <summary>
        /// A comma-free raw string handed to the scene as AlarmZones; empty means no zone is in
        /// alarm.
        /// </summary>
        string _alarmZones = "";

        string _windSpeedLink = "9";
        /// <summary>
        /// Each link setter skips equal values, notifies the designer, then calls ApplyStatic, so
        /// typing a constant like "12" into WindSpeedLink updates the scene at once while a tag
        /// expression leaves the working value unchanged.
        /// </summary>
        [System.ComponentModel.DefaultValue("9")] public string WindSpeedLink { get { return _windSpeedLink; } set { if (_windSpeedLink == value) return; _windSpeedLink = value; NotifyDesignPropertyChanged(); ApplyStatic(); } }
        string _hourOfDayLink = "10";
        [System.ComponentModel.DefaultValue("10")] public string HourOfDayLink { get { return _hourOfDayLink; } set { if (_hourOfDayLink == value) return; _hourOfDayLink = value; NotifyDesignPropertyChanged(); ApplyStatic(); } }
        string _wellRateLink = "100";
        [System.ComponentModel.DefaultValue("100")] public string WellRateLink { get { return _wellRateLink; } set { if (_wellRateLink == value) return; _wellRateLink = value; NotifyDesignPropertyChanged(); ApplyStatic(); } }
        string _shipLoadingLink = "1";
        [System.ComponentModel.DefaultValue("1")] public string ShipLoadingLink { get { return _shipLoadingLink; } set { if (_shipLoadingLink == value) return; _shipLoadingLink = value; NotifyDesignPropertyChanged(); ApplyStatic(); } }
        string _flareOnLink = "1";
        [System.ComponentModel.DefaultValue("1")] public string FlareOnLink { get { return _flareOnLink; } set { if (_flareOnLink == value) return; _flareOnLink = value; NotifyDesignPropertyChanged(); ApplyStatic(); } }
        string _autoRotateLink = "0";
        [System.ComponentModel.DefaultValue("0")] public string AutoRotateLink { get { return _autoRotateLink; } set { if (_autoRotateLink == value) return; _autoRotateLink = value; NotifyDesignPropertyChanged(); ApplyStatic(); } }
        string _lightsModeLink = "0";
        [System.ComponentModel.DefaultValue("0")] public string LightsModeLink { get { return _lightsModeLink; } set { if (_lightsModeLink == value) return; _lightsModeLink = value; NotifyDesignPropertyChanged(); ApplyStatic(); } }
        string _turbinesRunningLink = "1";
        [System.ComponentModel.DefaultValue("1")] public string TurbinesRunningLink { get { return _turbinesRunningLink; } set { if (_turbinesRunningLink == value) return; _turbinesRunningLink = value; NotifyDesignPropertyChanged(); ApplyStatic(); } }
        string _trucksRunningLink = "1";
        [System.ComponentModel.DefaultValue("1")] public string TrucksRunningLink { get { return _trucksRunningLink; } set { if (_trucksRunningLink == value) return; _trucksRunningLink = value; NotifyDesignPropertyChanged(); ApplyStatic(); } }
        string _showOffshoreLink = "1";
        [System.ComponentModel.DefaultValue("1")] public string ShowOffshoreLink { get { return _showOffshoreLink; } set { if (_showOffshoreLink == value) return; _showOffshoreLink = value; NotifyDesignPropertyChanged(); ApplyStatic(); } }
        string _alarmZoneLink = "";
        /// <summary>
        /// Unlike the other link setters, this one turns null into "", which lets ApplyStatic treat
        /// a cleared box as "no alarm".
        /// </summary>
        [System.ComponentModel.DefaultValue("")] public string AlarmZoneLink { get { return _alarmZoneLink; } set { if (_alarmZoneLink == value) return; _alarmZoneLink = value ?? ""; NotifyDesignPropertyChanged(); ApplyStatic(); } }

        // design-time display options (NOT linkable)
        bool _portugueseLabels = false;
        /// <summary>
        /// A display option that is not a link, so it goes straight to PushInputs and skips
        /// ApplyStatic.
        /// </summary>
        [System.ComponentModel.DefaultValue(false)] public bool PortugueseLabels { get { return _portugueseLabels; } set { if (_portugueseLabels == value) return; _portugueseLabels = value; NotifyDesignPropertyChanged(); PushInputs(); } }

        // runtime OUTPUT targets (empty = not reported)
        string _windPowerTag = "", _solarPowerTag = "", _oilRateTag = "", _shipLoadTag = "", _tank1Tag = "", _tank2Tag = "", _tank3Tag = "", _tank4Tag = "", _selectedZoneTag = "";
        /// <summary>
        /// Output tag setters neither compare nor push; the strings are read only once, when
        /// StartRuntime builds the output references.
        /// </summary>
        [System.ComponentModel.DefaultValue("")] public string WindPowerTag { get { return _windPowerTag; } set { _windPowerTag = value ?? ""; NotifyDesignPropertyChanged(); } }
        [System.ComponentModel.DefaultValue("")] public string SolarPowerTag { get { return _solarPowerTag; } set { _solarPowerTag = value ?? ""; NotifyDesignPropertyChanged(); } }
        [System.ComponentModel.DefaultValue("")] public string OilRateTag { get { return _oilRateTag; } set { _oilRateTag = value ?? ""; NotifyDesignPropertyChanged(); } }
        [System.ComponentModel.DefaultValue("")] public string ShipLoadTag { get { return _shipLoadTag; } set { _shipLoadTag = value ?? ""; NotifyDesignPropertyChanged(); } }
        [System.ComponentModel.DefaultValue("")] public string Tank1Tag { get { return _tank1Tag; } set { _tank1Tag = value ?? ""; NotifyDesignPropertyChanged(); } }
        [System.ComponentModel.DefaultValue("")] public string Tank2Tag { get { return _tank2Tag; } set { _tank2Tag = value ?? ""; NotifyDesignPropertyChanged(); } }
        [System.ComponentModel.DefaultValue("")] public string Tank3Tag { get { return _tank3Tag; } set { _tank3Tag = value ?? ""; NotifyDesignPropertyChanged(); } }
        [System.ComponentModel.DefaultValue("")] public string Tank4Tag { get { return _tank4Tag; } set { _tank4Tag = value ?? ""; NotifyDesignPropertyChanged(); } }
        [System.ComponentModel.DefaultValue("")] public string SelectedZoneTag { get { return _selectedZoneTag; } set { _selectedZoneTag = value ?? ""; NotifyDesignPropertyChanged(); } }

        // all link properties, for the designer token/label protocols
        Link[] Links
        {
            // A new array with new closures is built on every read, and each Set writes the
            // backing field directly, bypassing the property setters, so no notification or
            // ApplyStatic happens through it.
            get
            {
                // The Type marks how the designer treats each string: inputs are String, AlarmZone
                // is an Expression, and the output targets are Object names.
                return new[] {
                    new Link{ Name="WindSpeed", Type=eFieldTypeTk.String, Get=()=>_windSpeedLink, Set=(v)=>_windSpeedLink=v },
                    new Link{ Name="HourOfDay", Type=eFieldTypeTk.String, Get=()=>_hourOfDayLink, Set=(v)=>_hourOfDayLink=v },
                    new Link{ Name="WellRate", Type=eFieldTypeTk.String, Get=()=>_wellRateLink, Set=(v)=>_wellRateLink=v },
                    new Link{ Name="ShipLoading", Type=eFieldTypeTk.String, Get=()=>_shipLoadingLink, Set=(v)=>_shipLoadingLink=v },
                    new Link{ Name="FlareOn", Type=eFieldTypeTk.String, Get=()=>_flareOnLink, Set=(v)=>_flareOnLink=v },
                    new Link{ Name="AutoRotate", Type=eFieldTypeTk.String, Get=()=>_autoRotateLink, Set=(v)=>_autoRotateLink=v },
                    new Link{ Name="LightsMode", Type=eFieldTypeTk.String, Get=()=>_lightsModeLink, Set=(v)=>_lightsModeLink=v },
                    new Link{ Name="TurbinesRunning", Type=eFieldTypeTk.String, Get=()=>_turbinesRunningLink, Set=(v)=>_turbinesRunningLink=v },
                    new Link{ Name="TrucksRunning", Type=eFieldTypeTk.String, Get=()=>_trucksRunningLink, Set=(v)=>_trucksRunningLink=v },
                    new Link{ Name="ShowOffshore", Type=eFieldTypeTk.String, Get=()=>_showOffshoreLink, Set=(v)=>_showOffshoreLink=v },
                    new Link{ Name="AlarmZone", Type=eFieldTypeTk.Expression, Get=()=>_alarmZoneLink, Set=(v)=>_alarmZoneLink=v ?? "" },
                    new Link{ Name="WindPowerTag", Type=eFieldTypeTk.Object, Get=()=>_windPowerTag, Set=(v)=>_windPowerTag=v ?? "" },
                    new Link{ Name="SolarPowerTag", Type=eFieldTypeTk.Object, Get=()=>_solarPowerTag, Set=(v)=>_solarPowerTag=v ?? "" },
                    new Link{ Name="OilRateTag", Type=eFieldTypeTk.Object, Get=()=>_oilRateTag, Set=(v)=>_oilRateTag=v ?? "" },
                    new Link{ Name="ShipLoadTag", Type=eFieldTypeTk.Object, Get=()=>_shipLoadTag, Set=(v)=>_shipLoadTag=v ?? "" },
                    new Link{ Name="Tank1Tag", Type=eFieldTypeTk.Object, Get=()=>_tank1Tag, Set=(v)=>_tank1Tag=v ?? "" },
                    new Link{ Name="Tank2Tag", Type=eFieldTypeTk.Object, Get=()=>_tank2Tag, Set=(v)=>_tank2Tag=v ?? "" },
                    new Link{ Name="Tank3Tag", Type=eFieldTypeTk.Object, Get=()=>_tank3Tag, Set=(v)=>_tank3Tag=v ?? "" },
                    new Link{ Name="Tank4Tag", Type=eFieldTypeTk.Object, Get=()=>_tank4Tag, Set=(v)=>_tank4Tag=v ?? "" },
                    new Link{ Name="SelectedZoneTag", Type=eFieldTypeTk.Object, Get=()=>_selectedZoneTag, Set=(v)=>_selectedZoneTag=v ?? "" },
                };
            }
        }

        // A link value is "static" when it is not a tag expression (design-time / constant input).
        static bool IsStaticValue(string value)
        {
            // Null or empty counts as not static, so ApplyStatic leaves the working value alone
            // for it.
            if (string.IsNullOrEmpty(value)) return false;
            // Any marker of a live reference makes the value non-static: "12.5" is static, while
            // "@x", "Tag.Wind", "Server.A" or "{a}" are not; a lone "{" without "}" still counts
            // as static.
            return !(value.Contains("@") || (value.Contains("{") && value.Contains("}")) || value.Contains("Tag.") || value.Contains("Server.") || value.Contains("Client."));
        }
        /// <summary>
        /// Parsing uses the invariant culture, so "1.5" means one and a half regardless of the
        /// machine locale; surrounding spaces are trimmed first.
        /// </summary>
        static bool TryNumber(string s, out double d) { return double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d); }
        static bool ToBool(object o)
        {
            // Text is tried as a boolean first, then as a number, where any non-zero value is
            // true: "True" and "2" give true, while "0", "abc" and null (which converts to "")
            // give false.
            if (o is bool) return (bool)o;
            string s = Convert.ToString(o, CultureInfo.InvariantCulture)?.Trim() ?? "";
            bool b; if (bool.TryParse(s, out b)) return b;
            double d; return TryNumber(s, out d) && d != 0;
        }
        static double ToDouble(object o, double fallback)
        {
            // The fallback lets callers keep their previous value when a tag returns null or an
            // unparsable value, instead of dropping to zero.
            if (o == null) return fallback;
            if (o is double) return (double)o;
            try { return Convert.ToDouble(o, CultureInfo.InvariantCulture); }
            catch { double d; return TryNumber(Convert.ToString(o, CultureInfo.InvariantCulture), out d) ? d : fallback; }
        }

        // apply the static (constant) values straight into the working fields
        void ApplyStatic()
        {
            // Numeric links change their field only when the constant parses, so a static "abc"
            // keeps the old value; boolean links always assign, so a static "abc" becomes false.
            double d;
            if (IsStaticValue(_windSpeedLink) && TryNumber(_windSpeedLink, out d)) _wind = d;
            if (IsStaticValue(_hourOfDayLink) && TryNumber(_hourOfDayLink, out d)) _hour = d;
            if (IsStaticValue(_wellRateLink) && TryNumber(_wellRateLink, out d)) _wellRate = d;
            if (IsStaticValue(_shipLoadingLink)) _shipLoading = ToBool(_shipLoadingLink);
            if (IsStaticValue(_flareOnLink)) _flare = ToBool(_flareOnLink);
            if (IsStaticValue(_autoRotateLink)) _autoRotate = ToBool(_autoRotateLink);
            // The lights mode is stored as a double here and only rounded to an int in PushInputs.
            if (IsStaticValue(_lightsModeLink) && TryNumber(_lightsModeLink, out d)) _lightsMode = d;
            if (IsStaticValue(_turbinesRunningLink)) _turbinesRunning = ToBool(_turbinesRunningLink);
            if (IsStaticValue(_trucksRunningLink)) _trucksRunning = ToBool(_trucksRunningLink);
            if (IsStaticValue(_showOffshoreLink)) _showOffshore = ToBool(_showOffshoreLink);
            // the empty textbox is NOT a tag expression - so the alarm is honoured straight from the link.
            if (string.IsNullOrWhiteSpace(_alarmZoneLink) || IsStaticValue(_alarmZoneLink))
                _alarmZones = (_alarmZoneLink ?? "").Trim('"', ' ');
            // Ends in a push, so every setter that calls ApplyStatic refreshes the scene
            // immediately, at design time as well as runtime.
            PushInputs();
        }

        /// <summary>
        /// Builds a fresh snapshot on each call rather than changing one the scene already holds.
        /// </summary>
        void PushInputs()
        {
            // Without a scene there is nothing to update, so the call returns quietly.
            if (_scene == null) return;
            // LightsMode uses Math.Round with its default banker's rounding: 1.6 gives 2, and 2.5
            // also gives 2.
            _scene.SetInputs(new HubInputs
            {
                Wind = _wind, Hour = _hour, WellRate = _wellRate, ShipLoading = _shipLoading, Flare = _flare,
                AutoRotate = _autoRotate, Portuguese = _portugueseLabels, TurbinesRunning = _turbinesRunning,
                TrucksRunning = _trucksRunning, ShowOffshore = _showOffshore, LightsMode = (int)Math.Round(_lightsMode), AlarmZones = _alarmZones ?? ""
            });
        }

        //  Runtime engine  (event-driven; only exists while a link is set)
        // ----------------------------------------------------------------
        // ObjectReferences for the input links (how values are READ).
        ObjectReference _windRun, _hourRun, _wellRun, _shipRun, _flareRun, _autoRun, _lightsRun, _turbinesRun, _trucksRun, _offshoreRun, _alarmRun;

        // ObjectReferences for the output tags (how values are WRITTEN).
        ObjectReference _zoneRef;
        /// <summary>
        /// Slot order is fixed and must match the order of the scene's output array: 0 wind, 1
        /// solar, 2 oil, 3 ship, 4 to 7 tanks 1 to 4.
        /// </summary>
        readonly ObjectReference[] _outRefs = new ObjectReference[8];      // wind, solar, oil, ship, tank1..4

        /// <summary>
        /// NaN marks "never written", so the first value produced for each slot is always sent.
        /// </summary>
        readonly double[] _lastOut = { double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN };
        bool _runtime;

        ObjectReference Input(string link)
        {
            // Null here means "no live reference"; HandleTagEvent skips null inputs, so static and
            // empty links keep the values ApplyStatic gave them.
            if (string.IsNullOrWhiteSpace(link) || IsStaticValue(link)) return null;             // static values need no reference
            ObjectReference r = ObjectReference.ParseExpression(link.Trim(), null);             // live tag expression
            // While a report is being updated no change event is registered, so the reference can
            // still be read but will not trigger re-reads on its own.
            if (!WK.IsUpdatingReport && r != null) r.RegisterEvent(new TKAsyncAction(HandleTagEvent));  // re-read the inputs on change
            return r;
        }

        static ObjectReference Output(string link)
        {
            // An empty target yields null, and OnSceneOutputs skips null slots, so an unset output
            // never overwrites anything.
            if (string.IsNullOrWhiteSpace(link)) return null;        // empty = writes nothing (never destroys the source tag)
            // The stored name may carry designer tokens; untokenizing it first gives the plain tag
            // name, which is parsed as an object and, if that fails, as an expression.
            string tag = WK.UntokenizeObjectName(link).Trim();
            return ObjectReference.ParseObject(tag) ?? ObjectReference.ParseExpression(tag, null);
        }

        public void StartRuntime()
        {
            // Static values are applied first, so fields whose links are constants are already
            // correct before the first tag read.
            ApplyStatic();
            _windRun = Input(_windSpeedLink);
            _hourRun = Input(_hourOfDayLink);
            _wellRun = Input(_wellRateLink);
            _shipRun = Input(_shipLoadingLink);
            _flareRun = Input(_flareOnLink);
            _autoRun = Input(_autoRotateLink);
            _lightsRun = Input(_lightsModeLink);
            _turbinesRun = Input(_turbinesRunningLink);
            _trucksRun = Input(_trucksRunningLink);
            _offshoreRun = Input(_showOffshoreLink);
            _alarmRun = Input(_alarmZoneLink);

            // The array order must match _outRefs and the scene's output order: wind, solar, oil,
            // ship, then tanks 1 to 4.
            string[] outs = { _windPowerTag, _solarPowerTag, _oilRateTag, _shipLoadTag, _tank1Tag, _tank2Tag, _tank3Tag, _tank4Tag };
            for (int i = 0; i < outs.Length; i++) _outRefs[i] = Output(outs[i]);
            _zoneRef = Output(_selectedZoneTag);

            // Set before the initial read is queued, so outputs produced by that first push are
            // already written to the tags.
            _runtime = true;
            // Queues one HandleTagEvent so live inputs are read once at start instead of waiting
            // for their first change event.
            ObjectReference.AddEventToExecute(new TKAsyncAction(HandleTagEvent));
        }

        public async Task HandleTagEvent()
        {
            // Inputs are awaited one after another; an exception stops the remaining reads and
            // skips PushInputs for this pass, though fields already read keep their new values.
            try
            {
                object o;
                // Numeric reads pass the current value as fallback, so a null or unparsable tag
                // value keeps the last good number.
                if (_windRun != null) { o = await _windRun.GetValueAsync(); _wind = ToDouble(o, _wind); }
                if (_hourRun != null) { o = await _hourRun.GetValueAsync(); _hour = ToDouble(o, _hour); }
                if (_wellRun != null) { o = await _wellRun.GetValueAsync(); _wellRate = ToDouble(o, _wellRate); }
                if (_shipRun != null) { o = await _shipRun.GetValueAsync(); _shipLoading = ToBool(o); }
                if (_flareRun != null) { o = await _flareRun.GetValueAsync(); _flare = ToBool(o); }
                if (_autoRun != null) { o = await _autoRun.GetValueAsync(); _autoRotate = ToBool(o); }
                if (_lightsRun != null) { o = await _lightsRun.GetValueAsync(); _lightsMode = ToDouble(o, _lightsMode); }
                if (_turbinesRun != null) { o = await _turbinesRun.GetValueAsync(); _turbinesRunning = ToBool(o); }
                if (_trucksRun != null) { o = await _trucksRun.GetValueAsync(); _trucksRunning = ToBool(o); }
                if (_offshoreRun != null) { o = await _offshoreRun.GetValueAsync(); _showOffshore = ToBool(o); }
                // The alarm text is taken as read, without the quote trimming ApplyStatic does for
                // constants.
                if (_alarmRun != null) { o = await _alarmRun.GetValueAsync(); _alarmZones = Convert.ToString(o, CultureInfo.InvariantCulture) ?? ""; }
                PushInputs();
            }
            catch (Exception ex)
            {
                WK.ExceptionLog(ex, null);
            }
        }

        // the scene produced new outputs; write each changed value to its configured tag
        void OnSceneOutputs(double[] v)
        {
            // Outputs are ignored at design time and after Dispose, because _runtime is true only
            // between StartRuntime and Dispose.
            if (!_runtime || v == null) return;
            // The loop stops at the shorter of the eight slots and the scene's array, so a shorter
            // array leaves the trailing tags untouched.
            for (int i = 0; i < _outRefs.Length && i < v.Length; i++)
            {
                if (_outRefs[i] == null) continue;
                // A change under 1e-6 is not written: after 12.0000004, a new 12.0000009 differs
                // by 5e-7 and is skipped. A NaN output always fails the comparison, so it is
                // written each time.
                if (double.IsNaN(_lastOut[i]) || !(Math.Abs(_lastOut[i] - v[i]) < 1e-6)) { _lastOut[i] = v[i]; WriteAsync(_outRefs[i], v[i]); }
            }
        }

        /// <summary>
        /// A null or empty zone id is never written, so a deselection does not clear the target
        /// tag.
        /// </summary>
        void OnSceneZone(string id)
        {
            // The write is started without awaiting, so the scene callback returns before the tag
            // is updated.
            if (_runtime && _zoneRef != null && !string.IsNullOrEmpty(id)) WriteAsync(_zoneRef, id);
        }

        /// <summary>
        /// Failures are logged here, because callers do not await this task.
        /// </summary>
        static async Task WriteAsync(ObjectReference r, object value)
        {
            // Catching inside the task keeps a failed tag write from escaping as an unobserved
            // exception.
            try { await r.SetValueAsync(value); }
            catch (Exception ex) { WK.ExceptionLog(ex, null); }
        }

        // ---------------------------------------------------------------
        // Dispose pattern
        // ---------------------------------------------------------------

        /// <summary>Implement IDisposable.
        /// Do not make this method virtual!
        /// A derived class should not be able to override this method.
        /// </summary>
        public void Dispose()
        {
            // Cleared first, so any outputs the scene raises during teardown are dropped instead
            // of being written through references that are being disposed.
            _runtime = false;
            WK.Dispose(ref _windRun); WK.Dispose(ref _hourRun); WK.Dispose(ref _wellRun); WK.Dispose(ref _shipRun);
            WK.Dispose(ref _flareRun); WK.Dispose(ref _autoRun); WK.Dispose(ref _lightsRun); WK.Dispose(ref _turbinesRun);
            WK.Dispose(ref _trucksRun); WK.Dispose(ref _offshoreRun); WK.Dispose(ref _alarmRun);
            // Disposed by reference, so each slot is left in whatever state WK.Dispose gives it;
            // OnSceneOutputs skips slots that end up null.
            for (int i = 0; i < _outRefs.Length; i++) WK.Dispose(ref _outRefs[i]);
            WK.Dispose(ref _zoneRef);
            // The scene is shut down last, after no reference can be written to anymore.
            _scene?.Shutdown();                      // tears down the scene
        }
        #endregion

        // ---------------------------------------------------------------
        //   ICONIZABLECONTROL   +   CONTROLDATA   IMPLEMENTATION
        // ---------------------------------------------------------------

        public string[] ControlDataJS { get { return new string[] { "Libraries/EnergyHub3D/three.min.js", "Libraries/EnergyHub3D/energyhub3d.js" }; } }
        /// <summary>
        /// The control needs no stylesheet, only the two scripts listed above.
        /// </summary>
        public string[] ControlDataCSS { get { return new string[0]; } }

        // Get Icon Image
        public static byte[] GetIconImage() { return WK.GetImageFromUri("pack://application:,,,/T.Portable.Controls.TEnergyHub3DView;component/TEnergyHub3DView.png"); }
        /// <summary>
        /// Each call returns a new configuration object.
        /// </summary>
        public IControlConfig GetConfigControl() { return new TEnergyHub3DViewConfig(); }

        // Get/Apply Strings
        public void GetStrings(object replaceControl) { }
        /// <summary>
        /// The control holds no translatable strings, so both string hooks have empty bodies.
        /// </summary>
        public void ApplyStrings(object replaceControl) { }

        // Get/Resolve Labels
        public void GetLabels(object symbol) { foreach (Link l in Links) WK.GetLabel(symbol, l.Get(), l.Type); }
        /// <summary>
        /// The value is copied into a local because ResolveLabel needs a ref variable, then written
        /// back through Set, which bypasses the property setters.
        /// </summary>
        public void ResolveLabels(object symbol) { foreach (Link l in Links) { string v = l.Get(); WK.ResolveLabel(symbol, ref v, l.Type); l.Set(v); } }

        // Get/Apply Tokens
        public void GetTokens(object symbol) { foreach (Link l in Links) WK.GetTokens(symbol, l.Get(), l.Type); }
        /// <summary>
        /// Tokens are written through Set without triggering ApplyStatic, so ApplyStatic runs once
        /// after the loop to apply any constants the token step produced.
        /// </summary>
        public void ApplyTokens(object symbol) { foreach (Link l in Links) l.Set(WK.ApplyTokens(symbol, l.Get(), l.Type)); ApplyStatic(); }

        // Clipboard copy/paste
        public void OnStartClipboardCopy() { foreach (Link l in Links) l.Set(WK.OnStartClipboardCopy(l.Get())); }
        /// <summary>
        /// Like the copy start above, each hook rewrites every link string in place through its Set
        /// delegate.
        /// </summary>
        public void OnFinishClipboardCopy() { foreach (Link l in Links) l.Set(WK.OnFinishClipboardCopy(l.Get())); }
        /// <summary>
        /// Only the link strings change here; ApplyStatic is not called, so working values catch up
        /// on the next setter call or StartRuntime.
        /// </summary>
        public void OnFinishClipboardPaste() { foreach (Link l in Links) l.Set(WK.OnFinishClipboardPaste(l.Get())); }

        // Save
        public void OnSave(int displayId, object el)
        {
            // Both clipboard copy steps run first so the link strings are in the same form the
            // clipboard uses before they are saved.
            OnStartClipboardCopy(); OnFinishClipboardCopy();
            WK.SaveHelper.SaveStart(displayId, el);
            // Each link is saved under its Name from the Links table, so renaming an entry there
            // changes the saved key.
            foreach (Link l in Links) WK.SaveHelper.SaveLink(l.Get(), l.Name);
        }

        /// <summary>
        /// A getter and setter over one backing field, which lets the protocol loops read and
        /// rewrite every link without naming each property.
        /// </summary>
        sealed class Link
        {
            public string Name;
            public eFieldTypeTk Type;
            public Func<string> Get;
            public Action<string> Set;
        }
    }

    // Inputs pushed to the 3D scene.
    sealed class HubInputs
    {
        /// <summary>
        /// Defaults match the control's own working field defaults, so a snapshot built with
        /// default values draws the same scene.
        /// </summary>
        public double Wind = 9, Hour = 10, WellRate = 100;
        public bool ShipLoading = true, Flare = true, AutoRotate, Portuguese;
        public int LightsMode;
        public bool TurbinesRunning = true, TrucksRunning = true, ShowOffshore = true;
        /// <summary>
        /// Raw alarm text as produced by ApplyStatic or HandleTagEvent, not split into zones here.
        /// </summary>
        public string AlarmZones = "";
    }
}
