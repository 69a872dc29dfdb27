/*
 * Runs one Server per provider, built from the provider's number and port, and keeps them in a
 * list so single providers can later be added, restarted or removed. ServerStart must run first.
 * Until it creates the list, and again after ServerStop or Dispose sets it to null, Add, Update
 * and Remove return without doing anything. The one shared Instance is created when the class
 * initializes.
 */
using CALVATIA.DICOMApp.Apis;
using CALVATIA.DSP.Net;
using CALVATIA.ServiceModel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace CALVATIA.DICOMApp
{
    public class ServerManager : IDisposable
    {


        #region Singleton (https://csharpindepth.com/Articles/Singleton)

        /// <summary>
        /// Protected, so only subclasses can build another; all other code uses Instance.
        /// </summary>
        protected ServerManager() { }
        public readonly static ServerManager Instance = new ServerManager();
        #endregion






        #region Managings
        /// <summary>
        /// Null means stopped; a non-null list means ServerStart has run.
        /// </summary>
        private List<Server> _servers;


        /// <summary>
        /// Does nothing before ServerStart, for an unknown provider or for a connector's provider (its
        /// connector listens for it). Does not check for a running
        /// server with the same provider, so a second call can add a duplicate.
        /// </summary>
        public void Add(CALVATIA.DSP.IDBHandler db, int providerNo)
        {
            if (this._servers == null) return;

            var provider = db.FindProvider(providerNo);
            if (provider == null || provider.Connector.HasValue) return;

            var server = new Server(provider.No, provider.Port, DICOMApiHandlerCreator.Creator);
            this._servers.Add(server);
            server.Start();
        }
        public void Update(CALVATIA.DSP.IDBHandler db, int providerNo)
        {
            if (this._servers == null) return;

            // Stops and drops the current server before adding, so a changed port, or a provider
            // that now has a connector, takes effect.
            this.Remove(providerNo);
            this.Add(db, providerNo);
        }
        public void Remove(int providerNo)
        {
            if (this._servers == null) return;

            // Find returns only the first match, so if two servers share a provider number, one
            // stays running after this call.
            var server = this._servers.Find((CALVATIA.DSP.Net.Server a) => a.ProviderNo == providerNo);
            if (server == null) return;
            server.Stop();
            this._servers.Remove(server);
        }


        public void ServerStart()
        {
            // A second call restarts: the old servers are stopped before a fresh list is built.
            if (_servers != null) ServerStop();

            _servers = new List<Server>();
            Model model = new Model();

            // Only the local providers: a connector's provider is served by that connector.
            var providers = model.AllProviders(null, new OrderBy[0]);
            foreach (var provider in providers)
            {
                var server = new Server(provider.No, provider.Port, DICOMApiHandlerCreator.Creator);
                _servers.Add(server);
                server.Start();
            }
        }
        public void ServerStop()
        {
            if (_servers != null)
            {
                foreach (var item in _servers)
                {
                    // Null entries are skipped; afterwards the list is cleared and set to null,
                    // which puts the manager back in the stopped state.
                    if (item != null) item.Stop();
                }
                _servers.Clear();
                _servers = null;
            }
        }
        #endregion


        #region Dispose
        public virtual void Dispose()
        {
            this.ServerStop();
        }
        #endregion
    }
}
