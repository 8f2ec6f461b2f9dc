/*
 * Code-behind for a resource dictionary whose XAML is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MELSARIX.ExamApp.Mobile.Resources.Styles.Controls {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Buttons : ResourceDictionary {
		
		public Buttons () {
			// Fills this dictionary with the resources declared in its XAML.
			InitializeComponent ();
		}
	}
}
