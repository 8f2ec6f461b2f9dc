/*
 * Code-behind for a Xamarin.Forms page whose XAML layout is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MELSARIX.ExamApp.Mobile.Views.SelectedExam.TabPages.OralExamOverview
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OralExamOverviewPage : ContentPage
    {
        public OralExamOverviewPage()
        {
            // Builds the controls declared in the page's XAML.
            InitializeComponent();
        }
    }
}
