using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MELSARIX.ExamApp.Mobile.Views.Modals.RecordAudio
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RecordAudioModalPage : ContentPage
    {
        public RecordAudioModalPage()
        {
            // Builds the XAML layout; all behaviour comes from the bound view model.
            InitializeComponent();
        }
    }
}
