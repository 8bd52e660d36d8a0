/*
 * Page code-behind that only loads the components declared in its XAML.
 */
using Microsoft.Phone.Controls;

namespace Selrolia.WindowsPhone.Views
{
    public partial class Settings : PhoneApplicationPage
    {
        public Settings()
        {
            InitializeComponent();
        }
    }
}
