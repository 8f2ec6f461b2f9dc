/*
 * Code-behind for a XAML resource dictionary, compiled at build time instead of parsed at runtime.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MELSARIX.ExamApp.Mobile.Resources.Styles
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Colors : ResourceDictionary
    {
        public Colors()
        {
            // Loads the entries declared in the paired XAML; without this call the dictionary
            // stays empty.
            InitializeComponent();
        }
    }
}
