/*
 * Holds the constants shared by the setup tools: config file paths relative to the common
 * application data folder, repository and package file names, prefixes that pick which updates to
 * apply, and fixed message texts.
 */
using JComm.Setup.Shared.Models;

namespace JComm.Setup.Shared
{
    /// <summary>
    /// system variable names
    /// </summary>
    public static class VariableName
    {
        public const int DEFAULT_HTTPS_PORT = 8484;
        public const int DEFAULT_TCP_PORT = 8351;
        public const string APPLICATION = "JCOMM";
        public const string DISPLAY_NAME = "Fennotra Communication Services";
        public const string FILEBEATSERVICE = "fennotra.filebeat";
        public const string WEBSERVER_VERKEY = "JCOMM Version:";
        /// <summary>
        /// Name passed to the repository and account info services when they are built.
        /// </summary>
        public const string ENV_VARIABLE = "FennotraRepo";
        public const string API_ENV_VARIABLE = "FennotraWebApi";
        /// <summary>
        /// Both paths are relative and are combined with the common application data folder.
        /// </summary>
        public const string DATACFGPATH = "Fennotra Software\\JCOMM\\JCOMMServiceData.json";
        public const string APPLICATIONCFGPATH = "Fennotra Software\\Applications.cfg";

        /// <summary>
        /// fennotra executable name
        /// </summary>
        public const string FENNOTRA_EXE = "sbbwin.exe";
        public const string DISPLAY_NAME_KEY = "DisplayName";
        public const string UNINSTALL_KEY = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

        /// <summary>
        /// Repository file extension
        /// </summary>
        public const string REPOSITORY_LIST = "_repository.list";

        /// <summary>
        /// file version key
        /// </summary>
        public const string VERKEY = "Version:";
        public const string EVENT_VIEWER_SOURCE = "JCommService/Installer";
        public const string EVENT_VIEWER_LOG_NAME = "Application";
        
        //"EmailBodyContent.txt";
        public const string EmailBodyContentTemplate = @"EmailBodyContent.txt";  
        public const string GETREPO_TOKEN = "<GETREPO_TOKEN>";           
        public const string ACCOUNTINFO_TOKEN = "<ACCOUNTINFO_TOKEN>";
        //"~JCOMM~Tmp";
        public const string TMP_FOLDER = "~JCOMM~Tmp";

        /// <summary>
        /// application repositories
        /// </summary>
        public static readonly string[] AppRepos = { APPLICATION, APPLICATION + "Set" };

        /// <summary>
        /// Each entry pairs a database name with a connection name.
        /// </summary>
        public static readonly DataBaseConnection[] DataBaseNames = {
            new DataBaseConnection {DataBaseName = string.Empty, ConnectionName = "FennotraDatabase"},
            new DataBaseConnection {DataBaseName = "FennotraBoard", ConnectionName = "FennotraBoardDatabase"},
            new DataBaseConnection {DataBaseName =  "FennotraConstructionDM", ConnectionName = "FennotraConstructionDMDatabase"}};



        /// <summary>
        /// "Utils.jz"
        /// </summary>
        public const string UTILS_SEARCH_FILTER = "Utils.jz";
        /// <summary>
        /// "Common.jz"
        /// </summary>
        public const string COMMON_SEARCH_FILTER = "Common.jz";
        /// <summary>
        /// update log file key "update.log"
        /// </summary>
        public const string UPDATE_LOGFILE_KEY = "update.log";
        /// <summary>
        /// "7zDec.exe"
        /// </summary>
        public const string  DEC_NAME_S = "7zDec.exe";
        /// <summary>
        /// "_repository_tmp.list"
        /// </summary>
        public const string TMPREPOLIST = "_repository_tmp.list";

        /// <summary>
        /// "Packages"
        /// </summary>
        public const string PACKAGE_FOLDER= "Packages";
        /// <summary>
        /// JcomUI "Fennotra.CommunicationService.Service.exe"
        /// </summary>
        public const string APP_FILE_EXE = "Fennotra.CommunicationService.Service.exe";
        /// <summary>
        /// "Update.exe", "FileCoder.dll", "autoupdate.bat"
        /// </summary>
        public static readonly string[] PostUpdateFiles = { "Update.exe", "FileCoder.dll", "autoupdate.bat" };
        /// <summary>
        /// ".pfx", "key.txt", "UpdateCert.ps1"
        /// </summary>
        public static readonly string[] SslUpdateFiles = {".pfx", "key.txt", "UpdateCert.ps1"};

        public const string SSL_CERTIFICATE= @"portal.company.example";

        /// <summary>
        /// Member order must match SslUpdateFiles: pfx is 0 for ".pfx", key is 1 for "key.txt" and
        /// script is 2 for "UpdateCert.ps1".
        /// </summary>
        public enum SslUpdateFileIndex
        {
            pfx,
            key,
            script
        }

        public static class WinAccountMessage
        {
            public const string UserValid = "Successfully validated";
            public const string FailedToValidate = "Could not validate the account";
            public const string NotValidateAccount = "account name or password isn't correct";

        }
    }
}
