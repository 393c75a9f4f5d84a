namespace prineTia.Translator.MergePatientPortal
{
    /// <summary>The names of the module's params.</summary>
    public static class Parameters
    {
        /// <summary>Folder the PDFs are stored under (in hashed sub-folders), shared with the portal.</summary>
        public const string root_path = "root_path";
        /// <summary>Base address of the patient portal (api/refresh-report is posted under it).</summary>
        public const string url = "url";
        /// <summary>TextMagic account name and API key.</summary>
        public const string user_name = "user_name";
        public const string api_key = "api_key";
        /// <summary>SMTP server, port, TLS, the sending account (an e-mail address) and its password.</summary>
        public const string email_server = "email_server";
        public const string email_port = "email_port";
        public const string ssl = "ssl";
        public const string email_user = "email_user";
        public const string email_password = "email_password";
        /// <summary>Subject and HTML body of the e-mail (defaults in the part when empty).</summary>
        public const string email_subject = "email_subject";
        public const string email_body = "email_body";
    }
}
