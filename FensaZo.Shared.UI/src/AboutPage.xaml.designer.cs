namespace FensaZo.Shared.UI {
    using System.CodeDom.Compiler;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;


    [GeneratedCode("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
    [XamlFilePath("Pages/AboutPage.xaml")]
    [Xamarin.Forms.Internals.Preserve(Conditional=false, AllMembers=true)]
    public partial class AboutPage : PbContentPage {
        private void __InitComponentRuntime() {
            Xamarin.Forms.Xaml.Extensions.LoadFromXaml<AboutPage>(this, typeof(AboutPage));
        }
    }
}
