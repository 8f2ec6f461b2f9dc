/*
 * Code-behind for a modal page whose layout comes from XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using MELSARIX.ExamApp.Mobile.Resources.Localization;

namespace MELSARIX.ExamApp.Mobile.Views.Modals.CreateAttendee
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CreateAttendeeModalPage : ContentPage
    {
        public CreateAttendeeModalPage()
        {
            // Builds the page's XAML-defined controls; without this call the page shows nothing.
            InitializeComponent();
        }
    }
}
