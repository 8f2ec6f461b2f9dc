using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace MELSARIX.ExamApp.Mobile.Views.SelectedExam.TabPages.ExamDetails
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExamDetailsPage : ContentPage
    {
        /// <summary>
        /// Binding context is set externally; commands resolve through BindingContext via PageRoot.
        /// </summary>
        public ExamDetailsPage()
        {
            // Must run first: builds XAML elements and named references like
            // EmergencyPhoneNumberLabel.
            InitializeComponent();
        }
    }
}
