namespace MELSARIX.ExamApp.Mobile.Views.Dialogs.LoadingDialog {
    [global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class LoadingDialog : global::Xamarin.Forms.StackLayout {
        public LoadingDialog() {
            // Builds the XAML layout; Message shows empty until a BindingContext supplies it.
            InitializeComponent();
        }
    }
}
