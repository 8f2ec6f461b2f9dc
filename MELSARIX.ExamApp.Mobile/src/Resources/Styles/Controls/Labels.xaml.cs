/*
 * Code-behind for a XAML resource dictionary that is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MELSARIX.ExamApp.Mobile.Resources.Styles.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Labels : ResourceDictionary
    {
        public Labels()
        {
            // Loads the entries defined in XAML; without this call the dictionary stays empty.
            InitializeComponent();
        }
    }
}
