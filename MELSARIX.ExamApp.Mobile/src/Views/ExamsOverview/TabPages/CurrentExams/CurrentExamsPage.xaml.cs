/*
 * Code-behind for a Xamarin.Forms page whose XAML is compiled at build time; it adds no logic of
 * its own.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MELSARIX.ExamApp.Mobile.Views.ExamsOverview.TabPages.CurrentExams
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CurrentExamsPage : ContentPage
    {
        public CurrentExamsPage()
        {
            // Builds the controls declared in the XAML; without this call the page stays empty.
            InitializeComponent();
        }
    }
}
