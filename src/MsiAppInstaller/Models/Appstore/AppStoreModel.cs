/*
 * Fetches app catalogs as XML from two remote endpoints, deserializes each into an AppStoreSource,
 * picks the AvailableApps entry whose RevitVersion matches, and overlays fields from one catalog
 * onto the other. GetAvailableAppsMerged starts from the keyed autoinstall list and copies
 * AppGUID, OnlyCommercial and AppCommerceType from the fixed XML catalog read by
 * GetAppSourceFromFtp. GetAvailableApps(string) works the other way: it starts from that catalog
 * and copies InstallerUrl from the list read by GetAppSourceFromServer. Fetch and parse errors are
 * caught inside the fetch methods and turn into a null result, and every request reads the shared
 * static UseDefaultProxy flag.
 */
using Ac.Dock.Api.Model.Apps;
using Ac.Utilities;
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Serialization;

namespace MsiAppInstaller.Models.Appstore
{
    /// <summary>
    /// This is app info model from server , that contains all available apps and nessesary info about it
    /// Also this model is used to retreive data from server xml resource
    /// </summary>
    public class AppStoreSource
    {

        /// <summary>
        /// Shared by every request in the process. It is passed by ref to
        /// XmlSerializerUtils.CreateXmlReader, which can therefore change it, and
        /// PostRequestAndGetResponse reads it to decide whether to route through the system default
        /// proxy.
        /// </summary>
        public static bool UseDefaultProxy = true;

        public List<Dock> Docks
        {
            get
            {
                return _docks;
            }
            set
            {
                _docks = value;
            }
        }


        /// <summary>
        /// Holds one AvailableApps entry per RevitVersion. The lookups below take the first entry
        /// whose RevitVersion equals the requested text exactly, so a later entry with the same
        /// version is never used.
        /// </summary>
        public List<AvailableApps> AppsForRevit
        {
            get
            {
                return _appsForRevit;
            }
            set
            {
                _appsForRevit = value;
            }
        }

        /// <summary>
        /// This method merge from ftp server apps properties like apps guid , 
        /// onlycommertial , appCommertialType
        /// </summary>
        public static AvailableApps GetAvailableAppsMerged(string revitVersion, string key, Session session)
        {
            // The keyed list is the base result and the fixed catalog only adds fields to it, so
            // when this call returns null the method returns null without fetching the catalog.
            var appsFetchedFromServer = GetAvailableApps(revitVersion, key, session);

            if (appsFetchedFromServer != null)
            {
                var ftpSource = GetAppSourceFromFtp();
                var ftpSourceState = ftpSource != null ? "is not null" : "is null";

                if (session != null)
                {
                    session.Log($"ZalbeTro DOCK : apps source from ftp is {ftpSourceState}");
                }

                AvailableApps appsApp = null;

                // Find uses exact, case-sensitive string equality. With "2019" requested, an entry
                // tagged "2019 " does not match, and the merge step is skipped with a log line.
                if (ftpSource != null)
                    appsApp = ftpSource.AppsForRevit.Find(x => x.RevitVersion == revitVersion);

                if (appsApp != null)
                {
                    UpdateFromServerByFtp(appsFetchedFromServer, appsApp);
                }
                else
                {
                    if (session != null)
                    {
                        session.Log("ZalbeTro DOCK : ftp apps not founds");
                    }
                }

            }

            return appsFetchedFromServer;
        }

