/*
 * Collects the constants that the setup, update and uninstall tools share: file and folder names,
 * registry paths, config paths, the event log source and a few fixed arrays. The uninstaller reads
 * APPLICATIONCFGPATH, TMPREPOLIST, REPOSITORY_LIST, REPOFILES, PACKAGE_FOLDER and SslUpdateFiles
 * to find and clean files. The static readonly arrays are single shared instances, so changing an
 * element changes it for every caller.
 */
using JComm.Setup.Shared.Models;
namespace JComm.Setup.Shared
{
    public static class VariableName
    {
        public const int DEFAULT_HTTPS_PORT = 8484;
        public const int DEFAULT_TCP_PORT = 8351;

        public const string APPLICATION = "JCOMM";
        public const string EmailBodyContentTemplate = "EmailBodyContent.txt";
        public const string DISPLAY_NAME = "Fennotra Communication Services";
        public const string FILEBEATSERVICE = "fennotra.filebeat";
        public const string GETREPO_TOKEN = "<GETREPO_TOKEN>";
        public const string ACCOUNTINFO_TOKEN = "<ACCOUNTINFO_TOKEN>";
        /// <summary>
        /// The uninstaller matches this as a line prefix, in any case, when it carries the Utils
        /// entry from the current repository list into the new one.
        /// </summary>
        public const string UTILS_SEARCH_FILTER = "Utils.jz";
        public const string COMMON_SEARCH_FILTER = "Common.jz";
        public const string UPDATE_LOGFILE_KEY = "update.log";
        /// <summary>
        /// The uninstaller's cleanup keeps this file, together with REPOSITORY_LIST and the
        /// shortcut, even when REPOFILES does not name it.
        /// </summary>
        public const string DEC_NAME_S = "7zDec.exe";
        public const string TMPREPOLIST = "_repository_tmp.list";
        /// <summary>
        /// Lists every file, relative to the install folder, that the installed packages hold.
        /// </summary>
        public const string REPOFILES = "_repofiles.list";
        public const string TMP_FOLDER = "~JCOMM~Tmp";
        public const string PACKAGE_FOLDER = "Packages";

        public static readonly string[] AppRepos = { "JCOMM", "JCOMMSet" };

        public const string APP_FILE_EXE = "Fennotra.CommunicationService.Service.exe";
        public static readonly string[] PostUpdateFiles = { "Update.exe", "FileCoder.dll", "autoupdate.bat" };

        public const string SSL_CERTIFICATE = "service.portal.example";
        /// <summary>
        /// Each value is the position of the matching suffix in SslUpdateFiles, so the enum and the
        /// array must stay in the same order.
        /// </summary>
        public enum SslUpdateFileIndex
        {
            pfx=0,
            key=1,
            script=2
        }
        /// <summary>
        /// During update cleanup, the uninstaller deletes any package file ending in one of these
        /// suffixes instead of copying it into the install folder.
        /// </summary>
        public static readonly string[] SslUpdateFiles = { ".pfx", "key.txt","UpdateCert.ps1" };
        public static readonly DataBaseConnection[] DataBaseNames = {  new DataBaseConnection(){ DataBaseName=string.Empty,ConnectionName="FennotraDatabase"},
                                                                       new DataBaseConnection(){ DataBaseName="FennotraBoard",ConnectionName="FennotraBoardDatabase"},
                                                                       new DataBaseConnection(){ DataBaseName="FennotraConstructionDM",ConnectionName="FennotraConstructionDMDatabase"} };

        public const string WEBSERVER_VERKEY = "JCOMM Version:";
        //key words in files
        public const string DATACFGPATH = @"Fennotra Software\JCOMM\JCOMMServiceData.json";
        /// <summary>
        /// Combined with the common application data folder to locate the key=value list of
        /// installed application folders.
        /// </summary>
        public const string APPLICATIONCFGPATH = @"Fennotra Software\Applications.cfg";
        public const string FENNOTRA_EXE = "sbbwin.exe";
        public const string ENV_VARIABLE = "FennotraRepo";
        public const string API_ENV_VARIABLE = "FennotraWebApi";
        //registry
        public const string DISPLAY_NAME_KEY = "DisplayName";
        /// <summary>
        /// Holds the same path that UpdateUninstall keeps as its own private constant, so the two
        /// must be changed together.
        /// </summary>
        public const string UNINSTALL_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        public const string REPOSITORY_LIST = "_repository.list"; //_repository.list
        public const string VERKEY = "Version:";

        public static class WinAccountMessage
        {
            public const string UserValid = "Successfully validated";
            public const string FailedToValidate = "Could not validate the account";
            public const string NotValidateAccount = "account name or password isn't correct";
        }

        //EventViewer
        public const string EVENT_VIEWER_SOURCE = "JCommService/Installer";
        /// <summary>
        /// Log name and source that the uninstaller passes when it writes stop or uninstall
        /// failures to the Windows event log.
        /// </summary>
        public const string EVENT_VIEWER_LOG_NAME = "Application";
    }
}
