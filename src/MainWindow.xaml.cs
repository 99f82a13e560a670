/*
 * Window whose scan button runs the device scan off the UI thread and lists each result as its
 * friendly name and port.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace AlvoFen
{
	public partial class MainWindow : Window
	{
		public MainWindow()
		{
			InitializeComponent();
		}

		private async void ScanButton_Click(object sender, RoutedEventArgs e)
		{
			// The button stays disabled until the scan returns, so a second click cannot start an
			// overlapping scan.
			ScanButton.IsEnabled = false;
			var devices = await Task.Run(() => UsbPortFinder.ScanDevicesViaHello());
			DeviceList.ItemsSource = devices.Select(d => d.FriendlyName + " | " + d.PortName).ToList();
			ScanButton.IsEnabled = true;
		}
	}
}