        /// <summary>
        /// Pairs apps by the first catalog entry with the same AppShortName and copies AppGUID,
        /// OnlyCommercial and AppCommerceType over the server entry, null values included. Server
        /// apps with no match keep their own values. Any exception ends the loop silently, so apps
        /// already visited stay updated and later ones do not.
        /// </summary>
        public static void UpdateFromServerByFtp(AvailableApps serverApps, AvailableApps ftpApps)
        {
            try
            {
                foreach (AppDescription app in serverApps.Apps)
                {
                    var appFromTheFtp = ftpApps.Apps.FirstOrDefault(x => x.AppShortName == app.AppShortName);

                    if (appFromTheFtp != null)
                    {
                        app.AppGUID = appFromTheFtp.AppGUID;
                        app.OnlyCommercial = appFromTheFtp.OnlyCommercial;
                        app.AppCommerceType = appFromTheFtp.AppCommerceType;
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Builds the request path from revitVersion and key, loads the response as XML,
        /// deserializes it and returns the entry for revitVersion. Any exception while fetching or
        /// parsing is logged with the URL when session is non-null, and the method returns null.
        /// </summary>
        public static AvailableApps GetAvailableApps(string revitVersion, string key, Session session)
        {
            AppStoreSource answer = null;
            string appsSourceURL = string.Format("https://api.dockstore.example/v1/products/dock/autoinstall/{0}/{1}", revitVersion, key);

            try
            {
                if (session != null)
                {
                    session.Log($"ZalbeTro DOCK : app search url {appsSourceURL}");
                }

                XmlDocument xDoc = new XmlDocument();

                // CreateXmlReader receives UseDefaultProxy by ref, so the flag may change during
                // this call and later requests see the new value.
                using (XmlReader xReader = XmlSerializerUtils.CreateXmlReader(appsSourceURL, ref AppStoreSource.UseDefaultProxy))
                {
                    xDoc.Load(xReader);
                }

                answer = XmlSerializerUtils.DeserializeXml(xDoc.OuterXml, typeof(AppStoreSource)) as AppStoreSource;

            }
            catch (Exception ex)
            {
                if (session != null)
                {
                    session.Log($"ERROR ZalbeTro DOCK : app search error for {appsSourceURL}:\n{ex.Message}.\nStack trace:\n{ex.StackTrace}");
                }
            }

            if (answer == null)
                return null;

            return answer.AppsForRevit.Find(x => x.RevitVersion == revitVersion);
        }

        /// <summary>
        /// Uses the fixed catalog as the base and overlays InstallerUrl from the product list. A
        /// result comes back only when both sources load and both contain an entry for
        /// revitVersion; any missing piece gives null, even if the catalog alone had the entry.
        /// </summary>
        public static AvailableApps GetAvailableApps(string revitVersion)
        {
            AppStoreSource sourceFromFtp = GetAppSourceFromFtp();

            if (sourceFromFtp != null)
            {
                AppStoreSource sourceFromServer = GetAppSourceFromServer();

                if (sourceFromServer != null)
                {
                    AvailableApps appsForRevitVersionFromSettings = sourceFromFtp.AppsForRevit.Find(x => x.RevitVersion == revitVersion);
                    if (appsForRevitVersionFromSettings != null)
                    {
                        AvailableApps appsForRevitVersionFromServer = sourceFromServer.AppsForRevit.Find(x => x.RevitVersion == revitVersion);

                        if (appsForRevitVersionFromServer != null)
                        {
                            UpdateFromServer(appsForRevitVersionFromSettings, appsForRevitVersionFromServer);
                            return appsForRevitVersionFromSettings;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Loads the fixed catalog through XmlSerializerUtils with the shared proxy flag and
        /// deserializes it. Every exception is discarded without logging, and null is returned.
        /// </summary>
        public static AppStoreSource GetAppSourceFromFtp()
        {
            AppStoreSource answer = null;
            string appsSourceURL = "https://appstore.dockstore.example/2014/t4rAppSourceNewDock.xml";

            try
            {
                XmlDocument xDoc = new XmlDocument();

                using (XmlReader xReader = XmlSerializerUtils.CreateXmlReader(appsSourceURL, ref AppStoreSource.UseDefaultProxy))
                {
                    xDoc.Load(xReader);
                }

                answer = XmlSerializerUtils.DeserializeXml(xDoc.OuterXml, typeof(AppStoreSource)) as AppStoreSource;

            }
            catch
            {

            }

            return answer;
        }

        /// <summary>
        /// Requests the product list through PostRequestAndGetResponse, reads the whole body as
        /// text and deserializes it. A blank body leaves the result null. Any exception, including
        /// the WebException GetResponse throws for an error status, is discarded and gives null.
        /// </summary>
        public static AppStoreSource GetAppSourceFromServer()
        {
            AppStoreSource answer = null;
            string appsSourceURL = "https://api.dockstore.example/v1/products/dock/list";

            try
            {
                HttpWebResponse responseresult = PostRequestAndGetResponse(appsSourceURL);

                string responsereturn = string.Empty;

                if (responseresult != null)
                {
                    using (responseresult)
                    {
                        Stream receiveStream = responseresult.GetResponseStream();
                        StreamReader readStream = new StreamReader(receiveStream);
                        responsereturn = readStream.ReadToEnd();
                        readStream.Close();
                        receiveStream.Close();
                    }
                }

                if (!string.IsNullOrWhiteSpace(responsereturn))
                {
                    answer = XmlSerializerUtils.DeserializeXml(responsereturn, typeof(AppStoreSource)) as AppStoreSource;
                }

            }
            catch
            {

            }

            return answer;
        }


        /// <summary>
        /// For each app in the first list, finds the first app with the same AppShortName in the
        /// second list and copies its InstallerUrl only when that value is not blank, so an empty
        /// server value never erases an existing URL. Exceptions end the loop silently.
        /// </summary>
        public static void UpdateFromServer(AvailableApps appsForRevitVersion, AvailableApps appsForrevitVersionServer)
        {
            try
            {
                foreach (AppDescription app in appsForRevitVersion.Apps)
                {
                    AppDescription appServer = appsForrevitVersionServer.Apps.FirstOrDefault(x => x.AppShortName == app.AppShortName);
                    if (appServer != null && !string.IsNullOrWhiteSpace(appServer.InstallerUrl))
                    {
                        app.InstallerUrl = appServer.InstallerUrl;
                    }
                }
            }
            catch
            {

            }
        }

        private static HttpWebResponse PostRequestAndGetResponse(string storeUrl)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(storeUrl);

            try
            {
                // GetProxy returns the target URI itself when the default proxy would bypass it.
                // Only when it returns a different address is an explicit proxy built from it,
                // using the logged-on user's default network credentials. Any failure here is
                // ignored, and the request keeps its default proxy setting.
                if (AppStoreSource.UseDefaultProxy && !object.Equals(WebRequest.DefaultWebProxy.GetProxy(new Uri(storeUrl)), new Uri(storeUrl)))
                {
                    System.Net.WebProxy wp = new WebProxy(System.Net.WebRequest.DefaultWebProxy.GetProxy(new Uri(storeUrl)), false);
                    wp.Credentials = CredentialCache.DefaultNetworkCredentials;
                    request.Proxy = wp;
                }
            }
            catch
            {

            }

            // Together these make each request open a fresh HTTP/1.0 connection that is not kept
            // alive, and limit the service point for this host to one connection at a time.
            request.KeepAlive = false;
            request.ProtocolVersion = HttpVersion.Version10;
            request.ServicePoint.ConnectionLimit = 1;

            request.Method = "GET";

            return (HttpWebResponse)request.GetResponse();
        }

        // Appes
        private List<Dock> _docks = new List<Dock>();
        private List<AvailableApps> _appsForRevit = new List<AvailableApps>();

    }

    public class Dock
    {
        #region Properties

        [XmlAttribute]
        public string RevitVersion { get; set; }

        [XmlAttribute]
        public string AppGUID { get; set; }

        public string Version { get; set; }

        public string Status { get; set; }

        public string InstallerUrl { get; set; }

        public string Description { get; set; }
        #endregion

        public Dock()
        { 
           
        }
    }

    public class AvailableApps
    {
        #region Properties

        [XmlAttribute]
        public string RevitVersion { get; set; }

        public List<AppDescription> Apps
        {
            get
            {
                return _apps;
            }
            set
            {
                _apps = value;
            }
        }

        #endregion

        #region Fields

        private List<AppDescription> _apps = new List<AppDescription>();
        #endregion

        public AvailableApps()
        {
            
        }

        /// <summary>
        /// This method fint the T4B app by APP's GUID
        /// </summary>
        /// <param name="appGuid"></param>
        /// <returns></returns>
        public AppDescription FindApp(string appGuid)
        {
            // Linear scan that returns the first app whose AppGUID equals appGuid, compared
            // exactly and case-sensitively, or null when none matches. GUID text that differs only
            // in letter case or braces does not match.
            foreach (AppDescription app in Apps)
                if (app.AppGUID == appGuid)
                    return app;

            return null;
        }
        /// <summary>
        /// This method fint the T4B app by App's Shourt name
        /// </summary>
        /// <param name="featureName"></param>
        /// <returns></returns>
        public AppDescription FindAppByFeatureName(string featureName)
        {
            // Same scan as FindApp but on AppShortName, the key the merge methods above also use
            // to pair apps between catalogs.
            foreach (AppDescription app in Apps)
                if (app.AppShortName == featureName)
                    return app;

            return null;
        }
    }

}
