using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MELSARIX.ExamApp.Mobile.Views.SelectedExam.TabPages.ExamDetails
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExamDetailsPage : ContentPage
    {
        /// <summary>
        /// Page has no logic; title, phone number and call command come from the bound view model.
        /// </summary>
        public ExamDetailsPage()
        {
            // Must run first so XAML-declared elements exist before use.
            InitializeComponent();
        }
    }
}
