// Does the host's part: loads one TEnergyHub3DView as a display would and plays the tag server.
using System;
using System.Windows;
using T.Portable.Controls;
using T.Toolkit;

namespace HubHost
{
    class App : Application
    {
        [STAThread]
        static void Main() { new App().Run(); }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // the tag server's part: the values the live links read
            ObjectReference.ParseObject("Tag.Wind").SetValueAsync(12);
            ObjectReference.ParseObject("Tag.Hour").SetValueAsync(19.5);
            ObjectReference.ParseObject("Tag.Alarms").SetValueAsync("TankFarm");

            // as a display loads it: EndInit starts the runtime
            var hub = new TEnergyHub3DView();
            hub.BeginInit();
            hub.WindSpeedLink = "@Tag.Wind";
            hub.HourOfDayLink = "@Tag.Hour";
            hub.AlarmZoneLink = "@Tag.Alarms";
            hub.WindPowerTag = "Tag.WindPower";
            hub.SolarPowerTag = "Tag.SolarPower";
            hub.OilRateTag = "Tag.OilRate";
            hub.ShipLoadTag = "Tag.ShipLoad";
            hub.Tank1Tag = "Tag.Tank1";
            hub.Tank2Tag = "Tag.Tank2";
            hub.Tank3Tag = "Tag.Tank3";
            hub.Tank4Tag = "Tag.Tank4";
            hub.SelectedZoneTag = "Tag.SelectedZone";
            hub.EndInit();

            var window = new Window { Title = "TEnergyHub3DView", Width = 1100, Height = 650, Content = hub };
            window.Closed += (s, a) => hub.Dispose();
            window.Show();
        }
    }
}
