/*
 * Returns the BPMN license check result for a client and caches it in session storage under a
 * fixed key. The adapter is queried only when nothing is stored for the client id. A result
 * carrying an Error is stored as well, so later calls for that client throw again without querying
 * the adapter.
 */
using Allabex.Core;
using System;
using System.Threading;
using System.Threading.Tasks;
using Allabex.Core.Data;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.Projects;

namespace web_core.Models.BPMN
{
    public class BPMNLicenseKeyVerifier
    {
        private ISessionStorage _sessionStorage;
        private readonly BPMNAdapter _adapter;
        private readonly string SessionStorageLicenseKeyFieldName = "BPMNLicenseCheckResult";

        public BPMNLicenseKeyVerifier(ISessionStorage sessionStorage, BPMNAdapter adapter)
        {
            _sessionStorage = sessionStorage;
            _adapter = adapter;
        }

        public async Task<BPMNObject> Check(UserSession user, CancellationToken cancellationToken)
        {
            var licenseKeyCheckResult
                = _sessionStorage.Get<BPMNObject>(user.ClientId, SessionStorageLicenseKeyFieldName);

            if (licenseKeyCheckResult == null)
            {
                var isDebug = false;
                var args = CoreManager.CreateCommandArguments(user, isDebug);
                
                licenseKeyCheckResult = await _adapter.GetKeyAsync(args, cancellationToken);
                await _sessionStorage.PutAsync(user.ClientId, SessionStorageLicenseKeyFieldName, licenseKeyCheckResult);
            }

            // The error text is raised as a plain Exception, so no result is returned in that
            // case.
            if (!string.IsNullOrEmpty(licenseKeyCheckResult.Error))
            {
                throw new Exception(licenseKeyCheckResult.Error);
            }
            return licenseKeyCheckResult;
        }
    }
}
