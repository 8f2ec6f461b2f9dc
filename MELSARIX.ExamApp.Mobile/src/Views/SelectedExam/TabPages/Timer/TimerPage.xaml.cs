using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MELSARIX.ExamApp.Mobile.Views.SelectedExam.TabPages.Timer
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TimerPage : ContentPage
    {
        /// <summary>
        /// Builds the compiled XAML layout; all state and commands arrive through bindings.
        /// </summary>
        public TimerPage()
        {
            InitializeComponent();
        }
    }
}
