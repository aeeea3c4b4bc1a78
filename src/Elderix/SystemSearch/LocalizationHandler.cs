/*
 * Downloads a language package list as XML over FTP and loads it into a DataTable exposed as
 * Packages. connect calls readPackageFile, which opens the download stream and passes it to
 * readPackageData to parse. connect turns any exception, or a list with no rows, into false.
 * Packages stays null until a download has been parsed.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Net;
using Ionic.Zip;
using Elderix.SystemSearch.Utility;

namespace Elderix.SystemSearch
{
    class LocalizationHandler
    {
        private readonly string FTP_XML_FILE = "LanguagePacks.xml";
        public static readonly string FTP_SERVER_SS = @"ftp://<FTP_USER>:<FTP_PASSWORD>@updates.example/";

        /// <summary>
        /// Download possible packages
        /// </summary>
        private System.Data.DataSet myDataSet;
        private System.Data.DataTable myDataTable;
        public System.Data.DataTable Packages { get { return myDataTable; }  }

        public LocalizationHandler()
        {
        }


        public bool connect()
        {
            try
            {
                readPackageFile();
            }
            catch (Exception ex)
            {
                Log.warn("Exception caught=" + ex.ToString());
                return false;
            }
            // This point is reached only after readPackageData has built myDataTable, so it is not
            // null here; a file with no matching entries yields false.
            if (myDataTable.Rows.Count > 0)
                return true;
            else
                return false;
        }


        /// <summary>
        /// Get list of available updates
        /// </summary>
        private void readPackageFile()
        {
            // The file name is appended to the server base, so the base has to end with a slash.
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(Configuration.Instance.lookup("SearchServer", FTP_SERVER_SS) + FTP_XML_FILE);
            // An empty WebProxy with no address sends the request directly rather than through the
            // system's default proxy.
            request.Proxy = new WebProxy();
            request.Method = WebRequestMethods.Ftp.DownloadFile;

            using (FtpWebResponse response = (FtpWebResponse)request.GetResponse())
            {
                try
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        StreamReader reader = new StreamReader(stream);
                        readPackageData(reader);
                    }
                }
                catch (Exception ex)
                {
                    Log.warn("Exception caught=" + ex.ToString());
                    // The exception is logged and rethrown so that connect reports false.
                    throw;
                }
            }
        }

        /// <summary>
        /// Read package data from stream (download = stream from resource)
        /// </summary>
        /// <param name="xmlStream"></param>
        private void readPackageData(StreamReader xmlStream)
        {
            myDataSet = new System.Data.DataSet("Packages");
            myDataTable = new System.Data.DataTable("Entry");
            myDataTable.Columns.Add("Name", typeof(string));
            myDataTable.Columns.Add("Description", typeof(string));
            myDataTable.Columns.Add("Url", typeof(string));
            myDataTable.Columns.Add("Version", typeof(string));
            myDataTable.Columns.Add("Language", typeof(string));
            myDataSet.Tables.Add(myDataTable);
            // The columns are defined before ReadXml, so the XML only fills rows of the "Entry"
            // table, with every field typed as a string.
            myDataSet.ReadXml(xmlStream);
        }
    }
}
