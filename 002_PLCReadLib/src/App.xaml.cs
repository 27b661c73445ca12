using System.Windows;

using PLCReadLib.Properties;

using WPFTools.Controls;
using WPFTools.Tools;

namespace PLCReadLib
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
	}
}
