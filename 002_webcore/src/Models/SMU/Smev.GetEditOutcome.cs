/*
 * Loads the edit-form DataSet of one or several records of a fixed object code through
 * DocumentController.GetOpenData. The object code is fixed at construction, and the public
 * overloads pass it on to private ones. For a list of links the ids are normalised before any
 * load, then fetched one after another and returned keyed by link.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Allabex.SMU.Utils.Extensions;
using web_core.Controllers;

namespace web_core.Models.SMU
{
    public static partial class Smev
    {
        public class GetEditOutcome
        {
            private string ObjCode { get; }
            private readonly DocumentController m_documentController;

            /// <summary>
            /// The object code is required and checked here; the controller is stored before that
            /// check and is not itself checked.
            /// </summary>
            public GetEditOutcome(DocumentController documentController, string objCode)
            {
                m_documentController = documentController;
                if (string.IsNullOrEmpty(objCode)) throw new ArgumentNullException("objCode");
                ObjCode = objCode;
            }

            public async Task<DataSet> GetData(string link)
            {
                return await GetData(ObjCode, link);
            }

            private async Task<DataSet> GetData(string objCode, string link)
            {
                return await GetOutcomeData(objCode, link);
            }

            public async Task<Dictionary<string, DataSet>> GetData(List<string> links)
            {
                return await GetData(ObjCode, links);
            }

            private async Task<Dictionary<string, DataSet>> GetData(string objCode, List<string> links)
            {
                if (string.IsNullOrEmpty(objCode)) throw new ArgumentNullException("objCode");
                // An empty or null list returns an empty dictionary without touching the
                // controller.
                if (links == null || links.Count == 0) return new Dictionary<string, DataSet>();
                // Links are treated as positive integer ids: empty entries are dropped, int.Parse
                // throws FormatException on any non-numeric text, and zero, negatives and
                // duplicates are removed. For example ["3", "", "03", "0", "5"] becomes ["3",
                // "5"], since "03" parses to the same id 3.
                links = links
                    .Where(x => !string.IsNullOrEmpty(x))
                    .Select(int.Parse)
                    .Where(x => x > 0)
                    .Distinct()
                    .Select(i => i.ToString())
                    .ToList();
                var dict = await GetDataInternal(objCode, links);
                return new Dictionary<string, DataSet>(dict);
            }

            private async Task<ConcurrentDictionary<string, DataSet>> GetDataInternal(string objCode, List<string> links)
            {
                var dict = new ConcurrentDictionary<string, DataSet>();
                // Each link is awaited in turn, so records load sequentially; because links are
                // already distinct, TryAdd always succeeds.
                foreach (var link in links)
                {
                    var data = await GetOutcomeData(objCode, link);
                    dict.TryAdd(link, data);
                }
                return dict;
            }

            private async Task<DataSet> GetOutcomeData(string objCode, string link)
            {
                var editIdentifier = new DocumentEditIdentifier(objCode, link);
                // Each call asks for fresh data with no cache and no toolbar, and a new Guid is
                // passed per request.
                editIdentifier.NoCache = true;
                editIdentifier.IsWithoutToolbar = true;
                // The cast throws InvalidCastException if GetOpenData returns anything other than
                // a DocumentEditOutcome.
                var outcome = (DocumentEditOutcome)await m_documentController.GetOpenData(editIdentifier, Guid.NewGuid());
                return outcome.Data;
            }
        }
    }
}
