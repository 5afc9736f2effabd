/*
 * Takes uploaded BPMN files, writes each one to a path built from a session id created per
 * instance, and passes the saved paths to BPMNEximModel. The saved paths serve a model import, a
 * router import or XPDL parsing. Both CreateEximObject overloads share the saving step, and the
 * typed overload only adds the export format.
 */
using Allabex.Core.Data;
using Allabex.Core.DomainModels.Abstract;
using Allabex.Core.DomainObjects;
using Allabex.Core.DomainObjects.OutcomeIdentifiers;
using Allabex.Core.Streaming;
using Allabex.Meta.DomainModels;
using Allabex.Meta.DomainObjects;
using Allabex.Meta.DomainObjects.OutcomeIdentifiers;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace web_core.Models.BPMN
{
    public class BPMNImportTaskModel
    {
        private readonly UserSession _user;
        private BPMNEximModel _model;
        private string _sessionId;

        public BPMNImportTaskModel(UserSession user)
        {
            _user = user;
            _model = SimpleModelProvider.ResolveModel<BPMNEximModel>(_user.DataSource, null, new EmptyIdentifier());
            _sessionId = Guid.NewGuid().ToString();
        }

        public async Task<HtmlResult> ImportModelAsync(BPMNExport type, IFormFile[] files, string objCode, CancellationToken cancellationToken)
        {
            var obj = await CreateEximObject(type, objCode, files);

            return await _model.ImportModelAsync(obj, _user.DataSource, cancellationToken);
        }

        public async Task<Dictionary<string, HtmlResult>> ImportRouterAsync(IFormFile[] files, string objCode, CancellationToken cancellationToken)
        {
            var obj = await CreateEximObject(objCode, files);

            return await _model.ImportRouterAsync(obj, _user.DataSource, cancellationToken);
        }

        /// <summary>
        /// Each saved file is parsed into its own BPMNRoute, and the single DataTable created here
        /// is given to every route as StructStateConnTable. The out value from ImportXPDL is
        /// discarded.
        /// </summary>
        public async Task<List<BPMNRoute>> ImportXPDLAsync(IFormFile[] files)
        {
            var routes = new List<BPMNRoute>();
            var eximObjFiles = await SaveFormFiles(files);

            var structStateConnTable = new DataTable();
            foreach (var fileName in eximObjFiles)
            {
                var route = new BPMNRoute { RouterInfo = new BPMNRouteInfo { StructStateConnTable = structStateConnTable } };
                _model.ImportXPDL(route, fileName, out _);

                routes.Add(route);
            }

            return routes;
        }

        /// <summary>
        /// Delegates file saving to the untyped overload, then sets the export format on the
        /// result.
        /// </summary>
        private async Task<BPMNEximObject> CreateEximObject(BPMNExport type, string objCode, IFormFile[] files)
        {
            var obj = await CreateEximObject(objCode, files);
            obj.BPMNExport = type;

            return obj;
        }

        private async Task<BPMNEximObject> CreateEximObject(string objCode, IFormFile[] files)
        {
            var eximObjFiles
                = await SaveFormFiles(files);

            return new BPMNEximObject
            {
                ObjCode = objCode,
                Files = eximObjFiles,
                PathWeb = "OMG"
            };
        }

        private async Task<string[]> SaveFormFiles(IFormFile[] files)
        {
            var filesList = new List<string>();

            foreach (var file in files)
            {
                // Path.GetFileName keeps only the last segment of the client-supplied name.
                // FileMode.Create truncates any existing file at the resulting path.
                var path = PathProvider.IncomesBPMNEodFolderPathPhis(_sessionId, Path.GetFileName(file.FileName));
                var stream = file.OpenReadStream();

                await using (var fileStream = new FileStream(path, FileMode.Create))
                {
                    // The whole upload is read into memory before it is written out.
                    var fileBytes = stream.ReadFully();
                    await fileStream.WriteAsync(fileBytes, 0, fileBytes.Length);
                }

                filesList.Add(path);
            }

            return filesList.ToArray();
        }
    }
}
