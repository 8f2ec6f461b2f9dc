/*
 * Code-behind for a tabbed page whose tabs come from compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MELSARIX.ExamApp.Mobile.Views.SelectedExam
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExamMainPage : TabbedPage
    {
        public ExamMainPage()
        {
            // Builds the tabs from markup; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
