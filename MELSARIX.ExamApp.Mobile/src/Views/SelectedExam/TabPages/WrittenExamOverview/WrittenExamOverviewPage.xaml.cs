/*
 * Code-behind for a Xamarin.Forms page whose layout is defined in XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MELSARIX.ExamApp.Mobile.Views.SelectedExam.TabPages.WrittenExamOverview
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WrittenExamOverviewPage : ContentPage
    {
        public WrittenExamOverviewPage()
        {
            // Builds the XAML layout; named elements are unavailable until this runs.
            InitializeComponent();
        }
    }
}
