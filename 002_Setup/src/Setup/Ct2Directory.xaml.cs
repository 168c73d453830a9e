using System;
using System.Windows.Controls;
using JComm.Setup.Shared;

namespace Setup
{
    /// <summary>
    /// The install folder page: the folder of an earlier install, else the default folder under
    /// Program Files (x86).
    /// </summary>
    public partial class Ct2Directory : UserControl
    {
        public Ct2Directory()
        {
            InitializeComponent();
        }

        public void Init(MainWindow mw)
        {
            txtFolder.Text = string.IsNullOrEmpty(mw.AppDir)
                ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Fennotra Software", VariableName.DISPLAY_NAME)
                : mw.AppDir;
        }

        public string GetInstallationFolder()
        {
            return txtFolder.Text.Trim();
        }
    }
}
