/*
 * Config panel that binds to a TEnergyHub3DView by making it the DataContext, which is null for
 * any other type; OnOK always accepts.
 */
using System.Windows.Controls;
using T.Toolkit;

namespace T.Portable.Controls
{
	/// <summary>
	/// Interaction logic for TEnergyHub3DViewConfig.xaml
	/// </summary>
	public partial class TEnergyHub3DViewConfig : UserControl, IControlConfig, IOnOK
	{
		public TEnergyHub3DViewConfig()
		{
			this.InitializeComponent();
		}

		public bool OnOK()
		{
			return true;
		}

		public void LoadControl(object control)
		{
			this.DataContext = control as TEnergyHub3DView;
		}
	}
}
