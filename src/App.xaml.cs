using System.Windows;

namespace AlvoFen
{
	public partial class App : Application
	{
	}
}
