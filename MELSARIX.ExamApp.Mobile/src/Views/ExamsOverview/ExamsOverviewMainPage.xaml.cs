/*
 * Code-behind for a tabbed page whose content comes from its XAML, which is compiled at build
 * time.
 */
using MELSARIX.ExamApp.Mobile.Resources.Localization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MELSARIX.ExamApp.Mobile.Views.ExamsOverview
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExamsOverviewMainPage : TabbedPage
    {
        public ExamsOverviewMainPage()
        {
            // Builds the XAML-declared controls; they cannot be used before this call.
            InitializeComponent();
        }
    }
}
