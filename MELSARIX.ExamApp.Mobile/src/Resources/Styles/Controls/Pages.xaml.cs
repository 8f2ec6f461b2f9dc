/*
 * Code-behind of a XAML resource dictionary compiled at build time. The constructor loads its
 * resources.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MELSARIX.ExamApp.Mobile.Resources.Styles.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Pages : ResourceDictionary
    {
        public Pages()
        {
            InitializeComponent();
        }
    }
}
