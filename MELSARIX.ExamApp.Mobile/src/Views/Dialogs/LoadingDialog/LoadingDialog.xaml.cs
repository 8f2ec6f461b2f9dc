/*
 * Code-behind for a StackLayout whose paired XAML markup is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MELSARIX.ExamApp.Mobile.Views.Dialogs.LoadingDialog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoadingDialog : StackLayout
    {
        public LoadingDialog()
        {
            // Builds the XAML-declared children; without it the layout stays empty.
            InitializeComponent();
        }
    }
}
