/*
 * Parses a distributor address into a Uri and stores it as the licensing agent's distributor base
 * URI, logging each step to the installer session when one is given.
 */
using System;
using Microsoft.Deployment.WindowsInstaller;
using Sp.Agent;
using Sp.Agent.Runtime;

namespace MsiAppInstaller.Services
{
    public static class DistributorRepository
    {
        public static bool SaveWithoutCheck(string distributorUrl, Session session = null)
        {
            try
            {
                var path = SpAgent.Product.GetConfigurationFolder("Sp.Agent.Distributor.Configuration");
                if(session != null)
                    session.Log($"ZalbeTro DOCK: formating uri from {distributorUrl}");
                // A malformed or null address throws here, before the configuration is touched, so
                // the previous base URI stays and false is returned.
                var uri = new Uri(distributorUrl);
                if (session != null)
                    session.Log($"ZalbeTro DOCK: uri formatted {uri}");
                SpAgent.Configuration.DistributorBaseUri = uri;
                return true;
            }
            catch (Exception ex)
            {
                if(session != null)
                    session.Log($"ERROR ZalbeTro DOCK SetDefaultUri(): License server network path set error:\n{ex.Message}.\nStack trace:\n{ex.StackTrace}\nExeption string:\n{ex.ToString()}");
            }

            return false;
        }

    }
}
