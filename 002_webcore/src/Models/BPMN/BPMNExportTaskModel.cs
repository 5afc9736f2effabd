/*
 * Runs a BPMN model export. ExportModelAsync loads the document settings for the object code to
 * get a title and object aliases, and expands each link entry to three elements. It chooses a file
 * name only for single-file export and resolves physical and web paths from a session id created
 * once per instance. It then passes a BPMNEximObject to the BPMNEximModel resolved in the
 * constructor.
 */
using Allabex.Core;
using Allabex.Core.Data;
using Allabex.Core.DomainModels.Abstract;
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.OutcomeIdentifiers;
using Allabex.Meta.DomainModels;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.Adapters;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace web_core.Models.BPMN
{
    /// <summary>
    /// In each Links entry, element 0 is read as an object code and element 1 as a link code.
    /// </summary>
    public class BPMNExportTaskModelIdentifier
    {
        public string ObjCode { get; set; }
        public List<string[]> Links { get; set; }
        public BPMNExport Type { get; set; }
        public bool IsSingleFileExport { get; set; }
    }

    public class BPMNExportTaskModel
    {
        private readonly UserSession m_userSession;
        private readonly DocumentSettingsAdapter m_settingsAdapter;

        private readonly BPMNEximModel _model;
        private readonly string _sessionId;

        /// <summary>
        /// Turns each entry into [objCode, linkCode, exportId], with missing elements set to null.
        /// The export id is the link code, or a new guid when that is null. Example: ["proc","12"]
        /// gives ["proc","12","12"], and ["proc"] gives ["proc", null, &lt;new guid&gt;].
        /// </summary>
        private static List<string[]> ProcessEximObjectLinks(List<string[]> links)
        {
            var verifiedLinks = new List<string[]>();
            foreach (var link in links)
            {
                var count = link.Length;
                var objCode = count >= 1 ? link[0] : null;
                var linkCode = count >= 2 ? link[1] : null;
                var exportId = linkCode ?? Guid.NewGuid().ToString();

                verifiedLinks.Add(new[] { objCode, linkCode, exportId });
            }
            return verifiedLinks;
        }

        /// <summary>
        /// Only the first link is used, so the list needs at least one entry or links[0] throws.
        /// Example: link code "12" with XPDL gives "12.xpdl", and a null link code falls back to
        /// the caption.
        /// </summary>
        private static string GetSingleExportFileName(BPMNExport type, List<string[]> links, string caption)
        {
            var ext = GetFileExtByType(type);
            var firstLink = links[0];

            return (firstLink[1] ?? caption) + ext;
        }

        /// <summary>
        /// Any type other than XPDL gets ".xml".
        /// </summary>
        private static string GetFileExtByType(BPMNExport type)
            => type == BPMNExport.XPDL ? ".xpdl" : ".xml";

        public BPMNExportTaskModel(UserSession userSession, DocumentSettingsAdapter settingsAdapter)
        {
            m_userSession = userSession;
            m_settingsAdapter = settingsAdapter;
            _model = SimpleModelProvider.ResolveModel<BPMNEximModel>(m_userSession.DataSource, null, new EmptyIdentifier());
            // The same id goes to the path provider and the export object, so all exports made
            // through one instance share it.
            _sessionId = Guid.NewGuid().ToString();
        }

        public async Task<HtmlResult> ExportModelAsync(CancellationToken cancellationToken, BPMNExportTaskModelIdentifier identifier)
        {
            var objCode = identifier.ObjCode;
            var links = identifier.Links;
            var isSingleFileExport = identifier.IsSingleFileExport;
            var type = identifier.Type;
            var settings = await GetSettings(identifier.ObjCode, cancellationToken);
            // Settings may be null, and then the caption and aliases are null too.
            var caption = settings?.Title;

            var verifiedLinks = ProcessEximObjectLinks(links);
            // For multi-file export the path provider receives a null file name.
            var fileName = isSingleFileExport
                ? GetSingleExportFileName(type, verifiedLinks, caption)
                : null;
            var path = PathProvider.BPMNEodUnloadFilePathPhis(_sessionId, fileName);
            var pathWeb = PathProvider.BPMNEodDownloadUrl(m_userSession);

            var obj = new BPMNEximObject
            {
                IsExportXml = true,
                BPMNExport = identifier.Type, 
                ObjCode  = objCode,
                Links = verifiedLinks,
                Caption = settings?.Title,
                Path = path,
                ObjectAliases = settings?.ObjectAliases,
                IsWeb = true,
                PathWeb = pathWeb,
                SessionId = _sessionId
            };

            return await _model.ExportModelAsync(obj, m_userSession.DataSource, cancellationToken);
        }

        private async Task<DocumentSettingsOutcome> GetSettings(string objCode, CancellationToken cancellationToken)
            => await SchemaInner.GetSettingsAsync(objCode, m_settingsAdapter, m_userSession, cancellationToken);
    }
}
