using System.Windows;

namespace WpfFormLibrary.View
{
    /// <summary>
    /// Cửa sổ thông tin về chương trình.
    /// </summary>
    public partial class AboutView : Window
    {
        public AboutView()
        {
            // This loads the XAML and must run before named elements are used.
            InitializeComponent();
        }
    }
}
