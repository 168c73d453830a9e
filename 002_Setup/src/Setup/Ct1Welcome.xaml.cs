using System.Windows.Controls;

namespace Setup
{
    /// <summary>
    /// The welcome page, which also shows the result at the end.
    /// </summary>
    public partial class Ct1Welcome : UserControl
    {
        public Ct1Welcome()
        {
            InitializeComponent();
        }
    }
}
