/*
 * Code-behind for a Xamarin.Forms page whose layout comes from its build-time compiled XAML; it
 * adds no logic of its own.
 */
using MELSARIX.ExamApp.Mobile.Converters;
using MELSARIX.ExamApp.Mobile.Resources.Localization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MELSARIX.ExamApp.Mobile.Views.ExamsOverview.TabPages.ExamHistory
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ExamHistoryPage : ContentPage
	{
		public ExamHistoryPage()
		{
			// Builds the controls declared in the XAML; named elements stay null until this call
			// completes.
			InitializeComponent();
		}
	}
}
